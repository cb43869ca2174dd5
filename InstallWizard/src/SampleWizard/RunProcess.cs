/*
 * Launches external programs for the sample wizard: startProc runs a file and sends its exit to
 * the wizard's ProcessEnd handler, while OpenPage starts an executable directly or passes any
 * other target to explorer.exe.
 */
using System;
using System.Diagnostics;

namespace InstallWizard.SampleWizard
{
    class RunProcess
    {
        private SampleWizard _wizard;
        public RunProcess(SampleWizard wizard)
        {
            this._wizard = wizard;
        }

        public void startProc(String filename)
        {
            Process process = new Process();
            process.StartInfo.FileName = filename;

            process.EnableRaisingEvents = true;
            // Exited is raised only because EnableRaisingEvents was set first.
            process.Exited += new EventHandler(_wizard.ProcessEnd);
            process.Start();

        }

        public static void OpenPage(string url, string args = "")
        {
            try
            {
                ProcessStartInfo startInfo = null;
                if (url.EndsWith("exe"))
                {
                    startInfo = new ProcessStartInfo(url, args);
                }
                else
                {
                    if (!url.StartsWith("http"))
                    {
                        // Targets that are not http, such as local paths, are quoted so that
                        // spaces stay one argument; for example, C:\My Docs becomes "C:\My Docs".
                        url = "\"" + url + "\"";
                    }

                    startInfo = new ProcessStartInfo("explorer.exe", url);
                }

                Process.Start(startInfo);
            }
            catch { }
        }
    }
}
