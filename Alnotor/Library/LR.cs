using System.Collections.Generic;
using System.IO;

namespace Alnotor
{
    /// <summary>
    /// Translations: one "source TAB translation" a line, the two characters \n standing for a
    /// line break. Get returns the source text when there is no translation.
    /// </summary>
    public static class LR
    {
        private static Dictionary<string, string> translations = new Dictionary<string, string>();

        public static void Initialize(string path)
        {
            var loaded = new Dictionary<string, string>();
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int tab = line.IndexOf('\t');
                    if (tab > 0)
                    {
                        loaded[line.Substring(0, tab).Replace("\\n", "\n")] = line.Substring(tab + 1).Replace("\\n", "\n");
                    }
                }
            }
            translations = loaded;
        }

        public static string Get(string text)
        {
            string translation;
            if (text != null && translations.TryGetValue(text, out translation))
            {
                return translation;
            }
            return text;
        }
    }
}
