/*
 * Holds and saves how a base is reached, as settings.xml through XmlSerializer: a mode out of four
 * values, a server address, a server-side base id and port settings. The *Mode flags are computed
 * from Mode and hold no state of their own. LoadSettings wraps any read or parse failure in one
 * exception that names the path.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
    public enum AppInstanceMode
    {
        Folder,
        Device,
        LocalServer,
        RemoteServer
    }

    public class ServerSettings
    {
        public const int DefaultPort = 8000;

        /// <summary>
        /// Initialized to 8000, so a settings.xml without a Port element deserializes to the
        /// default.
        /// </summary>
        public int Port { get; set; } = DefaultPort;

        /// <summary>
        /// Puts a port outside 1..65535 back to its default.
        /// </summary>
        public void ValidateServersPorts()
        {
            // For example, 0 or 70000 becomes 8000, while 65535 is kept.
            if (Port < 1 || Port > IPEndPoint.MaxPort)
            {
                Port = DefaultPort;
            }
        }
    }

    /// <summary>
    /// settings.xml of a base: how the base is reached.
    /// </summary>
    public class AppInstanceSettings
    {
        public AppInstanceMode Mode { get; set; }
        public string MSServerAddress { get; set; }
        public string ServerAppInstanceId { get; set; }
        public ServerSettings ServerSettings { get; set; }

        public bool FolderMode { get { return Mode == AppInstanceMode.Folder; } }
        public bool DeviceMode { get { return Mode == AppInstanceMode.Device; } }
        public bool LocalServerMode { get { return Mode == AppInstanceMode.LocalServer; } }
        public bool RemoteServerMode { get { return Mode == AppInstanceMode.RemoteServer; } }
        /// <summary>
        /// These flags are read-only getters, so XmlSerializer does not write them to settings.xml.
        /// </summary>
        public bool ServerMode { get { return LocalServerMode || RemoteServerMode; } }

        public static AppInstanceSettings CreateNewForLocalDB(AppDescription description)
        {
            return new AppInstanceSettings { Mode = AppInstanceMode.Folder, ServerSettings = new ServerSettings() };
        }

        public static AppInstanceSettings CreateNewForRemoteConnection()
        {
            // ServerSettings stays null here, so code that reads Port must allow for that.
            return new AppInstanceSettings { Mode = AppInstanceMode.RemoteServer };
        }

        internal static AppInstanceSettings Read(Stream stream)
        {
            return (AppInstanceSettings)new XmlSerializer(typeof(AppInstanceSettings)).Deserialize(stream);
        }

        public static AppInstanceSettings LoadSettings(string path)
        {
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return Read(stream);
                }
            }
            catch (Exception ex)
            {
                // Keeps the original exception as the inner one and copies its message into the
                // new text.
                throw new Exception(string.Format("Не удалось прочитать настройки базы '{0}': {1}", path, ex.Message), ex);
            }
        }

        internal void Save(string path)
        {
            using (var stream = File.Create(path))
            {
                new XmlSerializer(typeof(AppInstanceSettings)).Serialize(stream, this);
            }
        }
    }
}
