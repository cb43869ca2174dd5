using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;

public class RegisterTests
{
    // Runs the built helper under Mono with the regasm stand-in in the runtime folder, or with
    // none there, checks its exit code and returns what regasm recorded by the time it ended.
    static string Run(string args, int exitCode = 0, bool withRegasm = true)
    {
        string root = Path.GetFullPath(Path.Combine(Helpers.TestDir, "..", ".."));
        string regasm = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");
        if (withRegasm) File.Copy(Path.Combine(root, "bin", "stubs", "regasm.exe"), regasm, true);
        else File.Delete(regasm);
        string work = Helpers.NewFolder();
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(root, "bin", "SetupProject.Register.x64.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = work };
        var helper = Process.Start(psi);
        helper.WaitForExit();
        Assert.Equal(exitCode, helper.ExitCode);
        string log = Path.Combine(work, "regasm.log");
        return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
    }

    [Fact]
    public void InstallUninstallUnknownSwitchAndFailures()
    {
        Assert.Equal("/codebase /tmp/x.dll", Run("-install /tmp/x.dll"));
        Assert.Equal("/u /tmp/x.dll", Run("-uninstall /tmp/x.dll"));
        Assert.Null(Run("-other /tmp/x.dll"));
        Assert.Null(Run("-install", 1));
        Assert.Null(Run("-install /tmp/x.dll", 1, false));
    }
}
