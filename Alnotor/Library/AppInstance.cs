/*
 * Represents one registered base as the serializable entry that AppsManager stores in
 * AppInstances.xml, while settings.xml and AppDescription.xml are read from Folder when asked for.
 * CreateFromTemplate builds a new, not yet registered instance whose name is made unique through
 * the manager.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Alnotor.Common;
using Alnotor.Infrastructure.Configuration;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// A registered base: its entry in AppInstances.xml; its settings live in the base folder.
    /// </summary>
    public class AppInstance
    {
        public string Id { get; set; }
        public string AppId { get; set; }
        public string Name { get; set; }
        public string Folder { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Kept out of the XML so the registry holds only identity and location; it stays null
        /// until GetSettings or SaveSettings runs.
        /// </summary>
        [XmlIgnore]
        public AppInstanceSettings CacheSettings { get; private set; }

        [XmlIgnore]
        public FolderInfo Folders { get { return new FolderInfo(this); } }

        public AppInstanceSettings GetSettings()
        {
            // Rereads the file on each call; a read failure throws from LoadSettings and leaves
            // the previous cache in place.
            CacheSettings = AppInstanceSettings.LoadSettings(Path.Combine(Folder, "settings.xml"));
            return CacheSettings;
        }

        public void SaveSettings(AppInstanceSettings settings)
        {
            settings.Save(Path.Combine(Folder, "settings.xml"));
            CacheSettings = settings;
        }

        public AppInstance Clone()
        {
            // Shallow copy: the clone and the original share one CacheSettings object.
            return (AppInstance)MemberwiseClone();
        }

        /// <summary>
        /// Null when the folder has no readable description.
        /// </summary>
        public AppDescription GetAppDescription()
        {
            try
            {
                return AppDescription.LoadFromFolder(Folder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static AppInstance CreateFromTemplate(AppsManager manager, AppDescriptionTemplateReference template, out AppInstanceSettings settings)
        {
            var instance = new AppInstance();
            instance.Id = Guid.NewGuid().ToString();
            instance.AppId = template.AppDescription.AppId;
            instance.Name = manager.GenerateUniqueAppInstanceName(template.AppDescription.AppName);
            // A name such as "Shop: main" gives the folder Bases\Shop_ main under the program's
            // folder.
            instance.Folder = Path.Combine(instance.Folders.PlatformDefaultBasesDir, instance.Name.CleanForFileName());
            settings = template.DefaultSettings ?? AppInstanceSettings.CreateNewForLocalDB(template.AppDescription);
            return instance;
        }
    }
}
