using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class RegisterTests
{
    // Runs the built helper under Mono with the regasm stand-in in the runtime folder.
    static string Run(string args)
    {
        string root = Path.GetFullPath(Path.Combine(Helpers.TestDir, "..", ".."));
        File.Copy(Path.Combine(root, "bin", "stubs", "regasm.exe"), Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe"), true);
        string work = Helpers.NewFolder();
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "bin", "SetupProject.Register.x64.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = work };
        Process.Start(psi).WaitForExit();
        string log = Path.Combine(work, "regasm.log");
        for (int i = 0; i < 30 && !File.Exists(log); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
    }

    [Fact]
    public void InstallUninstallAndUnknownSwitch()
    {
        Assert.Equal("/codebase /tmp/x.dll", Run("-install /tmp/x.dll"));
        Assert.Equal("/u /tmp/x.dll", Run("-uninstall /tmp/x.dll"));
        Assert.Null(Run("-other /tmp/x.dll"));
    }
}
