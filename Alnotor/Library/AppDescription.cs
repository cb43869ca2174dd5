using System;
using System.IO;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// AppDescription.xml of a base: which application it is and which client version it needs.
    /// </summary>
    public class AppDescription
    {
        public string AppId { get; set; }
        public string AppName { get; set; }
        public string AppVersion { get; set; }
        public string MainModule { get; set; }

        /// <summary>
        /// The least client version that the base needs; may be empty.
        /// </summary>
        public string PlatformVersion { get; set; }

        internal static AppDescription Read(Stream stream)
        {
            return (AppDescription)new XmlSerializer(typeof(AppDescription)).Deserialize(stream);
        }

        public static AppDescription LoadFromFolder(string folder)
        {
            try
            {
                using (var stream = File.OpenRead(Path.Combine(folder, "AppDescription.xml")))
                {
                    return Read(stream);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("В папке '{0}' не найдено описание базы (AppDescription.xml).", folder), ex);
            }
        }
    }
}
