/*
 * Reusable folder picker: a text box and a browse button edit the Folder dependency property,
 * which binds two-way by default and raises FolderChanged on each change. The browse dialog starts
 * at the current folder and writes back any non-empty selection. Pressing Enter in the text box
 * pushes its text to the binding source at once.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using System.CodeDom;


namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Interaction logic for FolderSelectControl.xaml
    /// </summary>
    public partial class FolderSelectControl : UserControl
    {
        public FolderSelectControl()
        {
            InitializeComponent();
        }


        public event DependencyPropertyChangedEventHandler FolderChanged;
        protected void OnFolderChanged(DependencyPropertyChangedEventArgs e)
        {
            if (FolderChanged != null)
            {
                FolderChanged(this, e);
            }
        }


        /// <summary>
        /// Registered as an attached property named Folder with an empty-string default; the change
        /// callback forwards each value change to the owning control's FolderChanged event.
        /// </summary>
        public static DependencyProperty FolderProperty = DependencyProperty.RegisterAttached("Folder",
                                                                        typeof(string),
                                                                        typeof(FolderSelectControl),
                                                                        new FrameworkPropertyMetadata("", 
                                                                            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, 
                                                                            new PropertyChangedCallback(OnFolderPropertyChanged)));

        public string Folder
        {
            get
            {
                return GetValue(FolderProperty) as string;
            }
            set
            {
                // Null becomes an empty string, matching the default. This applies only through
                // this wrapper; bindings and direct SetValue calls write the dependency property
                // without it.
                if (value == null)
                {
                    value = "";
                }
                SetValue(FolderProperty, value);
            }
        }

        private static void OnFolderPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var fsc = d as FolderSelectControl;
            fsc.OnFolderChanged(e);
        }

        private void folderSelect_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = Folder;
            try
            {
                dlg.ShowDialog();
            }
            catch
            {
            }
            // The dialog result is not checked. Cancelling leaves SelectedPath at the starting
            // folder, so the same value is written back.
            if (!string.IsNullOrEmpty(dlg.SelectedPath))
            {
                Folder = dlg.SelectedPath;
            }
            dlg.Dispose();
        }

        private void tb_Keydown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox))
            {
                return;
            }
            // Key.Enter and Key.Return are the same WPF key value, so either test matches the
            // Enter key.
            if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                var bindingExpression = (sender as TextBox).GetBindingExpression(TextBox.TextProperty);
                if (bindingExpression != null)
                {
                    bindingExpression.UpdateSource();
                }
            }
        }
    }
}
