/*
 * Defines the client's screens and how they pass values to each other through FormStack.Session.
 * The login forms set currentUser, MainForm puts an operation in editedDocument before ActionForm
 * reads it, and the closing buttons set EndApp or ChangeApp. Each form builds its controls in its
 * constructor through CompactForm's helpers. ActionForm runs an operation step by step, shows
 * itself only when a step needs the user, and closes when the operation stops.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Alnotor.Infrastructure;

namespace Alnotor.Warehouse.Compact
{
    /// <summary>
    /// Shown while the client starts; closed by KillMe.
    /// </summary>
    public class Splash : Form
    {
        public Splash()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(240, 80);
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = SystemColors.Highlight;
            Controls.Add(new System.Windows.Forms.Label { Text = LR.Get("...запуск...\r\n...подождите..."), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = SystemColors.HighlightText });
            // The handle exists before the form is handed out, so that Invoke reaches it.
            CreateHandle();
        }

        public void KillMe(object sender, EventArgs e)
        {
            Close();
        }
    }

    /// <summary>
    /// Shows the error that the start or the opening of a base left.
    /// </summary>
    public class ShowErrorForm : CompactForm
    {
        public ShowErrorForm() : base(LR.Get("Ошибка"))
        {
            // Height 150 replaces the 36 that AddLabel sets, leaving room for a long message.
            AddLabel(MainApp.LastError, "errorLabel").Height = 150;
            AcceptButton = AddButton("okButton", LR.Get("OK"), delegate { Close(); });
        }
    }

    /// <summary>
    /// A login form: it sets Session["currentUser"]; closed with no user chosen, the client ends.
    /// </summary>
    public class UserLoginForm : CompactForm
    {
        protected TextBox passwordBox;
        protected System.Windows.Forms.Label errorLabel;
        /// <summary>
        /// Set by SwitchTo, so that closing this form to open the other login form is not taken as
        /// the user quitting.
        /// </summary>
        private bool switching;

        protected UserLoginForm() : base(LR.Get("Вход"))
        {
            // Clearing the user here means a user left over from an earlier login cannot count for
            // this one.
            FormStack.Session["currentUser"] = null;
        }

        protected void AddPasswordBox()
        {
            passwordBox = Add(new TextBox { PasswordChar = '*' }, "passwordBox");
            errorLabel = AddLabel("", "errorLabel");
            errorLabel.ForeColor = Color.DarkRed;
        }

        protected void SwitchTo(Type form)
        {
            switching = true;
            // The next form is shown before this one closes, so the stack does not become empty
            // between them.
            FormStack.Show(form);
            Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing without a user, whether by the exit button or the window, marks the client
            // to end. A successful Login sets currentUser before Close, so it does not.
            if (FormStack.Session["currentUser"] == null && !switching)
            {
                FormStack.Session["EndApp"] = "true";
            }
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// Asks for a password or a scanned barcode and finds the user whose password it is.
    /// </summary>
    public class BarcodeLoginForm : UserLoginForm
    {
        public BarcodeLoginForm()
        {
            AddLabel(LR.Get("Отсканируйте штрихкод или введите пароль:"));
            AddPasswordBox();
            AcceptButton = AddButton("loginButton", LR.Get("Войти"), delegate { Login(); });
            AddButton("byNameButton", LR.Get("Вход по имени"), delegate { SwitchTo(typeof(LoginForm)); });
            AddButton("exitButton", LR.Get("Выход"), delegate { Close(); });
        }

        private void Login()
        {
            if (passwordBox.Text.Length == 0)
            {
                errorLabel.Text = LR.Get("Введите пароль.");
                return;
            }
            UserCollection users = Environment.Users.FindByPassword(MD5.Digest(passwordBox.Text));
            // The box is cleared after the lookup whether or not a user matched, so a scanned or
            // typed password never stays in it.
            passwordBox.Text = "";
            if (users.Count == 0)
            {
                errorLabel.Text = LR.Get("Неверный пароль.");
                return;
            }
            // When several users share the same password hash, the first in file order is taken.
            FormStack.Session["currentUser"] = users[0];
            Close();
        }
    }

    /// <summary>
    /// A choice of the user by name, with the password.
    /// </summary>
    public class LoginForm : UserLoginForm
    {
        private readonly ComboBox userBox;

        public LoginForm()
        {
            AddLabel(LR.Get("Пользователь:"));
            userBox = Add(new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }, "userBox");
            userBox.Items.AddRange(Environment.Users.ToArray());
            AddLabel(LR.Get("Пароль:"));
            AddPasswordBox();
            AcceptButton = AddButton("loginButton", LR.Get("Войти"), delegate { Login(); });
            AddButton("backButton", LR.Get("Назад"), delegate { SwitchTo(typeof(BarcodeLoginForm)); });
        }

        private void Login()
        {
            var user = userBox.SelectedItem as User;
            if (user == null)
            {
                errorLabel.Text = LR.Get("Выберите пользователя.");
                return;
            }
            // A user with an empty Password is let in whatever is typed. Otherwise the MD5 of the
            // typed text must equal the stored hex exactly.
            if (user.Password != "" && user.Password != MD5.Digest(passwordBox.Text))
            {
                errorLabel.Text = LR.Get("Неверный пароль.");
                return;
            }
            FormStack.Session["currentUser"] = user;
            Close();
        }
    }

    /// <summary>
    /// A choice among the current user's warehouses.
    /// </summary>
    public class WarehouseSelectionForm : CompactForm
    {
        public WarehouseSelectionForm() : base(LR.Get("Склад"))
        {
            AddLabel(LR.Get("Выберите склад:"));
            // Items follow the order of the user's WarehouseIds, and each one is looked up by its
            // position through GetWarehouse.
            var list = AddList("warehouseList", MainApp.CurrentUser.WarehouseIds.Select((id, i) => (object)MainApp.CurrentUser.GetWarehouse(i)).ToArray());
            AcceptButton = AddButton("selectButton", LR.Get("Выбрать"), delegate
            {
                if (list.SelectedItem == null) return;
                MainApp.CurrentWarehouse = (WarehouseInfo)list.SelectedItem;
                Close();
            });
            AddButton("cancelButton", LR.Get("Назад"), delegate { Close(); });
        }
    }

    /// <summary>
    /// The user's work: the document types of the group, each running its operation.
    /// </summary>
    public class MainForm : CompactForm
    {
        public MainForm() : base(LR.Get("Документы"))
        {
            // CurrentWarehouse never returns null, so this works before a warehouse is chosen; its
            // Name may then be null, which concatenates as empty.
            AddLabel(MainApp.CurrentUser.Name + "\r\n" + MainApp.CurrentWarehouse.Name, "userLabel");
            var list = AddList("documentsList", DocumentStorage.Descriptions.ToArray());
            AcceptButton = AddButton("openButton", LR.Get("Открыть"), delegate
            {
                var type = list.SelectedItem as DocumentType;
                if (type == null) return;
                // The document type only names its operation. A name with no match in
                // Environment.Operations is reported, and nothing opens.
                Operation operation = Environment.Operations.FindByName(type.OperationName);
                if (operation == null)
                {
                    Alnotor.CompactForms.MessageBox.Show(string.Format(LR.Get("Операция '{0}' не найдена."), type.OperationName));
                    return;
                }
                // ParentActivity is reset before each run. The operation must be in the session
                // before Show, because FormStack.Show creates ActionForm, whose constructor reads
                // it.
                operation.ParentActivity = null;
                FormStack.Session["editedDocument"] = operation;
                FormStack.Show(typeof(ActionForm));
            });
            // Closes without setting EndApp or ChangeApp, unlike the two buttons below.
            AddButton("changeUserButton", LR.Get("Сменить пользователя"), delegate { Close(); });
            AddButton("changeAppButton", LR.Get("Сменить базу"), delegate
            {
                // ChangeApp is set alongside EndApp; that key is what tells this button apart from
                // Exit.
                FormStack.Session["ChangeApp"] = true;
                FormStack.Session["EndApp"] = "true";
                Close();
            });
            AddButton("exitButton", LR.Get("Выход"), delegate
            {
                FormStack.Session["EndApp"] = "true";
                Close();
            });
        }
    }

    /// <summary>
    /// Runs the operation in Session["editedDocument"] and closes when it ends or is stopped.
    /// </summary>
    public class ActionForm : CompactForm
    {
        private readonly ActionsApplication application;
        private readonly System.Windows.Forms.Label messageLabel;
        private readonly Button okButton;
        private bool started;
        /// <summary>
        /// Index of the next action to run. It survives between RunNext calls, so each OK resumes
        /// after the last interactive action.
        /// </summary>
        private int next;

        public ActionForm() : base(LR.Get("Операция"))
        {
            var operation = (Operation)FormStack.Session["editedDocument"];
            Text = operation.Name;
            messageLabel = AddLabel("", "messageLabel");
            messageLabel.Height = 150;
            okButton = AddButton("okButton", LR.Get("OK"), delegate { RunNext(); });
            AcceptButton = okButton;
            application = new ActionsApplication(operation);
            // Stop may be called from any thread, so Close is posted to the form's thread, and
            // only while the form still has a live handle.
            application.Stopped += delegate
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((MethodInvoker)Close);
                }
            };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The handle can be created again during the form's life, and the flag keeps the
            // operation from starting twice. BeginInvoke defers the first RunNext until handle
            // creation has finished, which also works for a form that FormStack created hidden.
            if (!started)
            {
                started = true;
                BeginInvoke((MethodInvoker)RunNext);
            }
        }

        /// <summary>
        /// Runs the actions up to the next interactive one, which waits for OK.
        /// </summary>
        private void RunNext()
        {
            while (application.Working && next < application.Operation.Actions.Count)
            {
                Action action = application.Operation.Actions[next++];
                if (action.Interactive)
                {
                    // The first interactive action makes a hidden form visible. An operation with
                    // no interactive action runs to the end without the form ever being shown.
                    messageLabel.Text = action.Message;
                    if (!Visible)
                    {
                        Show();
                    }
                    // next already points past this action, so the OK button's RunNext continues
                    // with the following one. Example: with actions A, B (interactive) and C, the
                    // first call logs A, shows B and returns with next at 2; OK then logs C and
                    // stops.
                    return;
                }
                Log.Write(action.Message);
            }
            // Reached when every action has run or the application was stopped meanwhile. In the
            // second case Stop finds it already ended and raises nothing.
            application.Stop(new ActionEventArgs("", ApplicationState.Finished));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // StopSilent takes the application out of the running list without raising Stopped, so
            // a form closed by the user does not post a second Close. After a normal finish it
            // does nothing more.
            application.StopSilent();
            base.OnFormClosed(e);
        }
    }
}

namespace Alnotor.Compact.Infrastucture
{
    /// <summary>
    /// A choice among the bases in Session["avaibleApps"]; Session["selectedApp"] stays null when
    /// none is chosen.
    /// </summary>
    public class AppSelectionForm : Alnotor.Warehouse.Compact.CompactForm
    {
        public AppSelectionForm() : base(LR.Get("Выбор базы"))
        {
            var session = Alnotor.Warehouse.Compact.FormStack.Session;
            // Reset first, so that leaving by Exit or by the window reads as no base chosen.
            session["selectedApp"] = null;
            AddLabel(LR.Get("Выберите базу:"));
            // A missing entry, or one of another type, gives an empty list rather than an error.
            var apps = session["avaibleApps"] as AppInstanceInfoList;
            var list = AddList("appsList", apps == null ? new object[0] : apps.ToArray());
            AcceptButton = AddButton("selectButton", LR.Get("Выбрать"), delegate
            {
                if (list.SelectedItem == null) return;
                session["selectedApp"] = list.SelectedItem;
                Close();
            });
            AddButton("exitButton", LR.Get("Выход"), delegate { Close(); });
        }
    }
}
