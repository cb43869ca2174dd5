/*
 * Holds the client's process-wide state and the steps that fill it. StartupInitialize reads
 * config.xml and sets the startup flags; SelectApp checks a base's required platform version, then
 * loads its environment and data connection; the login and selection forms set CurrentUser and
 * CurrentWarehouse. StartupInitialize and SelectApp catch their failures, log them and keep the
 * text in LastError for ShowErrorForm. The configuration classes wrap an XDocument whose sections
 * hold add elements with key and value attributes, and a missing key reads as null or as a
 * default.
 */
using System;
using System.IO;
using System.Net;
using System.Xml.Linq;
using Alnotor.CompactForms;
using Alnotor.Infrastructure;
using Alnotor.Warehouse.Compact;

namespace Alnotor.Warehouse
{
    /// <summary>
    /// The client's state: its configuration, the open base, the user and the warehouse.
    /// </summary>
    public static class MainApp
    {
        private static WarehouseInfo currentWarehouse;

        public static string ArgumentsAppInstanceId;

        /// <summary>
        /// Computed once, when MainApp is first used, from the folder of the running assembly.
        /// </summary>
        private static readonly string configurationPath = Path.Combine(PathConfiguration.MainPath, "config.xml");

        /// <summary>
        /// Until StartupInitialize succeeds, this is an empty configuration with no path: every key
        /// reads null and SaveDocument writes nothing.
        /// </summary>
        public static ClientConfiguration Configuration = new ClientConfiguration(null);

        /// <summary>
        /// The last error of the start or of opening a base, shown by ShowErrorForm.
        /// </summary>
        public static string LastError;

        public static string UpdateServiceUrl;
        public static bool IsDebug;
        public static AppInstanceInfo CurrentApp;
        public static User CurrentUser;
        public static DataStorage DataStorage;
        public static Debugger Debugger = new Debugger();

        public static WarehouseInfo CurrentWarehouse
        {
            // Never null. Before a warehouse is chosen, a blank WarehouseInfo with null Id and
            // Name is returned, and it is a new one on each read.
            get { return currentWarehouse ?? new WarehouseInfo(); }
            set { currentWarehouse = value; }
        }

        public static WarehouseInfo CurrentWarehouseWithNull
        {
            // The raw field, for callers that must tell "not chosen" apart from a chosen
            // warehouse.
            get { return currentWarehouse; }
        }

        /// <summary>
        /// The current user's group; an empty group when there is none.
        /// </summary>
        public static Group CurrentGroup
        {
            get
            {
                Group group = CurrentUser == null ? null : Environment.Groups.Find(g => g.Id == CurrentUser.GroupId);
                // An empty group has no document type names, so its GetDocumentTypes returns an
                // empty list.
                return group ?? new Group();
            }
        }

        public static bool StartupInitialize()
        {
            try
            {
                // A missing config.xml is not an error: it yields an empty configuration, so every
                // flag below reads false.
                Configuration = ClientConfiguration.Load(configurationPath);
                FormControl.NoMenuMode = Configuration.AppSettings.GetBoolean("noMenuMode");
                FormOptions.Kiosk = Configuration.AppSettings.GetBoolean("kiosk");
                IsDebug = Configuration.AppSettings.GetBoolean("debug");
                UpdateServiceUrl = Configuration.AppSettings["updateServiceUrl"];
                return true;
            }
            catch (Exception ex)
            {
                LastError = LR.Get("Ошибка чтения настроек клиента: ") + ex.Message;
                Log.Write("MainApp.StartupInitialize", ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the base's information again; on failure it is logged and returned as given.
        /// </summary>
        public static AppInstanceInfo RefreshAppInfo(AppInstanceInfo info, bool throwOnError)
        {
            try
            {
                AppInstanceInfo fresh = AppInstanceInfoWinHelper.SearchApplicationInfoById(info.Id);
                // A base that is no longer found is turned into an exception, so it takes the same
                // path as a failed search.
                if (fresh == null)
                {
                    throw new Exception(string.Format(LR.Get("База '{0}' не найдена."), info.Name));
                }
                return fresh;
            }
            catch (Exception ex)
            {
                if (throwOnError)
                {
                    // throw; keeps the original stack trace.
                    throw;
                }
                Log.Write("MainApp.RefreshAppInfo", ex);
                return info;
            }
        }

        /// <summary>
        /// Opens the base. False when it needs a newer client (Session["NeedUpdateApp"] is set)
        /// or cannot be opened (the error is kept in LastError).
        /// </summary>
        public static bool SelectApp(AppInstanceInfo info)
        {
            try
            {
                Version needed;
                if (info.AppDescription != null && Version.TryParse(info.AppDescription.PlatformVersion ?? "", out needed)
                    && needed > typeof(MainApp).Assembly.GetName().Version)
                {
                    FormStack.Session["NeedUpdateApp"] = true;
                    return false;
                }
                // CurrentApp is assigned last, so it changes only when both the environment and
                // the storage were set up.
                Environment.Load(Path.Combine(info.Folder, "environment.xml"));
                // Reading the network section adds it to the in-memory configuration when
                // config.xml lacks it.
                DataStorage = new DataStorage(Configuration["network"]);
                CurrentApp = info;
                return true;
            }
            catch (Exception ex)
            {
                LastError = string.Format(LR.Get("Не удалось открыть базу '{0}': {1}"), info.Name, ex.Message);
                Log.Write("MainApp.SelectApp", ex);
                return false;
            }
        }
    }

    public static class PathConfiguration
    {
        /// <summary>
        /// The program's folder.
        /// </summary>
        public static string MainPath
        {
            get { return Path.GetDirectoryName(typeof(PathConfiguration).Assembly.Location); }
        }
    }

    /// <summary>
    /// config.xml beside the program: sections of &lt;add key="" value=""/&gt;.
    /// </summary>
    public class ClientConfiguration
    {
        private readonly string path;
        private readonly XDocument document;

        public ClientConfiguration(string path)
        {
            this.path = path;
            document = new XDocument(new XElement("configuration"));
        }

        private ClientConfiguration(string path, XDocument document)
        {
            this.path = path;
            this.document = document;
        }

        public static ClientConfiguration Load(string path)
        {
            // Malformed XML throws from XDocument.Load, and StartupInitialize catches it.
            return File.Exists(path) ? new ClientConfiguration(path, XDocument.Load(path)) : new ClientConfiguration(path);
        }

        public ConfigSection AppSettings
        {
            get { return this["appSettings"]; }
        }

        public ConfigSection this[string section]
        {
            get
            {
                XElement element = document.Root.Element(section);
                if (element == null)
                {
                    // A missing section is created in the document on first read, so callers never
                    // get null, and a later SaveDocument writes it out.
                    element = new XElement(section);
                    document.Root.Add(element);
                }
                return new ConfigSection(element);
            }
        }

        /// <summary>
        /// Saves nothing without a path, as before config.xml is read: an unreadable one stays.
        /// </summary>
        public void SaveDocument()
        {
            if (path != null)
            {
                document.Save(path);
            }
        }
    }

    public class ConfigSection
    {
        private readonly XElement element;

        internal ConfigSection(XElement element)
        {
            this.element = element;
        }

        private XElement Find(string key)
        {
            // Only the first add element with the key counts; later duplicates are ignored on both
            // read and write.
            foreach (XElement add in element.Elements("add"))
            {
                if ((string)add.Attribute("key") == key)
                {
                    return add;
                }
            }
            return null;
        }

        /// <summary>
        /// Null when the key is absent.
        /// </summary>
        public string this[string key]
        {
            get
            {
                XElement add = Find(key);
                return add == null ? null : (string)add.Attribute("value");
            }
            set
            {
                XElement add = Find(key);
                if (add == null)
                {
                    // A new key needs a non-null value, since XAttribute rejects null. For an
                    // existing key, SetAttributeValue with null removes the value, and the key
                    // then reads null.
                    element.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
                }
                else
                {
                    add.SetAttributeValue("value", value);
                }
            }
        }

        public bool GetBoolean(string key, bool defaultValue = false)
        {
            bool value;
            // bool.TryParse accepts true or false in any case and with surrounding spaces.
            // Anything else, such as 1 or a missing key, gives defaultValue.
            return bool.TryParse(this[key], out value) ? value : defaultValue;
        }
    }

    /// <summary>
    /// The connection to the base's data: the network credentials from the configuration.
    /// </summary>
    public class DataStorage
    {
        public DataStorage(ConfigSection network)
        {
            // Credentials stay null when no user is configured, and a user without a password gets
            // an empty one.
            if (!string.IsNullOrEmpty(network["user"]))
            {
                Credentials = new NetworkCredential(network["user"], network["password"] ?? "");
            }
        }

        public ICredentials Credentials { get; private set; }
    }

    /// <summary>
    /// The debug document (debug.xml in the base folder) names the user to log in as.
    /// </summary>
    public class Debugger
    {
        public DebugDocument DebugDocument { get; private set; }

        public void LoadDebugDocument()
        {
            // Cleared first, so a base without debug.xml does not keep the previous base's
            // document. CurrentApp must be set before this is called.
            DebugDocument = null;
            string path = Path.Combine(MainApp.CurrentApp.Folder, "debug.xml");
            if (File.Exists(path))
            {
                XElement root = XDocument.Load(path).Root;
                // A missing element reads as null for that field.
                DebugDocument = new DebugDocument
                {
                    Appointment = (string)root.Element("Appointment"),
                    UserName = (string)root.Element("UserName"),
                    UserId = (string)root.Element("UserId")
                };
            }
        }
    }

    public class DebugDocument
    {
        public string Appointment { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
    }
}
