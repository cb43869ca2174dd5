/*
 * Runs the warehouse client's entry point end to end through reflection and checks the results.
 * Each test registers a base in a fresh folder and may write config.xml beside the test assembly.
 * Start.Main then runs on an STA thread while a driver thread clicks through the expected forms.
 * Results are read from MainApp's static state, the FormStack session, the new tail of log.txt and
 * the files the client leaves. The constructor forgets earlier bases and config, and RunClient
 * resets the statics, because Main runs many times in one process.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Alnotor.Compact.Infrastucture;
using Alnotor.Infrastructure;
using Alnotor.Warehouse;
using Alnotor.Warehouse.Compact;
using Xunit;

public class ClientTests
{
    /// <summary>
    /// Main is static and non-public, so it is fetched once by reflection and invoked with an
    /// argument array as a real start would be.
    /// </summary>
    static readonly MethodInfo main = typeof(Start).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
    static readonly string logFile = Path.Combine(Helpers.TestDir, "log.txt");
    static readonly string configFile = Path.Combine(Helpers.TestDir, "config.xml");
    readonly long logStart;

    public ClientTests()
    {
        Helpers.ResetBases();
        File.Delete(configFile);
        // log.txt keeps growing across tests; recording its length here lets NewLog skip
        // everything written before this test.
        logStart = File.Exists(logFile) ? new FileInfo(logFile).Length : 0;
    }

    const string Md5Of1234 = "81dc9bdb52d04dc20036dbd8313ed055";

    /// <summary>
    /// Every user is in group g, and each warehouse id becomes a Warehouse child; for example,
    /// User("1", "", "w1") is a user with an empty password and warehouse w1.
    /// </summary>
    static string User(string id, string password, params string[] warehouses) =>
        $"<User Id='{id}' Name='Пользователь {id}' Password='{password}' GroupId='g'>" + string.Concat(warehouses.Select(w => $"<Warehouse>{w}</Warehouse>")) + "</User>";

    /// <summary>
    /// A message starting with "?" becomes an interactive action with the "?" removed, which the
    /// tests meet as an ActionForm; the other messages are the ones the tests later expect in the
    /// log.
    /// </summary>
    static string Op(string name, params string[] messages) =>
        $"<Operation Name='{name}'>" + string.Concat(messages.Select(m => m.StartsWith("?") ? $"<Action Interactive='true' Message='{m.Substring(1)}'/>" : $"<Action Message='{m}'/>")) + "</Operation>";

    /// <summary>A registered base: its users, operations and handler attributes in environment.xml.</summary>
    static AppInstance Base(string users, string operations = "", string handlers = "", string platformVersion = "")
    {
        // Every base gets warehouses w1 "Основной" and w2 "Магазин", and group g whose start
        // handler is "Вход". It also gets document types "Приход" and the demo "Демо", both
        // running "Приемка", which is appended after the caller's operations; handlers is pasted
        // raw as attributes of Environment.
        string folder = Helpers.NewFolder();
        File.WriteAllText(Path.Combine(folder, "AppDescription.xml"), Helpers.Description("shop", "Склад", "1.0", platformVersion));
        File.WriteAllText(Path.Combine(folder, "environment.xml"),
            $"<Environment {handlers}><Users>{users}</Users><Warehouses><Warehouse Id='w1' Name='Основной'/><Warehouse Id='w2' Name='Магазин'/></Warehouses>" +
            "<Groups><Group Id='g' OnStartHandlerName='Вход'><DocumentType>Приход</DocumentType><DocumentType>Демо</DocumentType></Group></Groups>" +
            "<DocumentTypes><DocumentType Name='Приход' OperationName='Приемка'/><DocumentType Name='Демо' OperationName='Приемка' IsDemo='true'/></DocumentTypes>" +
            $"<Operations>{operations}{Op("Приемка", "?Отсканируйте товар", "товар принят")}</Operations></Environment>");
        var manager = new AppsManager();
        // A unique name keeps several bases from one test apart in the selection list and in error
        // texts.
        var inst = new AppInstance { Id = Guid.NewGuid().ToString(), AppId = "shop", Name = manager.GenerateUniqueAppInstanceName("Склад"), Folder = folder };
        manager.AddInstance(inst);
        return inst;
    }

    static void Config(string appSettings, string network = "") =>
        File.WriteAllText(configFile, $"<configuration><appSettings>{appSettings}</appSettings><network>{network}</network></configuration>");

    static string Add(string key, string value) => $"<add key='{key}' value='{value}'/>";

    /// <summary>
    /// logStart counts bytes, so the skip is applied to the raw bytes before decoding them as
    /// UTF-8.
    /// </summary>
    string NewLog() => File.Exists(logFile) ? System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(logFile).Skip((int)logStart).ToArray()) : "";

    /// <summary>
    /// The returned action sets the box's text and clicks the button; it serves as a whole step, or
    /// can be called on a form inside a larger step.
    /// </summary>
    static Action<Form> Type(string box, string text, string button) => f => { Ui.Find(f, box).Text = text; Ui.Click(f, button); };

    static Action<Form> Press(string button) => f => Ui.Click(f, button);

    /// <summary>
    /// Failures are swallowed so that a null owner (no form created yet) or a form whose handle is
    /// gone only skips that tick, and the driver keeps polling.
    /// </summary>
    static void Post(Control control, MethodInvoker action) { try { control.BeginInvoke(action); } catch (Exception) { } }

    static string Text(Form f, string name) => Ui.Find(f, name).Text;

    /// <summary>
    /// Runs the client's Main as the program does. A driver thread waits, step by step, for a
    /// shown form of the step's type and acts on it on the forms' thread; when a step is not
    /// reached the forms are closed and the test fails.
    /// </summary>
    static void RunClient(string[] args, params (Type form, Action<Form> act)[] steps)
    {
        // Session values, the closed handler, the owner form, the id from arguments and the
        // configuration are statics; a value left from an earlier run would change the path this
        // run takes.
        FormStack.Session.Clear();
        typeof(FormStack).GetField("Closed", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        FormStack.OwnerForm = null;
        MainApp.ArgumentsAppInstanceId = null;
        MainApp.Configuration = new ClientConfiguration(null);
        int step = 0;
        Exception failure = null;
        var driver = new Thread(() =>
        {
            Form owner = null;
            // 200 ticks of 100 ms give the steps about 20 s, less than the 30 s Ui.Run limit, so a
            // stuck run ends with closed forms and a clear message rather than a timeout.
            for (int i = 0; i < 200 && step < steps.Length; i++)
            {
                Thread.Sleep(100);
                // The driver posts nothing useful until the client's owner form exists, because
                // BeginInvoke needs a form with a handle; the extra pause comes before the first
                // step.
                if (owner == null && FormStack.OwnerForm != null && FormStack.OwnerForm.Created) { owner = FormStack.OwnerForm; Thread.Sleep(500); }
                Post(owner, delegate
                {
                    // The last visible open form of the step's exact type is chosen, so repeated
                    // steps of one type act on whichever instance is current. If none is shown
                    // yet, step stays as it is and the next tick tries again.
                    Form form = step < steps.Length ? Application.OpenForms.Cast<Form>().LastOrDefault(f => f.GetType() == steps[step].form && f.Visible) : null;
                    // step is read and advanced only here, on the forms' thread. A failing
                    // assertion inside a step is kept, and step is pushed past the end so the loop
                    // stops.
                    try { if (form != null) steps[step++].act(form); }
                    catch (Exception ex) { failure = ex; step = steps.Length + 1; }
                });
            }
            // If the steps did not all run, including after a failure, every form is closed so
            // Main returns and the assertions below report where it stopped.
            if (step != steps.Length) Post(owner, delegate { foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Close(); });
        }) { IsBackground = true };
        try
        {
            Ui.Run(() =>
            {
                driver.Start();
                main.Invoke(null, new object[] { args });
            }, 30000);
        }
        catch (TimeoutException) { throw new TimeoutException("the client did not end after step " + step + ", forms: " + string.Join(", ", Application.OpenForms.Cast<Form>().Select(f => f.GetType().Name + (f.Visible ? "" : " hidden")))); }
        // The step's own failure is rethrown with its message, so a failed Assert inside a step
        // shows its text.
        if (failure != null) throw new Exception(failure.Message, failure);
        Assert.True(step == steps.Length, "stuck before step " + step);
    }

    [Fact]
    public void StartIsSingleInstanceTranslatedAndOpensTheBaseGivenById()
    {
        var inst = Base(User("1", "", "w1"));
        string lang = Path.Combine(Application.StartupPath, "lang.txt");
        // "Меню" maps to "Menu" in the lang.txt beside the program, so the owner form's first menu
        // item reads "Menu" only if the client loaded the translations.
        File.WriteAllText(lang, "Меню\tMenu\n");
        string menu = null;
        bool secondReturned = false;
        try
        {
            RunClient(new[] { "/id", inst.Id }, (typeof(MainForm), f =>
            {
                menu = ((BaseForm)FormStack.OwnerForm).Menu.MenuItems[0].Text;
                // A second Main started while the first is running must return within 5 s rather
                // than open another client.
                var second = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
                second.Start();
                secondReturned = second.Join(5000);
                Ui.Click(f, "exitButton");
            }));
        }
        finally
        {
            File.Delete(lang);
        }
        Assert.Equal("Menu", menu);
        Assert.True(secondReturned);
        Assert.Equal(inst.Id, MainApp.CurrentApp.Id);
        // The constructor deleted config.xml, so its presence shows that the client writes a
        // configuration when none exists.
        Assert.True(File.Exists(configFile));

        // A start that ends at once still takes the splash down: its thread would keep the client alive.
        Ui.Run(() => { using (var form = new BaseForm()) form.RemoveSplashScreen(); });
        Thread.Sleep(500);
        // The list is taken before KillMe runs, so the assertion fails if any splash was still
        // open; killing them first keeps a leftover splash from outliving the test.
        var splashes = Application.OpenForms.OfType<Splash>().ToList();
        splashes.ForEach(s => s.Invoke(new EventHandler(s.KillMe)));
        Assert.Empty(splashes);
    }

    [Fact]
    public void BaseIsChosenFromTheList()
    {
        Base(User("1", Md5Of1234, "w1"));
        var second = Base(User("1", Md5Of1234, "w1"));
        // Index 1 in appsList is expected to be the second registered base, so the list keeps the
        // order of registration.
        RunClient(new string[0],
            (typeof(AppSelectionForm), f => { ((ListBox)Ui.Find(f, "appsList")).SelectedIndex = 1; Ui.Click(f, "selectButton"); }),
            (typeof(BarcodeLoginForm), Press("exitButton")));
        Assert.Equal(second.Id, MainApp.CurrentApp.Id);
    }

    [Fact]
    public void UnreadableBaseOrConfigurationShowsItsErrorAndReturnsToTheChoice_TheConfigurationIsLeftAsItWas()
    {
        var inst = Base(User("1", ""));
        // An unreadable environment.xml must produce an error naming the base and then a return to
        // base selection; the same two steps are reused with a broken config.xml below.
        File.WriteAllText(Path.Combine(inst.Folder, "environment.xml"), "<broken");
        string error = null;
        var steps = new (Type, Action<Form>)[]
        {
            (typeof(ShowErrorForm), f => { error = Text(f, "errorLabel"); Ui.Click(f, "okButton"); }),
            (typeof(AppSelectionForm), Press("exitButton"))
        };
        RunClient(new[] { "/id", inst.Id }, steps);
        Assert.Contains(inst.Name, error);

        File.WriteAllText(configFile, "<broken");
        RunClient(new[] { "/id", inst.Id }, steps);
        Assert.StartsWith("Ошибка чтения настроек клиента", error);
        // The broken configuration must be left byte for byte, so the client does not replace an
        // unreadable file with defaults.
        Assert.Equal("<broken", File.ReadAllText(configFile));
    }

    [Fact]
    public void BaseNeedingANewerClientStartsTheUpdaterAndEnds()
    {
        // A platform version of "99.0" marks the base as needing a newer client. With no steps,
        // Main must end by itself; the updater runs as a separate process, so its log is awaited
        // for up to 10 s.
        var inst = Base(User("1", "", "w1"), platformVersion: "99.0");
        Config(Add("updateServiceUrl", "http://localhost:1/update"));
        string updateLog = Path.Combine(Helpers.TestDir, "UpdateClient.log");
        File.Delete(updateLog);
        RunClient(new[] { "/id", inst.Id });
        for (int i = 0; i < 100 && !File.Exists(updateLog); i++) Thread.Sleep(100);
        Assert.Equal("http://localhost:1/update", File.ReadAllText(updateLog).Trim());
        Assert.NotNull(FormStack.Session["NeedUpdateApp"]);
    }

    [Fact]
    public void HandlersPasswordLoginWarehouseChoiceOperationAndExit()
    {
        // User 2's hash has an extra character and never matches "1234", so the password alone
        // picks user 1, who has two warehouses and therefore gets the warehouse choice.
        var inst = Base(User("1", Md5Of1234, "w1", "w2") + User("2", Md5Of1234 + "0"),
            Op("Запуск", "?Добро пожаловать", "запуск") + Op("Вход", "вход") + Op("Выход", "выход"), "OnStartHandler='Запуск' OnExitHandler='Выход'");
        string welcome = null, scan = null;
        object[] documents = null;
        RunClient(new[] { "/id", inst.Id },
            (typeof(ActionForm), f => { welcome = Text(f, "messageLabel"); Ui.Click(f, "okButton"); }),
            (typeof(BarcodeLoginForm), Type("passwordBox", "", "loginButton")),
            (typeof(BarcodeLoginForm), f => Assert.Equal("Введите пароль.", Text(f, "errorLabel"))),
            (typeof(BarcodeLoginForm), Type("passwordBox", "12345", "loginButton")),
            (typeof(BarcodeLoginForm), f => Assert.Equal("Неверный пароль.", Text(f, "errorLabel"))),
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(WarehouseSelectionForm), f => { ((ListBox)Ui.Find(f, "warehouseList")).SelectedIndex = 1; Ui.Click(f, "selectButton"); }),
            (typeof(MainForm), f => { documents = ((ListBox)Ui.Find(f, "documentsList")).Items.Cast<object>().ToArray(); Ui.Click(f, "openButton"); }),
            (typeof(ActionForm), f => { scan = Text(f, "messageLabel"); Ui.Click(f, "okButton"); }),
            (typeof(MainForm), Press("exitButton")));
        Assert.Equal("Добро пожаловать", welcome);
        Assert.Equal("Отсканируйте товар", scan);
        // Both document types of group g are listed, the demo one included, because
        // hideDemoDocumentTypes is not set here.
        Assert.Equal(new[] { "Приход", "Демо" }, documents.Select(d => d.ToString()));
        Assert.Equal("1", MainApp.CurrentUser.Id);
        Assert.Equal("Магазин", MainApp.CurrentWarehouse.Name);
        // Each log line has a 20-character prefix, which is cut off; shorter lines are dropped.
        // The remaining order is start handler, the group's "Вход", the plain action of "Приемка",
        // then exit handler; interactive messages do not appear.
        Assert.Equal(new[] { "запуск", "вход", "товар принят", "выход" }, NewLog().Split('\n').Where(l => l.Length > 20).Select(l => l.Substring(20).Trim()));
        Assert.Null(ActionsApplication.Current);
    }

    [Fact]
    public void NetworkLoginAndDebugDocumentChooseTheUser()
    {
        var inst = Base(User("1", Md5Of1234, "w1") + User("2", Md5Of1234, "w1"));
        // In combined login mode, the network section's user and password log in user 2 with no
        // login form. Afterwards, debug mode with debug.xml picks user 1 instead.
        Config("", Add("loginMode", "combined") + Add("user", "2") + Add("password", "1234"));
        RunClient(new[] { "/id", inst.Id }, (typeof(MainForm), Press("exitButton")));
        Assert.Equal("2", MainApp.CurrentUser.Id);

        Config(Add("debug", "true"));
        File.WriteAllText(Path.Combine(inst.Folder, "debug.xml"), "<DebugDocument><UserName>x</UserName><UserId>1</UserId></DebugDocument>");
        RunClient(new[] { "/id", inst.Id }, (typeof(MainForm), Press("exitButton")));
        Assert.Equal("1", MainApp.CurrentUser.Id);
    }

    [Fact]
    public void LoginByNameChecksThePassword()
    {
        var inst = Base(User("1", Md5Of1234, "w1") + User("2", Md5Of1234, "w1"));
        string error = null;
        RunClient(new[] { "/id", inst.Id },
            (typeof(BarcodeLoginForm), Press("byNameButton")),
            (typeof(LoginForm), f => { ((ComboBox)Ui.Find(f, "userBox")).SelectedIndex = 1; Type("passwordBox", "1", "loginButton")(f); error = Text(f, "errorLabel"); }),
            (typeof(LoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(MainForm), Press("exitButton")));
        Assert.Equal("Неверный пароль.", error);
        Assert.Equal("2", MainApp.CurrentUser.Id);
    }

    [Fact]
    public void UserWithoutWarehousesIsToldAndTheClientCloses_CancelledChoiceReturnsToLogin()
    {
        // User 1 has no warehouses, so after login a message box is shown, and the client ends
        // once it is dismissed, without a current warehouse.
        var inst = Base(User("1", Md5Of1234) + User("2", Md5Of1234 + "0", "w1", "w2"));
        RunClient(new[] { "/id", inst.Id },
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(Alnotor.CompactForms.MessageBox), Press("button1")));
        Assert.Null(MainApp.CurrentWarehouseWithNull);

        Base(User("1", Md5Of1234, "w1", "w2") + User("2", ""));
        // GetAppInstances(true)[1] is the base registered second in this test, the one whose user
        // 1 has two warehouses.
        RunClient(new[] { "/id", new AppsManager().GetAppInstances(true)[1].Id },
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(WarehouseSelectionForm), Press("cancelButton")),
            (typeof(BarcodeLoginForm), Press("exitButton")));
        Assert.Null(MainApp.CurrentWarehouseWithNull);
    }

    [Fact]
    public void DemoTypesHiddenChangeUserAndChangeBaseAfterTheExitHandler()
    {
        // The base defines no "Вход" operation, so the group's start handler logs nothing, and the
        // log shows only the exit handler and the scan operation.
        var inst = Base(User("1", Md5Of1234, "w1") + User("2", ""), Op("Выход", "выход"), "OnExitHandler='Выход'");
        Config(Add("hideDemoDocumentTypes", "true"));
        int documents = 0;
        RunClient(new[] { "/id", inst.Id },
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(MainForm), f => { documents = ((ListBox)Ui.Find(f, "documentsList")).Items.Count; Ui.Click(f, "changeUserButton"); }),
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(MainForm), Press("changeAppButton")),
            (typeof(AppSelectionForm), Press("selectButton")),
            (typeof(BarcodeLoginForm), Type("passwordBox", "1234", "loginButton")),
            (typeof(MainForm), Press("openButton")),
            (typeof(ActionForm), Press("okButton")),
            (typeof(MainForm), Press("exitButton")));
        // With hideDemoDocumentTypes on, only "Приход" of the two types is listed.
        Assert.Equal(1, documents);
        // One "выход" before "товар принят" means the exit handler runs when the base is changed
        // but not when the user is changed; the last comes from the final exit.
        Assert.Equal(new[] { "выход", "товар принят", "выход" }, NewLog().Split('\n').Where(l => l.Length > 20).Select(l => l.Substring(20).Trim()));
    }

    [Fact]
    public void AutorunIsTurnedOffAtExitWhenTheUserAgrees()
    {
        var inst = Base(User("1", "", "w1"));
        Config(Add("askAboutAutorun", "true"));
        // A shortcut file in the working folder is created first; agreeing with "Да" at exit must
        // delete it and store false for both askAboutAutorun and autorun.
        File.WriteAllText("MobileSMARTS.lnk", "");
        RunClient(new[] { "/id", inst.Id },
            (typeof(MainForm), Press("exitButton")),
            (typeof(Alnotor.CompactForms.MessageBox), f => { Assert.Equal("Да", Text(f, "button1")); Ui.Click(f, "button1"); }));
        Assert.False(File.Exists("MobileSMARTS.lnk"));
        var settings = ClientConfiguration.Load(configFile).AppSettings;
        Assert.Equal("false", settings["askAboutAutorun"]);
        Assert.Equal("false", settings["autorun"]);
    }

    [Fact]
    public void MenuIsLeftOutInNoMenuAndKioskModes()
    {
        var inst = Base(User("1", "", "w1"));
        // Each mode is run separately with its own config, and in both the owner form must have no
        // menu.
        foreach (string mode in new[] { "noMenuMode", "kiosk" })
        {
            Config(Add(mode, "true"));
            bool hasMenu = true;
            RunClient(new[] { "/id", inst.Id }, (typeof(MainForm), f => { hasMenu = ((BaseForm)FormStack.OwnerForm).Menu != null; Ui.Click(f, "exitButton"); }));
            Assert.False(hasMenu, mode);
        }
    }

    [Fact]
    public void UnhandledErrorIsLoggedAndStopsTheRunningActions()
    {
        var running = new ActionsApplication(new Operation());
        var stopped = new ManualResetEvent(false);
        ActionEventArgs args = null;
        running.Stopped += (s, e) => { args = e; stopped.Set(); };
        // The private unhandled-exception handler is invoked directly with a non-terminating
        // error; it must stop the already running actions with Error state and log the message.
        typeof(Start).GetMethod("CurrentDomain_UnhandledException", BindingFlags.NonPublic | BindingFlags.Static)
            .Invoke(null, new object[] { null, new UnhandledExceptionEventArgs(new InvalidOperationException("сбой"), false) });
        Assert.True(stopped.WaitOne(5000));
        Assert.Equal(ApplicationState.Error, args.State);
        Assert.Contains("сбой", NewLog());
    }
}
