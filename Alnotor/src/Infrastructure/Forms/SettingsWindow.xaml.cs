/*
 * Dialog that edits a base's settings. The window's DataContext is the AppInstance, while the
 * settings panel binds to the object from Settings, which is read from the base's folder when none
 * was assigned. The port box is bound in code with a validation rule, and OK sets DialogResult
 * only when that rule reports no error.
 */
using System;
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Edits a base (the AppInstance in DataContext) and its settings.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private AppInstanceSettings settings;

        public SettingsWindow()
        {
            InitializeComponent();

            var portRule = new CustomValitationRule();
            portRule.OnValidate += ValidatePort;
            // PropertyChanged validates on every keystroke, so the error state is current when OK
            // is pressed.
            var portBinding = new Binding("ServerSettings.Port") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged };
            portBinding.ValidationRules.Add(portRule);
            portBox.SetBinding(TextBox.TextProperty, portBinding);

            // Deferred to Loaded so that a DataContext set after construction is used when the
            // settings are first read.
            Loaded += delegate { settingsPanel.DataContext = Settings; };
        }

        /// <summary>
        /// Read from the base's folder when none was given.
        /// </summary>
        public AppInstanceSettings Settings
        {
            get
            {
                var instance = DataContext as AppInstance;
                if (settings == null && instance != null)
                {
                    try
                    {
                        settings = instance.GetSettings();
                    }
                    catch (Exception ex)
                    {
                        // A read failure is logged and Settings stays null, so the panel binds to
                        // nothing instead of the window failing.
                        Log.Write("SettingsWindow: " + ex.Message, ex);
                    }
                }
                return settings;
            }
            set
            {
                settings = value;
                settingsPanel.DataContext = value;
            }
        }

        /// <summary>
        /// The folder of a new base may be chosen; that of a registered one stays.
        /// </summary>
        public void AllowEditFolder()
        {
            folderSelect.IsEnabled = true;
        }

        private ValidationResult ValidatePort(object value, CultureInfo cultureInfo)
        {
            int port;
            // Text such as "80a", "0" or "70000" fails; "8080" passes.
            if (!int.TryParse(value as string, out port) || port < 1 || port > IPEndPoint.MaxPort)
            {
                return new ValidationResult(false, "Порт должен быть числом от 1 до 65535.");
            }
            return new ValidationResult(true, null);
        }

        private void ok_Click(object sender, RoutedEventArgs e)
        {
            // Text that fails the rule never reaches Port, so without this check OK would keep the
            // last valid value.
            if (Validation.GetHasError(portBox))
            {
                MessageBox.Show("Порт должен быть числом от 1 до 65535.", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            DialogResult = true;
        }
    }
}
