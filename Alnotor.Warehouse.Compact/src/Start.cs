/*
 * Serves as the entry point. It allows one copy per install folder through a named mutex, loads
 * localized strings, and refuses to start in a remote desktop session when another copy runs. It
 * then reads an optional /id argument and runs BaseForm as the main form. When the message loop
 * ends, even on an exception, it releases the mutex, saves configuration and disposes devices and
 * connections. Unhandled exceptions are logged and, when not fatal, stop the running action
 * application.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;
using Alnotor.Warehouse;
using Alnotor.Infrastructure;
using Alnotor.Warehouse.Logistic;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics.CodeAnalysis;

namespace Alnotor.Warehouse.Compact
{
    public class Start
    {
        /// <summary>
        /// Each member is passed to the native query as its integer value, so the order must match
        /// the native enumeration; WTSUserName is 5.
        /// </summary>
        public enum WTS_INFO_CLASS
        {
            WTSInitialProgram,
            WTSApplicationName,
            WTSWorkingDirectory,
            WTSOEMId,
            WTSSessionId,
            WTSUserName,
            WTSWinStationName,
            WTSDomainName,
            WTSConnectState,
            WTSClientBuildNumber,
            WTSClientName,
            WTSClientDirectory,
            WTSClientProductId,
            WTSClientHardwareId,
            WTSClientAddress,
            WTSClientDisplay,
            WTSClientProtocolType
        }
        /// <summary>
        /// Holds the raw command-line arguments, stored after the remote-session check passes.
        /// </summary>
        public static string[] Arguments = null;

        [DllImport("wtsapi32.dll")]
        static extern IntPtr WTSOpenServer([MarshalAs(UnmanagedType.LPStr)] String pServerName);

        [DllImport("wtsapi32.dll")]
        static extern void WTSCloseServer(IntPtr hServer);

        [DllImport("wtsapi32.dll")]
        static extern void WTSFreeMemory(IntPtr pMemory);

        [DllImport("Wtsapi32.dll")]
        static extern bool WTSQuerySessionInformation(IntPtr hServer, int sessionId, WTS_INFO_CLASS wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        
		[STAThread]
        static void Main(string[] args)
        {
            bool newInstance;
            // Backslashes in kernel object names are reserved for namespace prefixes, so the
            // path's backslashes and colon become dashes; for example, C:\App gives the suffix
            // C--App.
            string hash = System.Windows.Forms.Application.StartupPath.Replace('\\', '-').Replace(':', '-');
            // Without a Global prefix the name lives in the current session. It therefore only
            // blocks a second copy from the same folder in the same session, and CheckRDPCopies
            // covers other sessions.
            System.Threading.Mutex instance = new System.Threading.Mutex(false, "MobileSMARTS" + hash, out newInstance);

            // A second copy exits without any message.
            if (!newInstance)
            {
                return;
            }

            string path = System.Windows.Forms.Application.StartupPath;
           
            Alnotor.LR.Initialize(Path.Combine(path, "lang.txt"));

            if (!CheckRDPCopies())
            {
                return;
            }
            
			Arguments = args;

			Version v = System.Environment.Version;
            if (v.Major < 2 && v.Minor < 0)
            {
                MessageBox.Show(LR.Get("Не установлен .NET Compact Framework 2.0 SP2."));
                return;
            }

            // Takes the value after the first /id, matched case-insensitively and trimmed of
            // spaces and quotes; for example, /id "A1" sets A1. A trailing /id with no value is
            // ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (!string.IsNullOrEmpty(args[i]) && args[i].ToLower() == "/id")
                {
                    if (i == (args.Length - 1))
                    {
                        break;
                    }
                    
					MainApp.ArgumentsAppInstanceId = args[i + 1].Trim(new char[] {' ', '"', '\'' });
                    break;
                }
            }

            try
            {
                // The handler is attached before the main form is created, so startup errors are
                // logged too.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
                System.Windows.Forms.Application.Run(new BaseForm());
            }
            finally
            {
                // Runs however the message loop ends.
                Cursor.Current = Cursors.Default;
                instance.Close();
                MainApp.Configuration.SaveDocument();
                DisposeAll();
            }
        }

        /// <summary>
        /// Acts only in a terminal server session. Any other process named like this app or with
        /// its window title blocks startup, and the message names that process's session user when
        /// it can be read.
        /// </summary>
        private static bool CheckRDPCopies()
        {
            if (!SystemInformation.TerminalServerSession)
            {
                return true;
            }
            Process[] processes = Process.GetProcesses();
            int currentProcessId = Process.GetCurrentProcess().Id;
            foreach (Process process in processes)
            {
                if (process.Id == currentProcessId)
                {
                    continue;
                }

                if (process.ProcessName.ToLower() == "mobilesmarts" || process.MainWindowTitle.ToLower() == "mobile smarts")
                {
                    string userName = "";
                    try
                    {
                        // The server handle and the returned buffer are released here. Any failure
                        // in the lookup is swallowed and leaves the name empty, which selects the
                        // generic message.
                        IntPtr ServerHandle = OpenServer("");
                        if (ServerHandle != IntPtr.Zero)
                        {
                            IntPtr buffer = IntPtr.Zero;
                            uint bytesReturned = 0;
                            WTSQuerySessionInformation(ServerHandle, process.SessionId, WTS_INFO_CLASS.WTSUserName, out buffer, out bytesReturned);
                            // The ANSI text is copied into a managed string before the native
                            // buffer is freed.
                            userName = Marshal.PtrToStringAnsi(buffer);
                            WTSFreeMemory(buffer);
                        }
                        CloseServer(ServerHandle);
                    }
                    catch
                    {
                    }
                    if (String.IsNullOrEmpty(userName))
                    {
                        MessageBox.Show(LR.Get("Клиент Mobile SMARTS для ПК уже запущен под другим пользователем удаленного рабочего стола! Запуск нескольких копий приложения в таком случае невозможен!"),
                            "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    else
                    {
                        MessageBox.Show(string.Format(LR.Get("Клиент Mobile SMARTS для ПК уже запущен под пользователем {0} в другой сессии! Запуск нескольких копий приложения в таком случае невозможен!"), userName),
                         "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }

                    return false;
                }
            }

            return true;
        }

        /// <summary>
        ///  Open Server, return Server Handle
        /// </summary>
        /// <param name="Name">Server Name</param>
        /// <returns>Server Handle</returns>
        [SuppressMessage("Microsoft.Globalization", "CA2101:SpecifyMarshalingForPInvokeStringArguments", MessageId = "1")]
        public static IntPtr OpenServer(String Name)
        {
            return WTSOpenServer(Name);
        }

        /// <summary>
        /// Close Server
        /// </summary>
        /// <param name="ServerHandle">Server Handle</param>
        public static void CloseServer(IntPtr ServerHandle)
        {
            WTSCloseServer(ServerHandle);
        }

        /// <summary>
        /// Logs every unhandled exception. When the runtime is not terminating, a running action
        /// application is stopped with an Error state from a new thread, so this handler returns
        /// without waiting for the stop.
        /// </summary>
        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.Write(string.Format(LR.Get("Необработанная ошибка ({0})"), e.ExceptionObject.GetType().FullName), e.ExceptionObject as Exception);
            if (e.IsTerminating)
            {
                Log.Write(LR.Get("Приложение остановлено."));
            }
            else
            {
                ActionsApplication currApp = ActionsApplication.Current;
                if (currApp != null && currApp.Working)
                {
                    Thread th = new Thread(delegate()
                                               {
                                                   currApp.Stop(new ActionEventArgs("", ApplicationState.Error));
                                               });
                    th.Start();
                }
            }
        }

        /// <summary>
        /// Each disposal has its own catch, so a failure in the devices does not skip the
        /// connection manager.
        /// </summary>
        static void DisposeAll()
        {
            try
            {
                CommonDevice.DisposeAll();
            }
            catch { }
            try
            {
                ConnectionManager.Dispose();
            }
            catch { }
        }
    }
}
