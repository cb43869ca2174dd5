/*
 * Turns arbitrary text into a file name.
 */
using System.IO;
using System.Linq;

namespace Alnotor.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// Adds the reserved characters explicitly, so they are replaced even where the platform's
        /// list leaves them out.
        /// </summary>
        private static readonly char[] invalidChars = Path.GetInvalidFileNameChars().Concat("\\/:*?\"<>|").ToArray();

        /// <summary>
        /// Replaces the characters that a file name cannot hold with '_'.
        /// </summary>
        public static string CleanForFileName(this string text)
        {
            char[] chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (invalidChars.Contains(chars[i]) || char.IsControl(chars[i]))
                {
                    // Replaces one for one, so "a:b" becomes "a_b" and the length is unchanged.
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }
    }
}
