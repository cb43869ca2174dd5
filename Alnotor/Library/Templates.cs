/*
 * Installs a base from a template zip. The reference reads AppDescription.xml and an optional
 * settings.xml when it is constructed, and InstallByTemplate later reopens the zip to copy its
 * entries into the base's folder. An install callback runs around that copy; it is either supplied
 * by the caller or found by loading the zip's first .dll entry and creating its first class that
 * implements the interface. ExtractByXml copies only the entries that an XML entry lists.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Alnotor.Infrastructure
{
    /// <summary>
    /// The install callback that a template's own assembly may hold.
    /// </summary>
    public interface ITemplateInstallCallback
    {
        /// <summary>
        /// Returning false vetoes the install; a non-null exception makes InstallByTemplate rethrow
        /// it instead of returning false. InstallByTemplate passes local as true.
        /// </summary>
        bool OnBeforeInstall(AppInstance instance, AppInstanceSettings settings, bool local, out Exception exception);
        void OnAfterInstall(AppInstance instance, AppInstanceSettings settings, bool local);
    }

    /// <summary>
    /// A template file (*.mstmpl, a zip): AppDescription.xml, optionally settings.xml, an
    /// install callback assembly and OnRemoteInstall.xml, and the base's own files.
    /// </summary>
    public class AppDescriptionTemplateReference
    {
        public AppDescriptionTemplateReference(string fileName)
        {
            TemplateFileName = fileName;
            using (var zip = ZipFile.OpenRead(fileName))
            {
                var description = zip.GetEntry("AppDescription.xml");
                // The constructor fails outright when the description is missing, and AppsManager
                // then skips that file.
                if (description == null)
                {
                    throw new Exception(string.Format("В шаблоне '{0}' нет описания базы (AppDescription.xml).", fileName));
                }
                using (var stream = description.Open())
                {
                    AppDescription = AppDescription.Read(stream);
                }
                var settings = zip.GetEntry("settings.xml");
                if (settings != null)
                {
                    using (var stream = settings.Open())
                    {
                        // Stays null when the zip has no settings.xml; CreateFromTemplate then
                        // falls back to new folder-mode settings.
                        DefaultSettings = AppInstanceSettings.Read(stream);
                    }
                }
            }
        }

        public string TemplateFileName { get; private set; }
        public AppDescription AppDescription { get; private set; }
        public AppInstanceSettings DefaultSettings { get; private set; }

        /// <summary>
        /// False when the callback vetoes the install; an exception that it reports is rethrown.
        /// </summary>
        public bool InstallByTemplate(AppInstance instance, AppInstanceSettings settings, ITemplateInstallCallback callBack = null)
        {
            if (callBack == null)
            {
                callBack = AppTemplateFile.GetTemplateInstallCallbackFromAssembly(TemplateFileName);
            }
            if (callBack != null)
            {
                Exception exception;
                // Runs before any file is written, so a veto leaves the base folder untouched.
                if (!callBack.OnBeforeInstall(instance, settings, true, out exception))
                {
                    if (exception != null)
                    {
                        throw exception;
                    }
                    return false;
                }
            }
            using (var zip = ZipFile.OpenRead(TemplateFileName))
            {
                foreach (var entry in zip.Entries)
                {
                    // Every entry is extracted, the description, settings and any .dll entries
                    // too, and files already present are overwritten.
                    AppTemplateFile.Extract(entry, instance.Folder);
                }
            }
            if (callBack != null)
            {
                // Runs only after every entry is extracted; an extraction error skips it.
                callBack.OnAfterInstall(instance, settings, true);
            }
            return true;
        }
    }

    public static class AppTemplateFile
    {
        /// <summary>
        /// Creates the first class of the template's assembly that implements the callback; null
        /// when the template has no assembly or no such class.
        /// </summary>
        public static ITemplateInstallCallback GetTemplateInstallCallbackFromAssembly(string templateFile)
        {
            byte[] bytes;
            using (var zip = ZipFile.OpenRead(templateFile))
            {
                // Only the first .dll entry in zip order is used, whatever folder it sits in.
                var entry = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                {
                    return null;
                }
                using (var stream = entry.Open())
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    // The bytes are copied out before the zip is disposed, because Assembly.Load
                    // here takes a raw byte array.
                    bytes = memory.ToArray();
                }
            }
            Type type = Assembly.Load(bytes).GetTypes()
                .FirstOrDefault(t => typeof(ITemplateInstallCallback).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract);
            // Activator needs a public parameterless constructor on the found class; without one
            // it throws.
            return type == null ? null : (ITemplateInstallCallback)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Extracts into the folder the entries that the XML entry lists (&lt;Files&gt;&lt;File&gt;name&lt;/File&gt;...).
        /// </summary>
        public static void ExtractByXml(string templateFile, string xmlEntry, string folder, ITemplateInstallCallback callBack)
        {
            using (var zip = ZipFile.OpenRead(templateFile))
            {
                var list = zip.GetEntry(xmlEntry);
                if (list == null)
                {
                    return;
                }
                XDocument document;
                using (var stream = list.Open())
                {
                    document = XDocument.Load(stream);
                }
                // The root element's name is not checked; names are trimmed, and names with no
                // matching entry are skipped without an error.
                foreach (var file in document.Root.Elements("File"))
                {
                    var entry = zip.GetEntry(file.Value.Trim());
                    if (entry != null)
                    {
                        Extract(entry, folder);
                    }
                }
            }
        }

        internal static void Extract(ZipArchiveEntry entry, string folder)
        {
            string path = Path.Combine(folder, entry.FullName);
            // Zip directory entries end with '/', so for them only the folder is created.
            if (entry.FullName.EndsWith("/"))
            {
                Directory.CreateDirectory(path);
                return;
            }
            // The parent folders are created first, because ExtractToFile does not create them.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            entry.ExtractToFile(path, true);
        }
    }
}
