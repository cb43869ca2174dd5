/*
 * Runs a wizard for adding a base. State 0 is the first page; state 1 offers a local folder or a
 * template, while the remote-connection option is read on any page. Bindings are refreshed through
 * a blanket PropertyChanged, and CanForward both validates the current choice and fills
 * currentAppDescr as a side effect. forward_Click calls FinishCreating, which builds an
 * AppInstance and its settings, hides this window while a modal SettingsWindow edits them, then
 * runs the matching template hook. ResultAppInstance and ResultSettings are set only when the
 * settings dialog is confirmed and are reset to null when a hook refuses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using Alnotor.Common;
using System.IO;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Interaction logic for AddNewWindow.xaml
    /// </summary>
    public partial class AddNewWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Shared manager used for the duplicate-folder check, the template list, unique names and
        /// template-based creation.
        /// </summary>
        AppsManager mgr = new AppsManager();

        /// <summary>
        /// Description of the chosen application. CanForward sets it for folders, the
        /// SelectedTemplate setter sets it for templates, and it is cleared for the other choices;
        /// FinishCreating copies AppId and the base name from it.
        /// </summary>
        AppDescription currentAppDescr;

        public AddNewWindow()
        {
            // The window is its own binding source, so the XAML binds straight to the properties
            // below.
            this.DataContext = this;
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }


        /// <summary>
        /// Set only after the settings dialog is confirmed; reset to null when a template hook
        /// refuses or throws.
        /// </summary>
        public AppInstance ResultAppInstance { get; set; }
        public AppInstanceSettings ResultSettings { get; set; }

        string currentError = "";
        public string CurrentError
        {
            get
            {
                return currentError;
            }
            set
            {
                currentError = value;
                OnPropertyChanged("CurrentError");
            }
        }

        /// <summary>
        /// True in every state except 0.
        /// </summary>
        public bool CanBack
        {
            get
            {
                if (State == 0)
                {
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Validates the current page rather than being a plain getter: it writes CurrentError and
        /// currentAppDescr, and in folder mode it reloads the description from disk on each read.
        /// Example: FolderPath "X\Base" fails when an existing instance uses "x\base", because both
        /// sides are lowercased before comparing.
        /// </summary>
        public bool CanForward
        {
            get
            {
                if (IsState0)
                {
                    return true;
                }
                if (ByFolder)
                {
                    if (string.IsNullOrEmpty(FolderPath))
                    {
                        return false;
                    }
                    var curInstances = mgr.GetAppInstances(true);
                    // The first instance whose folder matches ignoring case supplies the name
                    // shown in the conflict message.
                    AppInstance conflictInstance = curInstances.Where(q => q.Folder.ToLower() == FolderPath.ToLower()).FirstOrDefault();
                    if (conflictInstance != null)
                    {
                        CurrentError = string.Format("Папка '{0}' уже подключена как база '{1}'.", FolderPath, conflictInstance.Name);
                        return false;
                    }
                    try
                    {
                        currentAppDescr = AppDescription.LoadFromFolder(FolderPath);
                    }
                    catch (Exception ex)
                    {
                        string message = ex.Message;
                        // Appending the inner message keeps the wrapped cause visible in the error
                        // text.
                        if (ex.InnerException != null)
                        {
                            message = message + " " + ex.InnerException.Message;
                        }
                        CurrentError = message;
                        return false;
                    }
                    return true;
                }
                if (ByTemplate)
                {
                    if (SelectedTemplate == null)
                    {
                        return false;
                    }
                    return true;
                }
                // Any other choice, such as a remote connection or no selected option, needs no
                // description, so the previous one is dropped.
                currentAppDescr = null;
                return true;
            }
        }


        int state;
        /// <summary>
        /// Changing the page clears any error and refreshes every binding, which re-evaluates
        /// CanBack and CanForward.
        /// </summary>
        public int State 
        {
            get 
            {
                return state;
            }
            set
            {
                CurrentError = "";
                state = value;
                PropertiesChanged();
            }
        }

        public bool IsState0
        {
            get
            {
                return State == 0;
            }
        }

        /// <summary>
        /// False outside state 1, and also when the radio button reports an indeterminate (null)
        /// state.
        /// </summary>
        public bool ByFolder
        {
            get 
            {
                if (State == 1)
                {
                    if (byFolderRadioButton.IsChecked != null)
                    {
                        return byFolderRadioButton.IsChecked.Value;
                    }
                }
                return false;
            }
        }
        public bool ByTemplate
        {
            get 
            {
                if (State == 1)
                {
                    if (byTemplateRadioButton.IsChecked != null)
                    {
                        return byTemplateRadioButton.IsChecked.Value;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Unlike ByFolder and ByTemplate, this does not check State, so a checked remote button
        /// counts on any page.
        /// </summary>
        public bool ByRemoteConnection
        {
            get
            {
                if (byRemoteConnectionRadioButton.IsChecked != null)
                {
                    return byRemoteConnectionRadioButton.IsChecked.Value;
                }
                return false;
            }
        }


        string folderPath = "";
        /// <summary>
        /// Only a real change refreshes the bindings, which re-runs the folder validation in
        /// CanForward.
        /// </summary>
        public string FolderPath
        {
            get 
            {
                return folderPath;
            }
            set
            {
                if (folderPath != value)
                {
                    folderPath = value;
                    PropertiesChanged();
                }
            }
        }

        // –-- Templates for New BASEs ----
        List<AppDescriptionTemplateReference> appTemplates;
        /// <summary>
        /// The list is fetched from the manager once. Each read then selects the first entry when
        /// the list is non-empty; the SelectedTemplate setter ignores this when that entry is
        /// already selected.
        /// </summary>
        public List<AppDescriptionTemplateReference> AppTemplates
        {
            get
            {
                if (appTemplates == null)
                {
                    appTemplates = mgr.GetAppTemplateList();
                }
                if(appTemplates.Count>0)
                {
                    SelectedTemplate = appTemplates[0];
                }
                return appTemplates;
            }
        }

        AppDescriptionTemplateReference selectedTemplate;
        /// <summary>
        /// Choosing a different template also makes its AppDescription the current description.
        /// </summary>
        public AppDescriptionTemplateReference SelectedTemplate
        {
            get
            {
                return selectedTemplate;
            }
            set
            {
                if (selectedTemplate == value)
                {
                    return;
                }

                selectedTemplate = value;
                currentAppDescr = selectedTemplate.AppDescription;
                OnPropertyChanged("SelectedTemplate");
            }
        }

        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed.
        /// </summary>
        private void PropertiesChanged()
        {
            CurrentError = "";
            OnPropertyChanged("");
        }


        private void cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// At state 0 the folder and template options read false, so the click advances to state 1
        /// unless the remote button is checked; on page 1 a chosen option finishes creation.
        /// </summary>
        private void forward_Click(object sender, RoutedEventArgs e)
        {
            if (!CanForward)
            {
                return;
            }
            if (ByRemoteConnection || ByFolder || ByTemplate)
            {
                FinishCreating();
            }
            else
            {
                State++;
            }
        }

        /// <summary>
        /// Builds the instance and settings, then lets SettingsWindow confirm them. On confirmation
        /// it creates the folder, runs the template hook for the chosen path and closes; on cancel
        /// it shows this window again.
        /// </summary>
        void FinishCreating()
        {
            AppInstance appInstance = null;
            AppInstanceSettings appSettings = null;
            if (ByRemoteConnection)
            {
                // A remote connection takes nothing from a local description.
                currentAppDescr = null;
            }
            if (ByTemplate)
            {
                // Template mode gets both the instance and its settings from the template,
                // skipping the folder and name logic below.
                appInstance = AppInstance.CreateFromTemplate(mgr, SelectedTemplate, out appSettings);
            }
            else
            {
                appInstance = new AppInstance();
                // A fresh GUID string identifies the instance and also names the fallback folder
                // below.
                appInstance.Id = Guid.NewGuid().ToString();

                if (currentAppDescr != null)
                {
                    appInstance.AppId = currentAppDescr.AppId;
                    appInstance.Name = mgr.GenerateUniqueAppInstanceName(currentAppDescr.AppName);
                    // Proposed folder under the default bases directory, named after the cleaned
                    // unique name; used only when no folder with that name exists yet.
                    string archiveInstanceFolder = System.IO.Path.Combine(appInstance.Folders.PlatformDefaultBasesDir, appInstance.Name.CleanForFileName());
                    if (!Directory.Exists(archiveInstanceFolder))
                    {
                        appInstance.Folder = archiveInstanceFolder;
                    }
                }

                // An explicit folder wins. When FolderPath is empty, the id-named folder below
                // replaces any name-based folder chosen above whenever no folder with that id
                // exists.
                if (!string.IsNullOrEmpty(FolderPath))
                {
                    appInstance.Folder = FolderPath;
                }
                else
                {
                    string instanceFolder = System.IO.Path.Combine(appInstance.Folders.PlatformDefaultBasesDir, appInstance.Id.CleanForFileName());
                    if (!Directory.Exists(instanceFolder))
                    {
                        appInstance.Folder = instanceFolder;
                    }
                }
                
                // Reached when no description supplied a name, as with a remote connection.
                if (string.IsNullOrEmpty(appInstance.Name))
                {
                    if(ByRemoteConnection)
                    {
                        appInstance.Name = mgr.GenerateUniqueAppInstanceName("Новое удаленное подключение");
                    }
                    else
                    {
                        appInstance.Name = mgr.GenerateUniqueAppInstanceName("Новая база");
                    }
                }

                // Returns null after a settings load failure, which ends FinishCreating just below
                // with CurrentError already set.
                appSettings = LoadSettingsOrCreateNew();
            }



            if (appSettings == null)
            {
                return;
            }

            if (appSettings.ServerSettings !=null)
            {
                appSettings.ServerSettings.ValidateServersPorts();
            }

            // Hidden rather than closed, so the wizard can reappear if the settings dialog is
            // cancelled.
            this.Visibility = Visibility.Hidden;
            SettingsWindow sw = new SettingsWindow();
            if (ByTemplate || ByRemoteConnection)
            {
                sw.AllowEditFolder();
            }
            sw.DataContext = appInstance;
            sw.Settings = appSettings;
            bool? result = sw.ShowDialog();

            if (result != null && result.Value)
            {
                ResultAppInstance = appInstance;
                ResultSettings = appSettings;
                // The folder may still be only a proposed path, so it is created before any hook
                // extracts files into it.
                if (!Directory.Exists(ResultAppInstance.Folder))
                {
                    Directory.CreateDirectory(ResultAppInstance.Folder);
                }

                if(ByTemplate)
                {
                    bool instalResult = false;
                    try
                    {
                        // Both a false return and an exception count as a refusal: the warning is
                        // shown, the results are cleared, and the window still closes.
                        instalResult = SelectedTemplate.InstallByTemplate(appInstance, appSettings, null);
                    }
                    catch (Exception ex)
                    {
                        Log.Write("AddNewWindow::FinishCreating: the template refused the install", ex);
                    }
                    if (!instalResult)
                    {
                        MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                        ResultAppInstance = null;
                        ResultSettings = null;
                    }
                }
                else if (ByFolder)
                {
                    // Read again from the final folder to get the version used for template
                    // matching.
                    var newAppDescr = AppDescription.LoadFromFolder(appInstance.Folder);
                    // Only the first template with the same AppId and AppVersion runs its hook;
                    // when no template matches, the base is added without one.
                    foreach (AppDescriptionTemplateReference appTemplate in appTemplates)
                    {
                        if (appTemplate.AppDescription.AppId != appInstance.AppId || appTemplate.AppDescription.AppVersion != newAppDescr.AppVersion)
                        {
                            continue;
                        }

                        bool installResult = false;
                        try
                        {
                            installResult = InstallByFolder(appInstance, appSettings, appTemplate);
                        }
                        catch (Exception ex)
                        {
                            Log.Write("AddNewWindow::FinishCreating: the template refused the folder", ex);
                        }
                        if (!installResult)
                        {
                            MessageBox.Show("Добавление отменено правилами шаблона.\r\nПодробнее см. в логе", "Добавление базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                            ResultAppInstance = null;
                            ResultSettings = null;
                        }
                            
                        break;

                    }
                }
                else if(ByRemoteConnection)
                {
                    // Failure to reach the server is logged and swallowed; the base is still
                    // returned, just without a template hook. A hook's own exception is logged
                    // as its refusal.
                    try
                    {
                        // The server's record for the chosen instance id supplies the AppId and
                        // version used to match a template.
                        var svc = ManagerService.CreateManagerService(appSettings.MSServerAddress);
                        var serverAppInstanceXml = svc.GetServerAppInstanceById(appSettings.ServerAppInstanceId);
                        var serverAppInstance = AppInstanceInfo.Deserialize(serverAppInstanceXml);
                        foreach (AppDescriptionTemplateReference appTemplate in appTemplates)
                        {
                            if (appTemplate.AppDescription.AppId != serverAppInstance.AppId || appTemplate.AppDescription.AppVersion != serverAppInstance.AppDescription.AppVersion)
                            {
                                continue;
                            }

                            var installResult = false;
                            try
                            {
                                installResult = this.InstallByRemoteConnection(appInstance, appSettings, appTemplate);
                            }
                            catch (Exception ex)
                            {
                                Log.Write("AddNewWindow::FinishCreating: the template refused the connection", ex);
                            }
                            if(!installResult)
                            {
                                MessageBox.Show("Подключение отменено правилами шаблона.\r\nПодробнее см. в логе", "Подключение базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
                                ResultAppInstance = null;
                                ResultSettings = null;
                            }
                            break;
                        }
                    }
                    catch(Exception ex)
                    {
                        Log.Write("AddNewWindow::FinishCreating: Get AppInstanceInfo failed", ex);
                    }
                }

                // Closes on every confirmed path, including refusals, where the results were
                // already reset to null.
                Close();
                return;
            }

            // The settings dialog was cancelled or closed, so the wizard is shown again for
            // another try.
            this.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Asks the template's install callback, if the template provides one, whether a folder
        /// base may be added (flag true). A refusal carrying an exception is rethrown for
        /// FinishCreating to log, a plain refusal returns false, and no callback counts as consent.
        /// </summary>
        public bool InstallByFolder(AppInstance appInstance, AppInstanceSettings appSettings, AppDescriptionTemplateReference appTemplate)
        {
            var callBack = AppTemplateFile.GetTemplateInstallCallbackFromAssembly(appTemplate.TemplateFileName);
            Exception exeption;
            if (callBack != null)
            {
                if (!callBack.OnBeforeInstall(appInstance, appSettings, true, out exeption))
                {
                    if (exeption != null)
                    {
                        throw exeption;
                    }
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs the same consent check with the flag false. It then runs ExtractByXml with the
        /// template's OnRemoteInstall.xml entry into the instance folder, and calls OnAfterInstall
        /// when a callback exists.
        /// </summary>
        public bool InstallByRemoteConnection(AppInstance appInstance, AppInstanceSettings appSettings, AppDescriptionTemplateReference appTemplate)
        {
            var callBack = AppTemplateFile.GetTemplateInstallCallbackFromAssembly(appTemplate.TemplateFileName);
            Exception exeption;
            if (callBack != null)
            {
                if (!callBack.OnBeforeInstall(appInstance, appSettings, false, out exeption))
                {
                    if (exeption != null)
                    {
                        throw exeption;
                    }
                    return false;
                }
            }

            AppTemplateFile.ExtractByXml(appTemplate.TemplateFileName, "OnRemoteInstall.xml", appInstance.Folder, callBack);
            if (callBack != null)
            {
                callBack.OnAfterInstall(appInstance, appSettings, false);
            }
            return true;
        }

        /// <summary>
        /// Picks settings by mode. Folder mode reads settings.xml from FolderPath, or builds
        /// local-database settings from the description when that file is missing. Template mode
        /// prefers the template defaults, remote mode builds remote-connection settings, and any
        /// other case gets empty settings.
        /// </summary>
        private AppInstanceSettings LoadSettingsOrCreateNew()
        {
            if (ByFolder)
            {
                string newPath = System.IO.Path.Combine(FolderPath, "settings.xml");
                if (!File.Exists(newPath))
                {
                    return AppInstanceSettings.CreateNewForLocalDB(currentAppDescr);
                }

                try
                {
                    return AppInstanceSettings.LoadSettings(newPath);
                }
                catch (Exception ex)
                {
                    // The load error is shown through CurrentError, and the null return stops
                    // FinishCreating before the settings dialog opens.
                    CurrentError = ex.Message;
                    return null;
                }
            }
            else if (ByTemplate)
            {
                var settings = SelectedTemplate.DefaultSettings;
                if (settings == null)
                {
                    settings = AppInstanceSettings.CreateNewForLocalDB(currentAppDescr);
                }
                return settings;
            }
            else if(ByRemoteConnection)
            {
                return AppInstanceSettings.CreateNewForRemoteConnection();
            }
            return new AppInstanceSettings();
        }

        private void back_Click(object sender, RoutedEventArgs e)
        {
            // The State setter clears the error and refreshes all bindings for the previous page.
            State--;
        }

        private void folderSelect_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result is ignored. SelectedPath starts as FolderPath, so cancelling
            // writes back the same value, which FolderPath's setter skips. Errors from showing the
            // dialog are swallowed.
            var dlg = new System.Windows.Forms.FolderBrowserDialog();
            dlg.SelectedPath = FolderPath;
            try
            {
                dlg.ShowDialog();
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(dlg.SelectedPath))
            {
                FolderPath = dlg.SelectedPath;
            }
            dlg.Dispose();
        }

        private void tb_Keydown(object sender, KeyEventArgs e)
        {
            if (!(sender is TextBox))
            {
                return;
            }
            // Enter pushes the typed text to its source at once, so FolderPath and CanForward
            // update without leaving the box; otherwise a TextBox's Text binding updates only when
            // focus is lost.
            if (e.Key == Key.Return)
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
