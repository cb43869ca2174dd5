// Stand-in for the client's updater (Alnotor.UpdateClient.exe), which the warehouse client starts
// when a base needs a newer client: it updates nothing, it only appends the update service
// address it was given to UpdateClient.log in its own folder, and exits.
using System.IO;

class Program
{
    static void Main(string[] args)
    {
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        File.AppendAllText(Path.Combine(folder, "UpdateClient.log"), string.Join(" ", args) + System.Environment.NewLine);
    }
}
