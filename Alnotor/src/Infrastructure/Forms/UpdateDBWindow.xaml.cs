/*
 * Lists the templates of the DataContext base's application whose version differs from the base's
 * own, and installs the chosen one over the base with the base's current settings. The list is
 * built on Loaded, so DataContext is read when the window is shown rather than during
 * construction. A template's veto shows a warning and leaves the window open. Success saves the
 * settings and closes the window with DialogResult true.
 */
using System;
using System.Linq;
using System.Windows;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Installs another version of the base's template over the base (the AppInstance in
    /// DataContext).
    /// </summary>
    public partial class UpdateDBWindow : Window
    {
        public UpdateDBWindow()
        {
            InitializeComponent();
            Loaded += delegate
            {
                var instance = (AppInstance)DataContext;
                var description = instance.GetAppDescription();
                // When the base has no readable description, every template with the same AppId is
                // offered, including one of the same version.
                templatesList.ItemsSource = new AppsManager().GetAppTemplateList()
                    .Where(t => t.AppDescription.AppId == instance.AppId && (description == null || t.AppDescription.AppVersion != description.AppVersion))
                    .ToList();
            };
        }

        private void update_Click(object sender, RoutedEventArgs e)
        {
            var template = templatesList.SelectedItem as AppDescriptionTemplateReference;
            if (template == null) return;

            var instance = (AppInstance)DataContext;
            try
            {
                var settings = instance.GetSettings();
                if (!template.InstallByTemplate(instance, settings))
                {
                    MessageBox.Show("Обновление отменено правилами шаблона.\r\nПодробнее см. в логе", "Обновление базы", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                instance.SaveSettings(settings);
                DialogResult = true;
            }
            catch (Exception ex)
            {
                ConfigFormUtils.ProcessFormException("Ошибка обновления базы. ", ex);
            }
        }
    }
}
