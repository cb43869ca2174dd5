/*
 * Supplies small WinForms pieces used across the client: a label that measures its wrapped text, a
 * message dialog built from its own buttons, an error box, and two static flags that
 * MainApp.StartupInitialize sets from the configuration. The dialog's Show builds a form, adds one
 * button per result and blocks in ShowDialog until one is pressed, then returns that button's
 * DialogResult.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Alnotor.CompactForms
{
    /// <summary>
    /// A label that tells the height of its text wrapped to its width.
    /// </summary>
    public class Label : System.Windows.Forms.Label
    {
        public int RealHeight
        {
            // Passing height 0 with WordBreak lets the text grow downward while wrapping at the
            // current Width, so the result changes whenever Width or Font does.
            get { return TextRenderer.MeasureText(Text, Font, new Size(Width, 0), TextFormatFlags.WordBreak).Height; }
        }
    }

    /// <summary>
    /// A message dialog whose buttons may carry texts of their own.
    /// </summary>
    public class MessageBox : Form
    {
        public static DialogResult Show(string text)
        {
            return Show(text, "", MessageBoxButtons.OK, new[] { LR.Get("OK") }, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, string[] buttonTexts, MessageBoxDefaultButton defaultButton)
        {
            // Only YesNoCancel gets three buttons; any other buttons value yields a single OK
            // button, and buttonTexts must hold at least as many entries as there are results.
            DialogResult[] results = buttons == MessageBoxButtons.YesNoCancel
                ? new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel } : new[] { DialogResult.OK };
            using (var box = new MessageBox())
            {
                box.Text = caption;
                box.StartPosition = FormStartPosition.CenterScreen;
                box.ClientSize = new Size(240, 150);
                box.TopMost = true;
                box.Controls.Add(new System.Windows.Forms.Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter });
                for (int i = 0; i < results.Length; i++)
                {
                    var button = new Button { Name = "button" + (i + 1), Text = buttonTexts[i], DialogResult = results[i], Dock = DockStyle.Bottom };
                    box.Controls.Add(button);
                    // MessageBoxDefaultButton values are Button1 = 0, Button2 = 256 and Button3 =
                    // 512, so shifting right by 8 gives the index 0, 1 or 2; Button2 therefore
                    // picks the No button of YesNoCancel.
                    if (i == (int)defaultButton >> 8)
                    {
                        box.AcceptButton = button;
                        box.ActiveControl = button;
                    }
                }
                return box.ShowDialog();
            }
        }
    }

    public static class Baloon
    {
        public static void ShowError(string text)
        {
            System.Windows.Forms.MessageBox.Show(text, LR.Get("Ошибка"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public static class FormControl
    {
        /// <summary>
        /// The client runs without its menu.
        /// </summary>
        public static bool NoMenuMode;
    }

    public static class FormOptions
    {
        /// <summary>
        /// The client runs as a kiosk: no menu.
        /// </summary>
        public static bool Kiosk;
    }
}
