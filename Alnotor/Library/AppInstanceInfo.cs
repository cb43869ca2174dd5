/*
 * Builds the client-side AppInstanceInfo for a base, either parsed from XML that a server sends or
 * put together from the local registry. Each local search makes a fresh AppsManager and copies
 * each instance's identity and its AppDescription.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// What a client needs to know of a base; the manager's server sends it as XML.
    /// </summary>
    public class AppInstanceInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string AppId { get; set; }
        public string Folder { get; set; }
        public AppDescription AppDescription { get; set; }

        public static AppInstanceInfo Deserialize(string xml)
        {
            // XmlSerializer throws when the XML does not match this type's serialized shape, and
            // nothing here catches it.
            return (AppInstanceInfo)new XmlSerializer(typeof(AppInstanceInfo)).Deserialize(new StringReader(xml));
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class AppInstanceInfoList : List<AppInstanceInfo>
    {
    }

    /// <summary>
    /// The bases registered on this PC, read through AppsManager.
    /// </summary>
    public static class AppInstanceInfoWinHelper
    {
        public static AppInstanceInfo SearchApplicationInfoById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // A fresh manager that reloads reads AppInstances.xml from disk on every call, so
            // edits made to the file since the last search are seen.
            AppInstance instance = new AppsManager().GetAppInstances(true).FirstOrDefault(i => i.Id == id);
            return instance == null ? null : FromInstance(instance);
        }

        public static AppInstanceInfoList SearchEarlyConnectedApps()
        {
            var list = new AppInstanceInfoList();
            list.AddRange(new AppsManager().GetAppInstances(true).Select(FromInstance));
            return list;
        }

        private static AppInstanceInfo FromInstance(AppInstance instance)
        {
            // AppDescription is null for a base whose folder lacks a readable AppDescription.xml,
            // so consumers must allow for that.
            return new AppInstanceInfo { Id = instance.Id, Name = instance.Name, AppId = instance.AppId, Folder = instance.Folder, AppDescription = instance.GetAppDescription() };
        }
    }
}
