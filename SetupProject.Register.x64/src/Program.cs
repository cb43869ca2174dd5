/*
 * Registers or unregisters the assembly at the path in the second argument by running the
 * runtime's regasm.exe, choosing the action from a first argument of "-install" or "-uninstall".
 * The tool runs hidden with its output redirected, and its exit code becomes this program's exit
 * code. Any exception sets exit code 1, while an unrecognised first argument does nothing and
 * leaves the exit code at its default of 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SetupProject.Register.x64
{
    class Program
    {
        static void Main(string[] args)
        {
            // An empty array still passes this check; args[0] or a missing args[1] then throws,
            // and the outer catch turns it into a failing exit code.
            if (args == null)
            { return; }

            ProcessStartInfo psi = new ProcessStartInfo();
            Process proc = new Process();

            // The path comes from the directory of the runtime executing this process, so the
            // regasm used matches that runtime's version and bitness.
            string reg = Path.Combine(RuntimeEnvironment.GetRuntimeDirectory(), "regasm.exe");
            try
            {
                switch (args[0])
                {
                    case "-install":
                        psi.FileName = reg;
                        // Quotes are stripped so the path cannot end the surrounding quotes early,
                        // e.g. C:\a b\x.dll becomes the arguments /codebase "C:\a b\x.dll";
                        // /codebase writes the file's location into the registration.
                        psi.Arguments = " /codebase \"" + args[1].Replace("\"", "") + "\"";
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        // Redirecting output requires UseShellExecute to be false.
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.StartInfo = psi;
                        proc.EnableRaisingEvents = true;
                        try
                        {
                            // The redirected output is drained while this process waits for the
                            // tool, whose exit code becomes this process's own.
                            proc.Start();
                            // No OutputDataReceived or ErrorDataReceived handler is attached, so
                            // the lines read are discarded.
                            proc.BeginOutputReadLine();
                            proc.BeginErrorReadLine();
                            proc.WaitForExit();
                            Environment.ExitCode = proc.ExitCode;
                        }
                        catch (Exception)
                        {
                            // Reached when the tool cannot be started, for example if regasm.exe
                            // is not in that directory.
                            Environment.ExitCode = 1;
                        }
                        break;

                    case "-uninstall":
                        psi.FileName = reg;
                        // /u removes the registration the install branch created.
                        psi.Arguments = "/u \"" + args[1].Replace("\"", "") + "\"";
                        psi.RedirectStandardOutput = true;
                        psi.RedirectStandardError = true;
                        psi.UseShellExecute = false;
                        psi.CreateNoWindow = true;
                        psi.WindowStyle = ProcessWindowStyle.Hidden;
                        proc.StartInfo = psi;
                        proc.EnableRaisingEvents = true;
                        try
                        {
                            proc.Start();
                            proc.BeginOutputReadLine();
                            proc.BeginErrorReadLine();
                            proc.WaitForExit();
                            Environment.ExitCode = proc.ExitCode;
                        }
                        catch (Exception)
                        {
                            Environment.ExitCode = 1;
                        }
                        break;

                    default:
                        break;
                }
            }
            catch
            {
                Environment.ExitCode = 1;
            }
        }
    }
}
