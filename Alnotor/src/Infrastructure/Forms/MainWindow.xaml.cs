/*
 * Runs the main window, which lists stored application instances in a tree and starts tools for
 * the selected one. Construction first creates the AppsManager, then may install a template passed
 * on the command line, and then binds the window to itself. TreeContent is built lazily by
 * FillTree, which splits instances by server mode into groups and gathers those whose settings
 * fail to load into an error group. Add, edit and remove change the manager, then drop or rebuild
 * the tree and raise TreeContent so the view binds again, and SelectInstance restores the
 * selection by instance id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Shapes;
using Alnotor.Infrastructure.Configuration;
using System.Collections.ObjectModel;

namespace Alnotor.Infrastructure.Forms
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml   
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public MainWindow()
        {
            PlatformComponents.GetComComponentVersion("AddIn.Cl.TerminalConnector");

            // The manager must exist before AddTemplateFromCommandLine and before the first read
            // of TreeContent, because both of them use it.
            manager = new AppsManager();
            // A failed template install is reported in a message box, and the window still opens.
            try
            {
                AddTemplateFromCommandLine();
            }
            catch (Exception exc)
            {
                MessageBox.Show("Произошла ошибка при добавлении шаблона: " + exc.Message, "Добавление шаблона Mobile SMARTS", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            // DataContext is set before InitializeComponent so that the markup's bindings resolve
            // against this window, including TreeContent, which fills the tree on its first read.
            this.DataContext = this;
            InitializeComponent();

            // When containers are regenerated after the tree is rebuilt, this handler selects the
            // remembered instance again.
            appsView.ItemContainerGenerator.ItemsChanged += new ItemsChangedEventHandler(ItemContainerGenerator_ItemsChanged);
        }

        public string[] OpenButtons { get { return new string[] { "One", "Two", "Three" }; } }

        private void AddTemplateFromCommandLine()
        {
            // App.Argument is only set when an existing .mstmpl file was given at startup.
            if (string.IsNullOrEmpty(App.Argument)) return;

            var tmpl = new AppDescriptionTemplateReference(App.Argument);

            bool alreadyInstalled = false;
            var templates = manager.GetAppTemplateList();
            foreach (var existsTemplate in templates)
            {
                // A template counts as installed when both its app id and its version match an
                // entry in the manager's template list. The user may then build a new instance
                // from the installed copy, and no new copy is made.
                if (tmpl.AppDescription.AppId == existsTemplate.AppDescription.AppId &&
                    tmpl.AppDescription.AppVersion == existsTemplate.AppDescription.AppVersion)
                {
                    if (MessageBox.Show(String.Format("Шаблон '{0}, версия {1}' уже был установлен ранее! Создать новую базу на основании шаблона?", tmpl.AppDescription.AppName, tmpl.AppDescription.AppVersion), "", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
                        return;
                    tmpl = existsTemplate;
                    alreadyInstalled = true;
                    break;
                }
            }

            if (!alreadyInstalled)
            {
                var tmplPath = manager.GetTemplatesPath();
                // The copy is named from the source file name plus the version, and any file of
                // that name is overwritten. For example, Shop.mstmpl with version 2.1 becomes
                // Shop_2.1.mstmpl in the templates folder.
                var filename = String.Format("{0}_{1}.mstmpl", System.IO.Path.GetFileNameWithoutExtension(App.Argument), tmpl.AppDescription.AppVersion);
                var newFile = System.IO.Path.Combine(tmplPath, filename);
                File.Copy(App.Argument, newFile, true);

                // Reloaded from the copy so that later steps refer to the installed template, not
                // the file given on the command line.
                tmpl = new AppDescriptionTemplateReference(newFile);

                if (MessageBox.Show(String.Format("Шаблон '{0}, версия {1}' установлен! Создать новую базу на основании шаблона?", tmpl.AppDescription.AppName, tmpl.AppDescription.AppVersion), "", MessageBoxButton.YesNo, MessageBoxImage.Asterisk) != MessageBoxResult.Yes)
                    return;
            }

            AppInstanceSettings newSettings;
            AppInstance newAppInstance = AppInstance.CreateFromTemplate(manager, tmpl, out newSettings);

            var dlg = new SettingsWindow();
            dlg.AllowEditFolder();
            dlg.DataContext = newAppInstance;
            dlg.Settings = newSettings;

            // ShowDialog returns a nullable bool, so closing the dialog without a result counts as
            // a cancel.
            if (!(dlg.ShowDialog() ?? false)) return;

            // The instance is added and its settings saved only when the template's install step
            // agrees; otherwise nothing is registered.
            if (tmpl.InstallByTemplate(newAppInstance, newSettings))
            {
                manager.AddInstance(newAppInstance);
                newAppInstance.SaveSettings(newSettings);
            }
            else
            {
                MessageBox.Show("Установка отменена правилами шаблона.\r\nПодробнее см. в логе", "Установка базы MobileSMARTS", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// A selection made while the containers did not yet exist finds no TreeViewItem, so the
        /// match is tried again each time the items change.
        /// </summary>
        void ItemContainerGenerator_ItemsChanged(object sender, ItemsChangedEventArgs e)
        {
            if (selectedInstance == null) return;

            var item = FindItem(appsView, selectedInstance);
            if (item != null)
            {
                if (!(bool)(item.GetValue(TreeViewItem.IsSelectedProperty)))
                    item.SetValue(TreeViewItem.IsSelectedProperty, true);
            }
        }

        private AppsManager manager;

        /// <summary>
        /// Null means the tree is stale, and the getter rebuilds it through FillTree on the next
        /// read.
        /// </summary>
        private ObservableCollection<InstanceGroup> treeContent = null;

        public ObservableCollection<InstanceGroup> TreeContent
        {
            get
            {
                if (treeContent == null)
                {
                    FillTree();
                }
                return treeContent;
            }
        }

        private InstanceDisplay selectedInstance;

        public InstanceDisplay SelectedInstance
        {
            get 
            {
                return selectedInstance;
            }
            set 
            {
                selectedInstance = value;
                // Mirrors the selection into the tree. The IsSelected check avoids setting it
                // again when the change came from the tree itself through Instance_Selected.
                if (value != null)
                {
                    TreeViewItem item = FindItem(appsView, value);                    
                    if (item != null)
                    {
                        if (!(bool)(item.GetValue(TreeViewItem.IsSelectedProperty)))
                            item.SetValue(TreeViewItem.IsSelectedProperty, true);
                    }
                }
                
                // The three derived properties depend on the selection and have no setters, so
                // their changes are raised here.
                OnPropertyChanged("SelectedInstance"); 
                OnPropertyChanged("AppInstanceSelected");
                OnPropertyChanged("AnyInstanceSelected"); 
                OnPropertyChanged("IsControlPanelAvaible");
            }
        }
        
        /// <summary>
        /// Matches by Id, not by reference, because a rebuilt tree holds new wrappers. If no
        /// wrapper matches, or the tree is not built, the selection is cleared.
        /// </summary>
        private void SelectInstance(AppInstance inst)
        {
            if (treeContent == null)
            {
                SelectedInstance = null;
                return;
            }

            foreach (var grp in treeContent)
            {
                foreach (var app in grp.AppInstances)
                {
                    if (app.Instance.Id == inst.Id)
                    {
                        SelectedInstance = app;
                        return;
                    }
                }
            }

            SelectedInstance = null;
        }

        private delegate bool SelectCustomInstance(AppInstance inst, AppInstanceSettings instSettings);

        /// <summary>
        /// Searches depth first. It asks this level's generator for the container, then recurses
        /// into each child container; items whose containers are not generated are not searched,
        /// and the result is null.
        /// </summary>
        private TreeViewItem FindItem(ItemsControl root, object val)
        {
            var item = root.ItemContainerGenerator.ContainerFromItem(val);

            if (item != null) return item as TreeViewItem;

            for (int i = 0; i < root.Items.Count; i++)
            {
                var child = root.ItemContainerGenerator.ContainerFromItem(root.Items[i]) as ItemsControl;
                if (child != null)
                {
                    var fi = FindItem(child, val);
                    if (fi != null) return fi;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the instances whose settings load and pass selectRule. FillTree passes the same
        /// collection with each of its three rules, so a failing instance throws on every pass; the
        /// Find check keeps it from being added to errorInstances more than once.
        /// </summary>
        private List<InstanceDisplay> GetCustomInstances(AppInstanceCollection instances, SelectCustomInstance selectRule, List<InstanceDisplay> errorInstances)
        {
            var groupInstances = new List<InstanceDisplay>();
            AppInstanceSettings instSettings;
            foreach (AppInstance inst in instances)
            {
                try
                {
                    instSettings = inst.GetSettings();
                    if (!selectRule(inst, instSettings))
                        continue;

                    groupInstances.Add(new InstanceDisplay(inst, null));
                }
                catch (Exception exc)
                {          
                    if (errorInstances.Find(err => err.Instance == inst) == null)
                    {
                        errorInstances.Add(new InstanceDisplay(inst, exc.Message));                   
                    }
                    Log.Write(string.Format("Ошибка загрузки настроек базы данных '{0}'.", inst.Name), exc);
                }
            }

            return groupInstances;
        }


        private void FillTree()
        {
            treeContent = new ObservableCollection<InstanceGroup>();

            var instances = manager.GetAppInstances(false);

            var errorInstances = new List<InstanceDisplay>();

            // Each rule is applied to every instance on its own, so group membership depends only
            // on the flags the settings report, and groups with no members are not added.
            var noServerInstances = GetCustomInstances(instances, (inst, instSettings) => !instSettings.ServerMode, errorInstances);
            if (noServerInstances.Count > 0)
            {
                var grp = new InstanceGroup() { Name = "Без сервера", AppInstances = noServerInstances };
                treeContent.Add(grp);
            }

            var localServerInstances = GetCustomInstances(instances,(inst, instSettings) => instSettings.LocalServerMode, errorInstances );
            if (localServerInstances.Count > 0)
            {
                var grp = new InstanceGroup() { Name = "Локальный сервер", AppInstances = localServerInstances };
                treeContent.Add(grp);
            }

            var remoteServerInstances = GetCustomInstances(instances,(inst, instSettings) => instSettings.RemoteServerMode, errorInstances );
            if(remoteServerInstances.Count > 0)
            {
                var grp = new InstanceGroup() { Name = "Удаленное подключение", AppInstances = remoteServerInstances };
                treeContent.Add(grp);
            }

            // The error group is added last, after all three passes have collected their failures.
            if (errorInstances.Count > 0)
            {
                var grp = new InstanceGroup() { Name = "Загруженные с ошибками", AppInstances = errorInstances };
                treeContent.Add(grp);
            }
        }

        /// <summary>
        /// AppInstanceSelected leaves out wrappers that loaded with errors, while
        /// AnyInstanceSelected includes them.
        /// </summary>
        public bool AppInstanceSelected { get { return selectedInstance != null && !selectedInstance.IsError; } }
        public bool AnyInstanceSelected { get { return selectedInstance != null; } }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (SelectedInstance == null) return;
                if (MessageBox.Show(String.Format("Отключить базу данных '{0}'?", SelectedInstance.Instance.Name), "Удаление базы данных",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

                // After removal the tree is marked stale and TreeContent is raised, so the binding
                // reads it again and the getter rebuilds it.
                manager.RemoveInstance(SelectedInstance.Instance);
                treeContent = null;
                OnPropertyChanged("TreeContent");
            }
            catch (Exception exc)
            {
                ConfigFormUtils.ProcessFormException("Ошибка отключения базы данных.", exc);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError) return;           
                
            var inst = SelectedInstance.Instance;
            var appDesc = inst.GetAppDescription();
            if (appDesc == null) return;

            string mainModule = "";
            // When the description has no main module, a default executable in the instance's bin
            // folder is used; a MainModule value is resolved against the instance folder.
            if (string.IsNullOrEmpty(appDesc.MainModule))
                mainModule = System.IO.Path.Combine(inst.Folder, string.Format("bin\\{0}", "Alnotor.MobileSMARTS.Desktop.exe"));
            else
                mainModule = System.IO.Path.Combine(inst.Folder, appDesc.MainModule);

            // When the computed file is missing, the instance's preferred client path is used
            // instead. Nothing starts if that path is empty or also missing.
            if (!File.Exists(mainModule))
            {
                mainModule = inst.Folders.FavoriteWinClientExePath;
            }

            if (!string.IsNullOrEmpty(mainModule) && File.Exists(mainModule))
            {
                // The client receives the instance id as /id followed by the id. Because OpenPage
                // swallows start errors, the window closes once the start has been requested,
                // whether or not the process ran.
                App.OpenPage(mainModule, String.Format("/id {0}", inst.Id));
                this.Close();
            }
        }

        private void Instance_Selected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Anything other than an InstanceDisplay, such as a group heading, clears the
            // selection.
            SelectedInstance = e.NewValue as InstanceDisplay;
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(name));
            }
        }

        #endregion

        private void Edit_Click(object sender, RoutedEventArgs e)
        {
            // Kept so the same instance can be selected again after the tree is rebuilt with new
            // wrappers.
            AppInstance selA = SelectedInstance.Instance;

            var dlg = new SettingsWindow();
            // The dialog edits a clone, so a cancel leaves the stored instance unchanged. After
            // OK, only the name and comment are copied back, and settings are saved only when the
            // dialog produced them.
            var newInstance = SelectedInstance.Instance.Clone();
            dlg.DataContext = newInstance;
            if (!(dlg.ShowDialog() ?? false)) return;

            var settings = dlg.Settings;
            if (settings != null)
            {
                SelectedInstance.Instance.SaveSettings(settings);
            }
            SelectedInstance.Instance.Name = newInstance.Name;
            SelectedInstance.Instance.Comment = newInstance.Comment;

            // Saves the instance list, then rebuilds the tree at once so that SelectInstance can
            // find the new wrapper before the view binds again.
            manager.SaveAppInstances();
            treeContent = null;
            FillTree();

            OnPropertyChanged("TreeContent");
            SelectInstance(selA);
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {            
            // The window stays disabled while the add dialog is open, and finally enables it again
            // even on a cancel or an exception.
            this.IsEnabled = false;
            try
            {
                var dlg = new AddNewWindow();
                dlg.ShowDialog();
                AppInstance newApp = dlg.ResultAppInstance;
                AppInstanceSettings newSettings = dlg.ResultSettings;
                // Nothing is added unless the dialog produced both an instance and its settings.
                if (newApp == null || newSettings == null)
                    return;
                manager.AddInstance(newApp);
                newApp.SaveSettings(newSettings);
                treeContent = null;
                FillTree();
                OnPropertyChanged("TreeContent");
                SelectInstance(newApp);
            }
            finally
            {
                this.IsEnabled = true;
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public bool IsServerInstalled
        {
            get
            {
                // Both the server executable and its admin tool must exist.
                if (File.Exists(FolderInfo.GetPlatformServerExe()) && File.Exists(FolderInfo.GetPlatformServerAdminExe()))
                    return true;
                return false;
            }
        }

        private void ServerAdmin_Click(object sender, RoutedEventArgs e)
        {
            var exe = FolderInfo.GetPlatformServerAdminExe();
            if (!File.Exists(exe)) return;

            App.OpenPage(exe);
        }

        public bool IsControlPanelAvaible
        {
            get
            {
                // Raised from the SelectedInstance setter, so it is evaluated again on each change
                // of selection. It only checks that a path is set, not that the file exists.
                if (SelectedInstance == null || SelectedInstance.IsError) return false;
                var exe = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
                if (!string.IsNullOrEmpty(exe)) return true;
                return false;
            }
        }

        private void ControlPanel_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError) return;
            var exe = SelectedInstance.Instance.Folders.FavoriteControlPanelExePath;
            if (!string.IsNullOrEmpty(exe))
                App.OpenPage(exe, string.Format("/id {0}", SelectedInstance.Instance.Id));
        }

        private void OpenInstall_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError) return;
            var exe = SelectedInstance.Instance.Folders.FavoriteClientInstallExePath;
            if (string.IsNullOrEmpty(exe))
            {
                MessageBox.Show("Программа установки клиента на ТСД не установлена!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            App.OpenPage(exe, string.Format("/id {0}", SelectedInstance.Instance.Id));
        }

        private void OpenWinclient_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError) return;
            if (!PlatformComponents.RunWinClient(SelectedInstance.Instance))
            {
                MessageBox.Show("Клиент Mobile SMARTS для ПК не установлен!", "Ошибка", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UpdateDB_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedInstance == null || SelectedInstance.IsError) return;
            // Remote connections are refused before the update window opens.
            if (SelectedInstance.Instance.CacheSettings.RemoteServerMode)
            {
                MessageBox.Show("Для удаленного подключения к базе обновление недоступно! Проведите процедуру обновления непосредственно на ПК, где база реально расположена!", "Обновление невозможно", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
			var wnd = new UpdateDBWindow();
            wnd.DataContext = SelectedInstance.Instance;
            wnd.ShowDialog();

            // Settings are read again after the update window closes, whatever its result.
            SelectedInstance.Instance.GetSettings();
        }
    }
}
