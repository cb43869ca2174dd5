using System;
using System.IO;

static class Helpers
{
    public static string TestDir => Path.GetDirectoryName(typeof(Helpers).Assembly.Location);

    public static string NewFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "alnotor-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }
}
