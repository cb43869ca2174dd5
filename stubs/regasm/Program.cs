// Stand-in for the .NET Framework's regasm.exe: it registers nothing, it only appends its
// command line to regasm.log in its working folder, so a try shows what it was asked to do.
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText("regasm.log", string.Join(" ", args) + System.Environment.NewLine);
    }
}
