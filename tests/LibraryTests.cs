/*
 * Checks the shared library directly, without forms. It covers base registration and naming,
 * lookup by id, settings round trips, descriptions, template install with its callback, remote
 * extraction, the manager service over HTTP, program lookup and translations. Each test starts
 * with no registered bases or installed templates. Base only creates a folder and description; a
 * base is registered only where a test calls AddInstance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Alnotor;
using Alnotor.Infrastructure;
using Xunit;

public class LibraryTests
{
    public LibraryTests() { Helpers.ResetBases(); }

    static AppInstance Base(string name)
    {
        string folder = Helpers.NewFolder();
        File.WriteAllText(Path.Combine(folder, "AppDescription.xml"), Helpers.Description("app", name, "1.0"));
        return new AppInstance { Id = Guid.NewGuid().ToString(), AppId = "app", Name = name, Folder = folder };
    }

    [Fact]
    public void BasesAreRegisteredDetachedAndReloadedWithUniqueNames()
    {
        var manager = new AppsManager();
        // An unused name comes back unchanged; each registered name of that stem moves the suffix
        // on: "Склад", then "Склад 2", then "Склад 3".
        Assert.Equal("Склад", manager.GenerateUniqueAppInstanceName("Склад"));
        var first = Base("Склад");
        manager.AddInstance(first);
        Assert.Equal("Склад 2", manager.GenerateUniqueAppInstanceName("Склад"));
        var second = Base("Склад 2");
        manager.AddInstance(second);
        Assert.Equal("Склад 3", manager.GenerateUniqueAppInstanceName("Склад"));

        // A fresh manager reads the registration from disk, so this shows that AddInstance
        // persists the bases in the order they were added.
        Assert.Equal(new[] { "Склад", "Склад 2" }, new AppsManager().GetAppInstances(false).Select(i => i.Name));
        manager.RemoveInstance(first);
        Assert.Equal(second.Id, new AppsManager().GetAppInstances(false).Single().Id);
        // RemoveInstance only unregisters the base; its folder and description stay on disk.
        Assert.True(File.Exists(Path.Combine(first.Folder, "AppDescription.xml")));
    }

    [Fact]
    public void BaseIsFoundByIdAndUnknownOrEmptyIdGivesNull()
    {
        var inst = Base("Магазин");
        new AppsManager().AddInstance(inst);
        var info = AppInstanceInfoWinHelper.SearchApplicationInfoById(inst.Id);
        Assert.Equal("Магазин", info.Name);
        Assert.Equal("1.0", info.AppDescription.AppVersion);
        Assert.Null(AppInstanceInfoWinHelper.SearchApplicationInfoById("nope"));
        // An unknown id and an empty id both give null rather than an exception.
        Assert.Null(AppInstanceInfoWinHelper.SearchApplicationInfoById(""));
    }

    [Fact]
    public void SettingsAreSavedAndReadBackAndBrokenOnesRefused()
    {
        var inst = Base("Настройки");
        var settings = AppInstanceSettings.CreateNewForLocalDB(null);
        // 70000 is above the largest TCP port, 65535, so ValidateServersPorts is expected to
        // replace it, and DefaultPort is read back.
        settings.ServerSettings.Port = 70000;
        settings.ServerSettings.ValidateServersPorts();
        settings.Mode = AppInstanceMode.LocalServer;
        inst.SaveSettings(settings);
        // Reading through a clone shows that the settings come from the folder's settings.xml and
        // not from the saved object.
        var read = inst.Clone().GetSettings();
        Assert.Equal(AppInstanceMode.LocalServer, read.Mode);
        Assert.Equal(ServerSettings.DefaultPort, read.ServerSettings.Port);

        File.WriteAllText(Path.Combine(inst.Folder, "settings.xml"), "<broken");
        Assert.Contains("settings.xml", Assert.ThrowsAny<Exception>(() => inst.GetSettings()).Message);
    }

    [Fact]
    public void FolderWithoutDescriptionIsRefusedWithItsCause()
    {
        string folder = Helpers.NewFolder();
        // The exception names the folder and keeps its cause, while GetAppDescription on the same
        // folder returns null instead of throwing.
        var ex = Assert.ThrowsAny<Exception>(() => AppDescription.LoadFromFolder(folder));
        Assert.Contains(folder, ex.Message);
        Assert.NotNull(ex.InnerException);
        Assert.Null(new AppInstance { Folder = folder }.GetAppDescription());
    }

    static string Template(string folder, bool withCallback)
    {
        // Version "2.0" differs from the "1.0" bases; remote.txt is the only entry listed in
        // OnRemoteInstall.xml, and a null value makes Helpers add the compiled callback assembly.
        var entries = new Dictionary<string, string>
        {
            ["AppDescription.xml"] = Helpers.Description("shop", "Магазин", "2.0"),
            ["settings.xml"] = "<AppInstanceSettings><Mode>Device</Mode></AppInstanceSettings>",
            ["data/goods.txt"] = "goods",
            ["remote.txt"] = "remote",
            ["OnRemoteInstall.xml"] = "<Files><File>remote.txt</File></Files>",
        };
        if (withCallback) entries["Callback.dll"] = null;
        return Helpers.MakeTemplate(Path.Combine(folder, "shop.mstmpl"), entries);
    }

    [Fact]
    public void TemplateIsInstalledIntoANewBaseWithItsCallback()
    {
        var manager = new AppsManager();
        string file = Template(manager.GetTemplatesPath(), true);
        // A .mstmpl file that is not a zip must be skipped by GetAppTemplateList, so Single finds
        // only the valid template.
        File.WriteAllText(Path.Combine(manager.GetTemplatesPath(), "broken.mstmpl"), "not a zip");
        var template = manager.GetAppTemplateList().Single();

        AppInstanceSettings settings;
        var inst = AppInstance.CreateFromTemplate(manager, template, out settings);
        Assert.Equal("shop", inst.AppId);
        Assert.True(settings.DeviceMode);
        // The default folder is the platform's bases folder plus the application name; it is
        // swapped for a temp folder before installing, so nothing is written there.
        Assert.Equal(Path.Combine(inst.Folders.PlatformDefaultBasesDir, "Магазин"), inst.Folder);
        inst.Folder = Helpers.NewFolder();

        Assert.True(template.InstallByTemplate(inst, settings));
        Assert.Equal("goods", File.ReadAllText(Path.Combine(inst.Folder, "data", "goods.txt")));
        // after.txt holds the local flag that the callback received, so "True" shows that a direct
        // install is local and that OnAfterInstall ran.
        Assert.Equal("True", File.ReadAllText(Path.Combine(inst.Folder, "after.txt")));
        Assert.Equal("2.0", inst.GetAppDescription().AppVersion);
    }

    [Fact]
    public void TemplateCallbackVetoesOrReportsAnException()
    {
        var template = new AppDescriptionTemplateReference(Template(Helpers.NewFolder(), true));
        var inst = new AppInstance { Folder = Helpers.NewFolder() };
        // The "veto" address makes OnBeforeInstall return false; the folder stays empty, so the
        // callback runs before anything is extracted.
        Assert.False(template.InstallByTemplate(inst, new AppInstanceSettings { MSServerAddress = "veto" }));
        Assert.Empty(Directory.GetFileSystemEntries(inst.Folder));
        // With "throw", the exception the callback reports reaches the caller with its message.
        Assert.Equal("bad", Assert.Throws<InvalidOperationException>(() => template.InstallByTemplate(inst, new AppInstanceSettings { MSServerAddress = "throw" })).Message);
        // A template without Callback.dll yields no callback.
        Assert.Null(AppTemplateFile.GetTemplateInstallCallbackFromAssembly(Template(Helpers.NewFolder(), false)));
    }

    [Fact]
    public void RemoteInstallExtractsOnlyListedEntries()
    {
        string file = Template(Helpers.NewFolder(), false);
        string folder = Helpers.NewFolder();
        // Only the entries listed in the XML entry are extracted, flat into the folder.
        AppTemplateFile.ExtractByXml(file, "OnRemoteInstall.xml", folder, null);
        Assert.Equal(new[] { "remote.txt" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
    }

    [Fact]
    public void RemoteServerDescribesItsBase()
    {
        // Listening on port 0 makes the system pick a free port, which is released again so
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var server = new System.Net.HttpListener();
        server.Prefixes.Add("http://localhost:" + port + "/");
        server.Start();
        string path = null;
        // The listener answers exactly one request, recording its path and returning a description
        // with version "3.0".
        server.BeginGetContext(r =>
        {
            var context = server.EndGetContext(r);
            path = context.Request.Url.AbsolutePath;
            byte[] body = System.Text.Encoding.UTF8.GetBytes("<AppInstanceInfo><Id>s1</Id><AppId>shop</AppId>" + Helpers.Description("shop", "Магазин", "3.0") + "</AppInstanceInfo>");
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }, null);
        var info = AppInstanceInfo.Deserialize(ManagerService.CreateManagerService("http://localhost:" + port).GetServerAppInstanceById("s1"));
        server.Stop();
        // The service asks for /AppInstances/{id} under the given address.
        Assert.Equal("/AppInstances/s1", path);
        Assert.Equal("3.0", info.AppDescription.AppVersion);
    }

    [Fact]
    public void ProgramsAreFoundInTheBaseThenBesideTheManager()
    {
        var inst = Base("Программы");
        // Without a bin folder in the base, WHClient.exe is looked for beside the running
        // assembly; once the base's bin has one, that copy wins.
        Assert.Equal(Path.Combine(Helpers.TestDir, "WHClient.exe"), inst.Folders.FavoriteWinClientExePath);
        Directory.CreateDirectory(Path.Combine(inst.Folder, "bin"));
        File.WriteAllText(Path.Combine(inst.Folder, "bin", "WHClient.exe"), "");
        Assert.Equal(Path.Combine(inst.Folder, "bin", "WHClient.exe"), inst.Folders.FavoriteWinClientExePath);
        // No control panel program exists in either place, so the path is an empty string.
        Assert.Equal("", inst.Folders.FavoriteControlPanelExePath);
    }

    [Fact]
    public void TranslationsAreReadOrTheSourceKept()
    {
        string file = Path.Combine(Helpers.NewFolder(), "lang.txt");
        // A tab separates source and translation, and a written "\n" becomes a real line break on
        // both sides. An unknown text comes back unchanged, and loading a missing file drops the
        // earlier translations.
        File.WriteAllText(file, "Меню\tMenu\nДва\\nслова\tTwo\\nwords\n");
        LR.Initialize(file);
        Assert.Equal("Menu", LR.Get("Меню"));
        Assert.Equal("Two\nwords", LR.Get("Два\nслова"));
        Assert.Equal("Выход", LR.Get("Выход"));
        LR.Initialize(file + ".missing");
        Assert.Equal("Меню", LR.Get("Меню"));
    }
}
