/*
 * Drives the sample wizard on a UI thread by clicking its named controls, then reports whether it
 * reached the finish page or which error it showed. A poll stops on finish, on an error, or after
 * 30 ticks, then closes the form. The tests run a shell-script installer and check it ran, and
 * check that empty or missing paths give error texts.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using InstallWizard.SampleWizard;
using Xunit;

public class WizardTests
{
    /// <summary>Null when the wizard reached its finish page, else the install page's message.</summary>
    static string RunWizard(string installer)
    {
        bool finished = false;
        string message = null;
        Ui.Run(() =>
        {
            var wizard = new SampleWizard(installer);
            int ticks = 0;
            wizard.Shown += delegate
            {
                Ui.Click(wizard, "nextButton");
                Ui.Click(wizard, "installButton");
                Ui.Poll(() =>
                {
                    finished = Ui.Find(wizard, "finishPage").Visible;
                    message = Ui.Find(wizard, "errorLabel").Text;
                    // Keeps polling while unfinished with empty error text; on the 30th tick it
                    // stops anyway, so RunWizard returns "".
                    if (!finished && ++ticks < 30 && message == "") return false;
                    // Closing the form lets Application.Run return.
                    if (finished) Ui.Click(wizard, "finishButton"); else wizard.Close();
                    return true;
                });
            };
            Application.Run(wizard);
        });
        return finished ? null : message;
    }

    [Fact]
    public void InstallerRunsAndTheWizardFinishesAfterItExits()
    {
        string script = Path.Combine(Helpers.NewFolder(), "setup.sh");
        // The script sleeps before writing "ran" beside itself, so the later check shows it ran to
        // its end.
        File.WriteAllText(script, "#!/bin/sh\nsleep 1\necho done > \"$(dirname \"$0\")/ran\"\n");
        // Marks the script executable so it can be started directly.
        Process.Start("chmod", "+x \"" + script + "\"").WaitForExit();
        Assert.Null(RunWizard(script));
        Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(script), "ran")));
    }

    [Fact]
    public void EmptyOrMissingInstallerIsRefused()
    {
        Assert.Equal("Укажите программу установки.", RunWizard(""));
        Assert.StartsWith("Не удалось запустить", RunWizard("/nonexistent/setup.exe"));
    }
}
