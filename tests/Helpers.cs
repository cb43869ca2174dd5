using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Microsoft.CSharp;

static class Helpers
{
    public static string TestDir => Path.GetDirectoryName(typeof(Helpers).Assembly.Location);

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alnotor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Forgets every registered base and installed template of the program's folder.</summary>
    public static void ResetBases()
    {
        File.Delete(Path.Combine(TestDir, "AppInstances.xml"));
        if (Directory.Exists(Path.Combine(TestDir, "Templates"))) Directory.Delete(Path.Combine(TestDir, "Templates"), true);
    }

    public static string Description(string appId, string name, string version, string platformVersion = "") =>
        "<AppDescription><AppId>" + appId + "</AppId><AppName>" + name + "</AppName><AppVersion>" + version +
        "</AppVersion><PlatformVersion>" + platformVersion + "</PlatformVersion></AppDescription>";

    /// <summary>A template zip made of the given entries; a null value marks the callback assembly.</summary>
    public static string MakeTemplate(string path, Dictionary<string, string> entries)
    {
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var e in entries)
            {
                byte[] bytes = e.Value == null ? File.ReadAllBytes(CallbackAssembly()) : Encoding.UTF8.GetBytes(e.Value);
                using (var s = zip.CreateEntry(e.Key).Open()) s.Write(bytes, 0, bytes.Length);
            }
        }
        return path;
    }

    static string callback;

    /// <summary>
    /// A template's install callback: it vetoes when the server address is "veto", reports an
    /// exception when it is "throw", and writes after.txt when the install is done.
    /// </summary>
    static string CallbackAssembly()
    {
        if (callback != null) return callback;
        string src = @"using System; using Alnotor.Infrastructure;
public class Callback : ITemplateInstallCallback {
  public bool OnBeforeInstall(AppInstance i, AppInstanceSettings s, bool local, out Exception ex) {
    ex = s.MSServerAddress == ""throw"" ? new InvalidOperationException(""bad"") : null;
    return s.MSServerAddress != ""veto"" && ex == null; }
  public void OnAfterInstall(AppInstance i, AppInstanceSettings s, bool local) {
    System.IO.File.WriteAllText(System.IO.Path.Combine(i.Folder, ""after.txt""), local.ToString()); } }";
        var options = new CompilerParameters(new[] { "System.dll", Path.Combine(TestDir, "Alnotor.Infrastructure.dll") }, Path.Combine(NewFolder(), "Callback.dll"));
        var result = new CSharpCodeProvider().CompileAssemblyFromSource(options, src);
        if (result.Errors.HasErrors) throw new Exception(result.Errors[0].ToString());
        return callback = options.OutputAssembly;
    }
}

static class Ui
{
    /// <summary>Runs the body on its own STA thread, as a program's Main would, and rethrows its failure.</summary>
    public static void Run(Action body, int timeoutMs = 60000)
    {
        Exception error = null;
        var thread = new System.Threading.Thread(() => { try { body(); } catch (Exception ex) { error = ex; } });
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
        if (!thread.Join(timeoutMs)) throw new TimeoutException("the form did not close");
        if (error != null) throw new Exception(error.Message, error);
    }

    public static System.Windows.Forms.Control Find(System.Windows.Forms.Control form, string name) => form.Controls.Find(name, true)[0];

    public static void Click(System.Windows.Forms.Control form, string name) => ((System.Windows.Forms.Button)Find(form, name)).PerformClick();

    /// <summary>Calls the check every 100 ms on the form's thread until it returns true.</summary>
    public static void Poll(Func<bool> check)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += delegate { if (check()) timer.Dispose(); };
        timer.Start();
    }
}
