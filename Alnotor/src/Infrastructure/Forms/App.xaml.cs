/*
 * Sets up text box behaviour for the whole application at startup, and reads an optional template
 * file path from the command line into a static field that windows read later. Two class handlers
 * are registered for every TextBox: one selects all text on focus, and the other turns Enter into
 * a move to the next control. OpenPage starts an executable directly or passes any other path or
 * address to explorer.exe, and it swallows any failure.
 */
using System;
using System.Linq;
using System.Windows;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Stays empty unless OnStartup found an existing file with the .mstmpl extension, and
        /// readers test it with string.IsNullOrEmpty.
        /// </summary>
        internal static string Argument = "";

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.KeyDownEvent, new RoutedEventHandler(TextBox_KeyDown));
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));  
                               
            if (e.Args.Length < 1) return;

            string filename = "";
            // The shell may split a path that contains spaces into several arguments. So when the
            // first argument alone is not an existing file, all arguments are joined with single
            // spaces: for example, C:\My and T.mstmpl become C:\My T.mstmpl.
            if (File.Exists(e.Args[0]))
                filename = e.Args[0];
            else
                filename = String.Join(" ", e.Args);

            if (!File.Exists(filename)) return;
            // The comparison is ordinal and case-sensitive, so a file ending in .MSTMPL is
            // ignored.
            if (Path.GetExtension(filename) != ".mstmpl") return;
            
            Argument = filename;     
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll(); 
        }

        private void TextBox_KeyDown(object sender, RoutedEventArgs e)
        {
            // The handler is registered as a RoutedEventHandler, so the arguments must be cast
            // back to KeyEventArgs.
            if (!(e is KeyEventArgs)) return;

            KeyEventArgs kargs = e as KeyEventArgs;
            if (kargs.Key == Key.Enter || kargs.Key == Key.Return)
            {
                UIElement originalSource = e.OriginalSource as UIElement;

                TextBox tb = originalSource as TextBox;
                if (tb == null) return;

                // Enter is left alone for a DataGrid or anything inside one, so the grid keeps its
                // own Enter handling.
                if (originalSource is Microsoft.Windows.Controls.DataGrid) return;
                if ((originalSource is FrameworkElement) && ((originalSource as FrameworkElement).FindParent<Microsoft.Windows.Controls.DataGrid>() != null)) return;

                // Multi-line text boxes keep Enter for new lines: those that accept returns, and
                // those that show a vertical scroll bar with wrapping.
                if (tb.AcceptsReturn) return;
                if (tb.VerticalScrollBarVisibility == ScrollBarVisibility.Visible && tb.TextWrapping == TextWrapping.Wrap) return;

                (sender as TextBox).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                return;
            }
        }

        public static void OpenPage(string url, string args = "")
        {
            try
            {
                ProcessStartInfo psi = null;
                // Only the last three characters are tested, with no dot and with case
                // sensitivity.
                if (url.EndsWith("exe"))
                {
                    psi = new ProcessStartInfo(url, args);
                }
                else
                {
                    // Local paths are quoted so that explorer.exe receives a path with spaces as
                    // one argument.
                    if (!url.StartsWith("http"))
                        url = '"' + url + '"';
                    psi = new ProcessStartInfo("explorer.exe", url);
                }
                Process.Start(psi);
            }
            catch { }
        }

    }
}
