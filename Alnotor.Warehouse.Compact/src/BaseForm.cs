/*
 * Hosts the client's startup flow and stays as the owner form behind it. The constructor starts a
 * splash screen on its own thread and subscribes to FormStack.Closed. OnLoad sizes the window and
 * posts AfterOnLoad, which opens an app and then runs the start handler, login, warehouse
 * selection and the login handler in turn. Each step either finishes at once and calls the next
 * one, or shows a form and returns; FormStack_Closed then resumes the flow according to the type
 * of the form that closed. Steps share state through FormStack.Session keys and three handler
 * flags, and closing the form stops running action applications and may offer to turn off autorun.
 */
using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.ComponentModel;
using System.Windows.Forms;
using Alnotor.Warehouse;
using Alnotor.Infrastructure;
using Label = Alnotor.CompactForms.Label;
using MessageBox = Alnotor.CompactForms.MessageBox;
using Control = System.Windows.Forms.Control;

using Alnotor.CompactForms;

namespace Alnotor.Warehouse.Compact
{
	public class BaseForm : Form
	{
        /// <summary>
        /// Holds the result of MainApp.StartupInitialize from OnLoad; AfterOnLoad reads it to
        /// choose between the error path and normal startup.
        /// </summary>
        private bool startupInitialized = false;
        private MainMenu mainMenu1;
        private MenuItem menuItem1;
        /// <summary>
        /// Each handler flag is set when its Begin method shows an ActionForm. FormStack_Closed
        /// clears it when that form closes and uses it to pick the next step.
        /// </summary>
        private bool startOnLoginHandler = false;
        private bool startOnStartHandler = false;
        private bool startOnExitHandler = false;
        /// <summary>
        /// Created and run on the splash thread, which owns its message loop, so RemoveSplashScreen
        /// closes it through Invoke.
        /// </summary>
        private Alnotor.Warehouse.Compact.Splash splash = null;
        /// <summary>
        /// Signalled once the splash field is assigned. Being a manual-reset event it stays set, so
        /// every later RemoveSplashScreen passes WaitOne at once.
        /// </summary>
        private System.Threading.ManualResetEvent splashCreated = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// Created by the first ShowWaitMessageFull and reused after that; it is hidden rather than
        /// removed.
        /// </summary>
        private Alnotor.CompactForms.Label waitLabel = null;
        private System.ComponentModel.IContainer components;

        public BaseForm()
		{
            // The icon comes from an embedded resource of the running assembly, and the stream is
            // disposed as soon as the icon is built.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WHClient.ms-pc2.ico"))
            {
                Icon = new Icon(stream);
            }

			InitializeComponent();

			StartPosition = FormStartPosition.CenterScreen;

            this.Text = "Mobile SMARTS";

            // The splash gets its own thread and message loop so it can show while this thread
            // loads; RemoveSplashScreen is the counterpart.
            System.Threading.Thread splashThread = new System.Threading.Thread(new System.Threading.ThreadStart(ShowSplashScreen));
            splashThread.Start();


            // Registers this form as the owner of the form stack and subscribes to every close in
            // the stack, which is how each startup step is resumed.
            FormStack.OwnerForm = this;
            FormStack.Closed += new EventHandler(FormStack_Closed);
		}

		protected override void OnLoad(EventArgs e)
		{
            // Initialization runs here, while the splash is up and before the window is sized.
            startupInitialized = MainApp.StartupInitialize();
            FormBorderStyle = FormBorderStyle.FixedSingle;
			WindowState = FormWindowState.Normal;

            MinimizeBox = true;
            ControlBox = true;
            MaximizeBox = false;

            // Falls back to 240 by 320 when a key is missing, empty or not an integer; for
            // example, screenwidth "480" gives 480 and "abc" keeps 240.
            int screenwidth = 240;
            int screenheight = 320;
            int parsed;

            string strTemp = MainApp.Configuration.AppSettings["screenwidth"];
            if (!string.IsNullOrEmpty(strTemp))
            {
                if (int.TryParse(strTemp, out parsed)) screenwidth = parsed;
            }

            strTemp = MainApp.Configuration.AppSettings["screenheight"];
            if (!string.IsNullOrEmpty(strTemp))
            {
                if (int.TryParse(strTemp, out parsed)) screenheight = parsed;
            }
				
            Size = new Size(screenwidth, screenheight);
			TopMost = true;

            base.OnLoad(e);
            // Run once the form is up, so that the forms it opens stand over it and it may close.
            BeginInvoke(new System.Windows.Forms.MethodInvoker(AfterOnLoad));
		}

		protected override void OnClosed(EventArgs e)
		{
            // Keeps calling StopSilent until no current action application remains.
            while (ActionsApplication.Current != null)
            {
                ActionsApplication.Current.StopSilent();
            }

            RemoveSplashScreen();

			base.OnClosed (e);

            // The autorun prompt appears only when configuration is loaded, no app update is
            // pending and the askAboutAutorun setting is true.
            if (MainApp.Configuration != null
                    && FormStack.Session["NeedUpdateApp"] == null
                    && MainApp.Configuration.AppSettings.GetBoolean("askAboutAutorun", false))
            {
                // Asks only if either of the two startup-folder shortcuts exists.
                if ((File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk"))
                            || File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk"))))
                {
                    DialogResult result = MessageBox.Show(LR.Get("Отключить автозапуск приложения?"), "", MessageBoxButtons.YesNoCancel,
                                new string[] { "Да", "Нет", "Нет, и больше не спрашивать" }, MessageBoxDefaultButton.Button2);
                    // The three buttons are yes, no, and no with do-not-ask-again; the third one
                    // comes back as Cancel.
                    switch (result)
                    {
                        // Yes turns off both autorun and the prompt, deletes whichever shortcuts
                        // exist and saves the configuration.
                        case DialogResult.Yes:
                            MainApp.Configuration.AppSettings["askAboutAutorun"] = "false";
                            MainApp.Configuration.AppSettings["autorun"] = "false";
                            if (File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk")))
                            {
                                File.Delete(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "MobileSMARTS.lnk"));
                            }
                            if (File.Exists(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk")))
                            {
                                File.Delete(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Startup), "Mobile SMARTS.lnk"));
                            }
                            MainApp.Configuration.SaveDocument();
                            break;
                        // The third button stops the prompt but leaves autorun on and the
                        // shortcuts in place.
                        case DialogResult.Cancel:
                            MainApp.Configuration.AppSettings["askAboutAutorun"] = "false";
                            MainApp.Configuration.AppSettings["autorun"] = "true";
                            MainApp.Configuration.SaveDocument();
                            break;
                        // A plain No changes nothing, so the prompt appears again at the next
                        // close.
                        default:
                            break;
                    }
                }
            }
		}

        private void AfterOnLoad()
        {
            System.Threading.Thread.Sleep(100);

            // On failed initialization the form closes quietly if the session asks for exit.
            // Otherwise the error form is shown, and its close with an empty stack leads back to
            // SelectApp.
            if (!startupInitialized)
            {
                // Convert.ToBoolean turns a missing session value into false.
                if (Convert.ToBoolean(FormStack.Session["startupExit"]))
                {
                    this.Close();
                    return;
                }

                FormStack.Show(typeof(ShowErrorForm));
                this.RemoveSplashScreen();
                return;
            }

            if (!FormControl.NoMenuMode)
            {
                CreateMainMenu();
            }

            // Grows the window by its own frame size so the earlier outer size becomes the client
            // area. For example, Width 240 with ClientSize.Width 232 gives 248, which leaves a
            // 240-wide client area if the frame stays 8.
            Size = new Size(this.Width + this.Width - this.ClientSize.Width, this.Height + this.Height - this.ClientSize.Height);

            // An app instance named by the /id argument is opened directly, skipping the selection
            // form.
            string id = MainApp.ArgumentsAppInstanceId;
            AppInstanceInfo info = AppInstanceInfoWinHelper.SearchApplicationInfoById(id);
            if (info != null)
            {
                // When the app opens and no start handler is started, login follows at once. If a
                // handler starts, login waits until its ActionForm closes.
                if ((CallSelectApp(info)) && (!BeginOnStartHandler()))
                {
                    Login();
                }

                return;
            }

            if ((SelectApp(false)) && (!BeginOnStartHandler()))
            {
                Login();
            }
        }

        /// <summary>
        /// Returns true only when it opened an app itself. False means a form is now shown, and
        /// startup resumes in FormStack_Closed: through PostSelectApp when the selection form
        /// closes, or through the error path.
        /// </summary>
        private bool SelectApp(bool autoSelectIfOne)
        {
            // Clears the flags left by a previous app so the new selection does not end or switch
            // again.
            FormStack.Session["ChangeApp"] = null;
            FormStack.Session["EndApp"] = null;

            AppInstanceInfoList earlyApps = AppInstanceInfoWinHelper.SearchEarlyConnectedApps();
            // With no earlier apps, the selection form opens without a list.
            if (earlyApps == null || earlyApps.Count == 0)
            {
                FormStack.Show(typeof(Alnotor.Compact.Infrastucture.AppSelectionForm));
                this.RemoveSplashScreen();
                return false;
            }

            // A single earlier app is opened directly only when autoSelectIfOne is true; otherwise
            // it falls through to the list.
            if (earlyApps.Count == 1)
            {
                if (autoSelectIfOne)
                {
                    if (CallSelectApp(earlyApps[0]))
                    {
                        return true;
                    }

                    return false;
                }
            }

            // The list reaches the selection form through the session under this key.
            FormStack.Session["avaibleApps"] = earlyApps;
            FormStack.Show(typeof(Alnotor.Compact.Infrastucture.AppSelectionForm));
            this.RemoveSplashScreen();
            return false;
        }

        private void ShowAdScreens()
        {
        }

        private void CreateMainMenu()
        {
            mainMenu1 = new System.Windows.Forms.MainMenu();
            menuItem1 = new System.Windows.Forms.MenuItem();
            this.SuspendLayout();
            // 
            // mainMenu1
            // 
            this.mainMenu1.MenuItems.Add(menuItem1);
            // 
            // menuItem1
            // 
            this.menuItem1.Text = LR.Get("Меню");
            
			this.Menu = this.mainMenu1;
            this.ResumeLayout();
        }

        /// <summary>
        /// Hides Form.Menu, so reads through a BaseForm reference return null in no-menu or kiosk
        /// mode even when a menu is set. Code holding a plain Form reference still sees the base
        /// value.
        /// </summary>
        public new System.Windows.Forms.MainMenu Menu
        {
            get
            {
                if(FormControl.NoMenuMode || FormOptions.Kiosk) return null;
                return base.Menu;
            }
            set
            {
                base.Menu = value;
            }
        }

        /// <summary>
        /// Advances startup by the exact type of the form that closed, so subclasses of the listed
        /// forms do not match. The EndApp test comes first and takes precedence over every type
        /// check.
        /// </summary>
        private void FormStack_Closed(object sender, EventArgs e)
        {
            // An end request runs the exit handler first; startOnExitHandler keeps this branch
            // from starting it again while it runs.
            if (FormStack.Session["EndApp"] != null && (string)FormStack.Session["EndApp"] == "true" && !startOnExitHandler)
            {
                if (!BeginOnExitHandler())
                {
                    // Without an exit handler, a ChangeApp request drops the current app and
                    // returns to app selection instead of exiting.
                    if (FormStack.Session["ChangeApp"] != null && (bool)FormStack.Session["ChangeApp"])
                    {
                        MainApp.CurrentApp = null;
                        SelectApp(false);
                        return;
                    }

                    Exit();
                }
                return;
            }

            if (sender.GetType() == typeof(BarcodeLoginForm) || sender.GetType() == typeof(LoginForm))
            {
                PostLogin();
                return;
            }

            if (sender.GetType() == typeof(Alnotor.Compact.Infrastucture.AppSelectionForm))
            {
                // A pending app update recorded in the session stops startup here.
                if(FormStack.Session["NeedUpdateApp"] != null) return;

                PostSelectApp();
                return;
            }
            
            // The warehouse form is acted on only once the stack is empty. If no warehouse was
            // chosen, the user goes back to login.
            if (sender.GetType() == typeof(WarehouseSelectionForm) && FormStack.StackCount == 0)
            {
                if (MainApp.CurrentWarehouseWithNull == null)
                {
                    Login();
                }
                else
                {
                    StartMainForm();
                }

                return;
            }
            
            // Closing the main form returns to login rather than ending the app.
            if (sender.GetType() == typeof(MainForm))
            {
                Login();
                return;
            }
            
            if (sender.GetType() == typeof(ShowErrorForm) && FormStack.StackCount == 0)
            {
                SelectApp(false);
                return;
            }

            // Continues whichever handler started the ActionForm. The flags are checked in the
            // order login, start, exit, and only the first one that is set is cleared and acted
            // on.
            if (sender.GetType() == typeof(ActionForm))
            {
                if (startOnLoginHandler)
                {
                    startOnLoginHandler = false;
                    ShowAdScreens();
                    FormStack.Show(typeof(MainForm));
                    this.RemoveSplashScreen();
                    this.HideWaitMessage();
                    return;
                }
                if (startOnStartHandler)
                {
                    startOnStartHandler = false;
                    Login();
                    return;
                }
                if (startOnExitHandler)
                {
                    startOnExitHandler = false;
                    if (FormStack.Session["ChangeApp"] != null && (bool)FormStack.Session["ChangeApp"])
                    {
                        MainApp.CurrentApp = null;
                        SelectApp(false);
                        return;
                    }

                    Exit();
                }
            }
        }

        /// <summary>
        /// Reads the app chosen on the selection form; with none chosen, the app closes.
        /// </summary>
        private void PostSelectApp()
        {
            AppInstanceInfo info = FormStack.Session["selectedApp"] as AppInstanceInfo;
            if (info == null)
            {
                Exit();
                return;
            }

            if ((CallSelectApp(info)) && (!BeginOnStartHandler()))
            {
                Login();
            }
        }

        /// <summary>
        /// Returns true only when MainApp.SelectApp succeeds. On failure it either launches the
        /// updater and closes this form, or shows the error form. Each wait message is painted at
        /// once because ShowWaitMessageFull pumps messages.
        /// </summary>
        private bool CallSelectApp(AppInstanceInfo info)
        {
            ShowWaitMessage(LR.Get("...обновление информации о базе...\r\n...подождите..."));
            info = MainApp.RefreshAppInfo(info, false);
            
            ShowWaitMessage(LR.Get("...открытие базы...\r\n...подождите..."));
            if(MainApp.SelectApp(info)) return true;
            
            if (FormStack.Session["NeedUpdateApp"] != null)
            {
                // The updater is started from the main path with the update service URL as its
                // argument, and this form then closes.
                string exeName = System.IO.Path.Combine(PathConfiguration.MainPath, "Alnotor.UpdateClient.exe");
                System.Diagnostics.Process.Start(exeName, MainApp.UpdateServiceUrl);

                Exit();
                return false;
            }
            FormStack.Show(typeof(ShowErrorForm));
            this.RemoveSplashScreen();

            return false;
        }

		/// <summary>
		/// Tries, in order, the debug document's user, a single passwordless user, and network
		/// credentials in combined mode. Each success stores the user in the session and calls
		/// PostLogin; if none succeeds, the barcode login form is shown.
		/// </summary>
		private void Login()
		{
            if (MainApp.IsDebug)
            {
                MainApp.Debugger.LoadDebugDocument();

                if(MainApp.Debugger.DebugDocument != null)
                {
                    // A debug document needs an Appointment or a UserName; otherwise login stops
                    // with an error balloon.
                    if (MainApp.Debugger.DebugDocument.Appointment == null || MainApp.Debugger.DebugDocument.Appointment == string.Empty)
                    {
                        if (MainApp.Debugger.DebugDocument.UserName == null || MainApp.Debugger.DebugDocument.UserName == string.Empty)
                        {
                            Baloon.ShowError(LR.Get("Для отладочного документа не задан пользователь."));
                            return;
                        }
                    }

                    // Looks the user up by Appointment first, and by UserId if that finds nobody.
                    string srcUser = MainApp.Debugger.DebugDocument.Appointment;
                    User user = Environment.Users.FindById(srcUser);
                    if (user == null)
                    {
                        srcUser = MainApp.Debugger.DebugDocument.UserId;
                        user = Environment.Users.FindById(srcUser);
                    }
                    if (user == null)
                    {
                        Baloon.ShowError(string.Format(LR.Get("Пользователь '{0}' отсутствует."), srcUser));
                        return;
                    }

                    FormStack.Session["currentUser"] = user;
                    PostLogin();
                    return;
                }
            }
            
            // A single user whose stored password is empty, or equals the digest of an empty or
            // one-space password, is logged in without a form.
            if (Environment.Users.Count == 1)
            {
                if (Environment.Users[0].Password == ""
                    || Environment.Users[0].Password == MD5.Digest("") || Environment.Users[0].Password == MD5.Digest(" "))
                {
                    FormStack.Session["currentUser"] = Environment.Users[0];
                    PostLogin();
                    return;
                }
            }
            
            // The mode name is compared case-insensitively. The network credentials pick a user
            // whose password digest matches and whose Id equals the credential user name.
            if ((String.Compare(MainApp.Configuration["network"]["loginMode"], "combined", true) == 0) && MainApp.DataStorage.Credentials is System.Net.NetworkCredential)
            {
                string name = ((System.Net.NetworkCredential)MainApp.DataStorage.Credentials).UserName;
                string password = ((System.Net.NetworkCredential)MainApp.DataStorage.Credentials).Password;
                string passmd5 = MD5.Digest(password);

                UserCollection users = Environment.Users.FindByPassword(passmd5);
                foreach (User user in users)
                {
                    if (user.Id == name)
                    {
                        FormStack.Session["currentUser"] = user;
                        PostLogin();
                        return;
                    }
                }
            }
            
			FormStack.Show(typeof(Alnotor.Warehouse.Compact.BarcodeLoginForm));
			RemoveSplashScreen();
            HideWaitMessage();
        }

        /// <summary>
        /// Clears the warehouse so a previous user's choice does not carry over. A null session
        /// user makes SelectWarehouse return without doing anything.
        /// </summary>
        private void PostLogin()
        {
            User user = FormStack.Session["currentUser"] as User;

            MainApp.CurrentUser = user;
            MainApp.CurrentWarehouse = null;
            SelectWarehouse();
        }

        private void SelectWarehouse()
        {
            if (MainApp.CurrentUser == null) return;

            // With no warehouse the app closes after a message. Exactly one is chosen
            // automatically, and more than one opens the selection form, which FormStack_Closed
            // handles.
            if (MainApp.CurrentUser.WarehouseIds.Count == 0)
            {
                Alnotor.CompactForms.MessageBox.Show(LR.Get("Для данного пользователя недоступен ни один склад."));
                this.Close();
                return;
            }

            if (MainApp.CurrentUser.WarehouseIds.Count == 1)
            {
                MainApp.CurrentWarehouse = MainApp.CurrentUser.GetWarehouse(0);
                StartMainForm();
                return;
            }
            FormStack.Show(typeof(WarehouseSelectionForm));
            this.RemoveSplashScreen();
            HideWaitMessage();
        }

        private void PostSelectWarehouse()
        {
        }

        /// <summary>
        /// Refreshes document descriptions for the current group. Errors are logged, shown only
        /// when silent is false, and reported by returning false rather than thrown.
        /// </summary>
        private bool PreloadDocs(bool silent)
        {
            bool res = true;

            try
            {
                if (MainApp.CurrentGroup != null)
                    DocumentStorage.UpdateDescriptions(MainApp.CurrentGroup.GetDocumentTypes(MainApp.Configuration.AppSettings.GetBoolean("hideDemoDocumentTypes")));
            }
            catch (System.Exception ex)
            {
                Log.Write(LR.Get("Ошибка в файлах документов."), ex);
                if (!silent)
                    MessageBox.Show(LR.Get("Ошибка в файлах документов. ") + ex.Message);
                res = false;
            }

            return res;
        }

        /// <summary>
        /// Preloads documents, then either starts the group's login handler or shows MainForm
        /// directly. With a handler, MainForm opens when its ActionForm closes.
        /// </summary>
        private void StartMainForm()
        {

            try
            {
                PreloadDocs(true);
            }
            catch (System.Exception ex)
            {
                Log.Write("MainForm.Login", ex);
                MessageBox.Show(LR.Get("Ошибка предзагрузки данных.") + ex.Message);

                this.Close();
                return;
            }

            bool startHandlerCalled = BeginOnLoginUserHandler();

            if(!startHandlerCalled)
            {
                    ShowAdScreens();
                    FormStack.Show(typeof(MainForm));
                    this.RemoveSplashScreen();
                    this.HideWaitMessage();
            }
        }

        /// <summary>
        /// Runs the operation named by the current group's OnStartHandlerName, which needs
        /// CurrentGroup to be non-null. Returns false when the name is empty or the operation has
        /// no actions.
        /// </summary>
        private bool BeginOnLoginUserHandler()
        {
            startOnLoginHandler = false;

            if (string.IsNullOrEmpty(MainApp.CurrentGroup.OnStartHandlerName))
            {
                return false;
            }

            Operation operation = Environment.Operations.FindByName(MainApp.CurrentGroup.OnStartHandlerName);
            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            // If any action is interactive, or checking that throws, the form is shown and the
            // splash removed so the handler's screens can be seen. Otherwise the splash stays up
            // while the handler runs.
            bool includeWait = false;
            foreach (Action action in operation.Actions)
            {
                try
                {
                    if (action.Interactive)
                    {
                        includeWait = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("BeginOnStartHandler", ex);
                    includeWait = true;
                    break;
                }
                
            }

            // The operation reaches ActionForm through the session key editedDocument.
            operation.ParentActivity = null;
            startOnLoginHandler = true;
            FormStack.Session["editedDocument"] = operation;
            
            ShowWaitMessage(LR.Get("...вход пользователя...\r\n...подождите..."));
            FormStack.Show(typeof(ActionForm), false);
            if (includeWait)
            {
                this.Visible = true;
                RemoveSplashScreen();
            }
            return true;
        }

        /// <summary>
        /// Works like the login handler but runs Environment.OnStartHandler. A true result means
        /// login waits until the ActionForm closes.
        /// </summary>
        private bool BeginOnStartHandler()
        {
            startOnStartHandler = false;
            Operation operation = Environment.OnStartHandler;
            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            bool includeWait = false;
            foreach (Action action in operation.Actions)
            {
                try
                {
                    if (action.Interactive)
                    {
                        includeWait = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Write("BeginOnStartHandler", ex);
                    includeWait = true;
                    break;
                }
            }

            operation.ParentActivity = null;
            startOnStartHandler = true;

            ShowWaitMessage(LR.Get("...вобработка запуска...\r\n...подождите..."));
            FormStack.Session["editedDocument"] = operation;
            
            FormStack.Show(typeof(ActionForm), false);
            if (includeWait)
            {
                this.Visible = true;
                RemoveSplashScreen();
            }
            return true;
        }

        /// <summary>
        /// Starts the exit handler without a wait message or an interactivity check. A true result
        /// defers the exit or app change to FormStack_Closed.
        /// </summary>
        private bool BeginOnExitHandler()
        {
            startOnExitHandler = false;
            Operation operation = Environment.OnExitHandler;
            if (operation == null || operation.Actions == null || operation.Actions.Count == 0)
            {
                return false;
            }

            operation.ParentActivity = null;
            startOnExitHandler = true;
            FormStack.Session["editedDocument"] = operation;
            FormStack.Show(typeof(ActionForm), false);
            return true;
        }

        protected override void ScaleControl(System.Drawing.SizeF factor, BoundsSpecified specified)
		{
			base.ScaleControl(factor, specified);
		}
		
        public void ShowSplashScreen()
        {
            splash = new Splash();
            splashCreated.Set();
            Application.Run(splash);
        }

        /// <summary>
        /// Can be called repeatedly: after the first call, splash is null and the event is still
        /// set, so later calls return at once.
        /// </summary>
        public void RemoveSplashScreen()
        {
            // A quick start may come here before the splash thread has made the splash.
            splashCreated.WaitOne();
            if (splash == null) return;

            // KillMe runs on the splash thread, which owns the form.
            this.splash.Invoke(new EventHandler(splash.KillMe));
            this.splash.Dispose();
            this.splash = null;
        }

        private void Exit()
        {
            try
            {
                this.Close();
            }
            catch (Exception ex)
            {
                Log.Write("Exit", ex);
            }
        }
		
		/// <summary>
		/// Searches depth-first: returns the form itself if it is focused, else the first focused
		/// control in pre-order of the control tree, or null.
		/// </summary>
		public Control FocusedControl
		{
			get
			{
				if(this.Focused) return this;
				
				return FindFocusedControl(this.Controls);
			}
		}
		
		private Control FindFocusedControl(Control.ControlCollection controls)
		{
			foreach(Control control in controls)
			{
				if(control.Focused) return control;
				
				Control focused = FindFocusedControl(control.Controls);
				if(focused!=null) return focused;
			}
			
			return null;
		}

        public void ShowWaitMessage(string strText)
        {
            ShowWaitMessageFull(strText, Color.DarkGray);
        }

        /// <summary>
        /// Centers the shared wait label vertically; for example, a 320-high form with 40-high text
        /// gives a top of 140.
        /// </summary>
        public void ShowWaitMessageFull(string strText, Color foreColor)
        {
            if (this.waitLabel == null)
            {
                this.waitLabel = new Alnotor.CompactForms.Label();
                this.Controls.Add(this.waitLabel);
                this.waitLabel.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Bold);
            }

            this.waitLabel.ForeColor = foreColor;
            this.waitLabel.TextAlign = ContentAlignment.TopCenter;
            this.waitLabel.Width = this.Width - 8;
            this.waitLabel.Text = strText;

            this.waitLabel.Width = this.Width - 4;
            this.waitLabel.Location = new Point(2, (this.Height - this.waitLabel.RealHeight) / 2);
            this.waitLabel.Visible = true;
            // Moves the label to the back of the form's z-order.
            this.waitLabel.SendToBack();

            // Pumps pending messages so the text is painted before the caller continues with
            // blocking work on this thread.
            Application.DoEvents();
        }

        public void HideWaitMessage()
        {
            // Returns early when nothing is shown, which skips the message pump.
            if ((this.waitLabel == null) || (this.waitLabel.Visible == false)) return;

            this.waitLabel.Visible = false;

            Application.DoEvents();
        }

        /// <summary>
        /// Освободить все ресурсы, занятые формой.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Sets designer defaults: borderless, 640 by 480, with no control box. OnLoad later
        /// replaces the border, the boxes and the size, and the constructor replaces the title.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // BaseForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.BackColor = SystemColors.Window;
            this.ClientSize = new System.Drawing.Size(640, 480);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.KeyPreview = true;
            this.MinimizeBox = false;
            this.Name = "BaseForm";
            this.Text = "MobileSMARTS";
            this.WindowState = System.Windows.Forms.FormWindowState.Normal;
            this.ResumeLayout(false);
        }

        #endregion
    }
}
