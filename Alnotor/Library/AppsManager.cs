/*
 * Keeps the registered bases in memory and mirrors them to AppInstances.xml next to the program.
 * Add and remove go through GetAppInstances(false), which loads the file only when nothing is
 * cached, then change the cached list and rewrite the whole file. Templates are the *.mstmpl files
 * in the Templates folder, each opened into an AppDescriptionTemplateReference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Alnotor.Infrastructure.Configuration;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// The registered bases, kept in AppInstances.xml in the program's folder, and the installed
    /// templates in its Templates folder.
    /// </summary>
    public class AppsManager
    {
        /// <summary>
        /// Null until the first GetAppInstances call; after that it is the cached list that add and
        /// remove edit and SaveAppInstances writes.
        /// </summary>
        private AppInstanceCollection instances;

        private static string InstancesPath
        {
            get { return Path.Combine(FolderInfo.ProgramFolder, "AppInstances.xml"); }
        }

        public AppInstanceCollection GetAppInstances(bool reload)
        {
            if (instances == null || reload)
            {
                // A missing file yields an empty list rather than an error; a malformed one throws
                // from Deserialize and leaves this empty list cached.
                instances = new AppInstanceCollection();
                if (File.Exists(InstancesPath))
                {
                    using (var stream = File.OpenRead(InstancesPath))
                    {
                        instances = (AppInstanceCollection)new XmlSerializer(typeof(AppInstanceCollection)).Deserialize(stream);
                    }
                }
            }
            return instances;
        }

        public void AddInstance(AppInstance instance)
        {
            GetAppInstances(false).Add(instance);
            SaveAppInstances();
        }

        /// <summary>
        /// Detaches the base; its files stay where they are.
        /// </summary>
        public void RemoveInstance(AppInstance instance)
        {
            // Matches by Id, so a clone or a reread copy of the instance is removed too; an
            // unknown Id leaves the list unchanged but the file is still rewritten.
            GetAppInstances(false).RemoveAll(i => i.Id == instance.Id);
            SaveAppInstances();
        }

        public void SaveAppInstances()
        {
            using (var stream = File.Create(InstancesPath))
            {
                new XmlSerializer(typeof(AppInstanceCollection)).Serialize(stream, GetAppInstances(false));
            }
        }

        /// <summary>
        /// The name itself when no base has it, else "name 2", "name 3"...
        /// </summary>
        public string GenerateUniqueAppInstanceName(string name)
        {
            // Reloads from disk and compares case-insensitively: with "Shop" and "shop 2" taken,
            // "Shop" tries "Shop 2", finds it taken and returns "Shop 3".
            var names = new HashSet<string>(GetAppInstances(true).Select(i => i.Name), StringComparer.OrdinalIgnoreCase);
            string result = name;
            for (int i = 2; names.Contains(result); i++)
            {
                result = name + " " + i;
            }
            return result;
        }

        public string GetTemplatesPath()
        {
            string path = Path.Combine(FolderInfo.ProgramFolder, "Templates");
            Directory.CreateDirectory(path);
            return path;
        }

        public List<AppDescriptionTemplateReference> GetAppTemplateList()
        {
            var templates = new List<AppDescriptionTemplateReference>();
            foreach (string file in Directory.GetFiles(GetTemplatesPath(), "*.mstmpl"))
            {
                try
                {
                    templates.Add(new AppDescriptionTemplateReference(file));
                }
                catch (Exception ex)
                {
                    // A broken template is logged and skipped, so the other templates still load.
                    Log.Write(string.Format("Ошибка чтения шаблона '{0}'.", file), ex);
                }
            }
            return templates;
        }
    }
}
