using System;
using System.Windows.Forms;

namespace InstallWizard
{
    static class Program
    {
        /// <summary>
        /// The first argument, when given, is the installer that the wizard runs.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.Run(new SampleWizard.SampleWizard(args.Length > 0 ? args[0] : ""));
        }
    }
}
