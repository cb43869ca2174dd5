using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;

namespace Alnotor.Infrastructure.Configuration
{
    [XmlRoot("AppInstances")]
    public class AppInstanceCollection : List<AppInstance>
    {
    }

    /// <summary>
    /// Where the platform's programs and a base's files are.
    /// </summary>
    public class FolderInfo
    {
        private readonly AppInstance instance;

        public FolderInfo(AppInstance instance)
        {
            this.instance = instance;
        }

        /// <summary>
        /// The folder of this assembly's file: the programs are installed side by side there.
        /// </summary>
        internal static string ProgramFolder
        {
            get { return Path.GetDirectoryName(typeof(FolderInfo).Assembly.Location); }
        }

        public static string GetPlatformServerExe()
        {
            return Path.Combine(ProgramFolder, "Alnotor.Server.exe");
        }

        public static string GetPlatformServerAdminExe()
        {
            return Path.Combine(ProgramFolder, "Alnotor.ServerAdmin.exe");
        }

        public string PlatformDefaultBasesDir
        {
            get { return Path.Combine(ProgramFolder, "Bases"); }
        }

        public string FavoriteWinClientExePath
        {
            get { return FindExe("WHClient.exe"); }
        }

        public string FavoriteControlPanelExePath
        {
            get { return FindExe("Alnotor.ControlPanel.exe"); }
        }

        public string FavoriteClientInstallExePath
        {
            get { return FindExe("Alnotor.ClientInstall.exe"); }
        }

        /// <summary>
        /// The base's own bin folder first, then the program's folder; "" when not found.
        /// </summary>
        private string FindExe(string name)
        {
            if (!string.IsNullOrEmpty(instance.Folder) && File.Exists(Path.Combine(instance.Folder, "bin", name)))
            {
                return Path.Combine(instance.Folder, "bin", name);
            }
            string path = Path.Combine(ProgramFolder, name);
            return File.Exists(path) ? path : "";
        }
    }

    public static class PlatformComponents
    {
        /// <summary>
        /// The file version of the COM server registered for the ProgID; "" when none.
        /// </summary>
        public static string GetComComponentVersion(string progId)
        {
            try
            {
                string clsid;
                using (var key = Registry.ClassesRoot.OpenSubKey(progId + "\\CLSID"))
                {
                    clsid = key == null ? null : key.GetValue("") as string;
                }
                if (clsid == null)
                {
                    return "";
                }
                string file;
                using (var key = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\InprocServer32"))
                {
                    file = key == null ? null : key.GetValue("") as string;
                }
                if (file == null || !File.Exists(file))
                {
                    return "";
                }
                return FileVersionInfo.GetVersionInfo(file).FileVersion ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Starts the win client with "/id &lt;Id&gt;"; false when it is not found.
        /// </summary>
        public static bool RunWinClient(AppInstance instance)
        {
            string exe = instance.Folders.FavoriteWinClientExePath;
            if (string.IsNullOrEmpty(exe))
            {
                return false;
            }
            Process.Start(exe, "/id " + instance.Id);
            return true;
        }
    }
}
