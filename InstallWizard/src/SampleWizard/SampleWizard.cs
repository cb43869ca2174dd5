/*
 * Builds a three-page install wizard from panels that fill the form, with one visible at a time.
 * The welcome page's button moves to the install page. That page's button starts the installer
 * named in the path box through RunProcess. An empty path or a start failure is written to the
 * error label, and the page stays. After a successful start the install page is disabled until
 * ProcessEnd switches to the finish page, whose button closes the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using InstallWizard.Controls;

namespace InstallWizard.SampleWizard
{
    /// <summary>
    /// The install wizard: a welcome page, an install page that runs the installer, and a finish
    /// page shown when the installer has exited.
    /// </summary>
    public class SampleWizard : Form
    {
        private readonly Panel welcomePage;
        private readonly Panel installPage;
        private readonly Panel finishPage;
        private readonly TextBox pathBox;
        private readonly Label errorLabel;

        public SampleWizard(string installerPath)
        {
            Text = "Мастер установки";
            ClientSize = new Size(480, 300);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            welcomePage = AddPage("welcomePage", WizardPageStyle.Welcome, "Мастер установит программу на этот компьютер.\r\nНажмите «Далее», чтобы продолжить.");
            // installPage is still null here, but the delegate reads the field only when clicked,
            // and by then the constructor has assigned it.
            AddButton(welcomePage, "nextButton", "Далее >", delegate { ShowPage(installPage); });

            installPage = AddPage("installPage", WizardPageStyle.Standard, "Программа установки:");
            pathBox = new TextBox { Name = "pathBox", Text = installerPath, Location = new Point(20, 60), Width = 440 };
            errorLabel = new Label { Name = "errorLabel", ForeColor = Color.DarkRed, Location = new Point(20, 95), Size = new Size(440, 80), BackColor = Color.Transparent };
            installPage.Controls.Add(pathBox);
            installPage.Controls.Add(errorLabel);
            AddButton(installPage, "installButton", "Установить", delegate { Install(); });

            finishPage = AddPage("finishPage", WizardPageStyle.Finish, "Установка завершена.");
            AddButton(finishPage, "finishButton", "Готово", delegate { Close(); });

            ShowPage(welcomePage);
        }

        private Panel AddPage(string name, WizardPageStyle style, string caption)
        {
            // Pages are created hidden, so nothing shows until the constructor's final ShowPage
            // call picks the welcome page.
            var page = new Panel { Name = name, Dock = DockStyle.Fill, Visible = false };
            // The style only chooses the background colour; a value outside the three cases keeps
            // the panel's default colour.
            switch (style)
            {
                case WizardPageStyle.Welcome:
                    page.BackColor = Color.White;
                    break;
                case WizardPageStyle.Finish:
                    page.BackColor = Color.Honeydew;
                    break;
                case WizardPageStyle.Standard:
                    page.BackColor = Color.AliceBlue;
                    break;
            }
            page.Controls.Add(new Label { Text = caption, Location = new Point(20, 20), Size = new Size(440, 36), BackColor = Color.Transparent });
            Controls.Add(page);
            return page;
        }

        private static void AddButton(Panel page, string name, string text, EventHandler click)
        {
            // Every button goes to the same bottom-right spot of the 480x300 client area, so each
            // page holds exactly one action button there.
            var button = new Button { Name = name, Text = text, Location = new Point(370, 255), Size = new Size(90, 28) };
            button.Click += click;
            page.Controls.Add(button);
        }

        private void ShowPage(Panel page)
        {
            // Only pages are added to the form's own Controls, so this hides every page except the
            // one given; the path box and error label live inside installPage and are not touched.
            foreach (Control control in Controls)
            {
                control.Visible = control == page;
            }
        }

        /// <summary>
        /// Starts the installer; an empty path or one that cannot be started keeps the page.
        /// </summary>
        private void Install()
        {
            // Trimming makes a box holding only spaces count as empty.
            string path = pathBox.Text.Trim();
            if (path.Length == 0)
            {
                errorLabel.Text = "Укажите программу установки.";
                return;
            }
            try
            {
                new RunProcess(this).startProc(path);
                errorLabel.Text = "";
                // The old error is cleared, and the whole page is disabled so the install button
                // cannot start a second installer while the first runs.
                installPage.Enabled = false;
            }
            catch (Exception ex)
            {
                errorLabel.Text = "Не удалось запустить программу установки: " + ex.Message;
            }
        }

        /// <summary>
        /// Raised on the process's thread when the installer exits.
        /// </summary>
        public void ProcessEnd(object sender, EventArgs e)
        {
            // BeginInvoke queues the page switch on the form's thread and returns at once, so the
            // caller's thread does not wait on the UI.
            BeginInvoke((MethodInvoker)delegate { ShowPage(finishPage); });
        }
    }
}
