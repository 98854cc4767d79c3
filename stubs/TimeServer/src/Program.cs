// Stand-in for the office's time server (stubs/TimeServer): the command that starts it.
//   mono TimeServer.exe --urls http://127.0.0.1:5080 --data DIR [--office NAME]
// On a new data folder it creates the office and prints the first administrator's join code.
namespace TimeServer;

public static class Program
{
    public static int Main(string[] args)
    {
        string? Arg(string name) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        var urls = Arg("--urls") ?? "http://127.0.0.1:5080";
        var data = Arg("--data") ?? "TimeServerData";
        using var server = Server.Start(urls, data, Console.Out, Arg("--office") ?? "Our office");
        Console.WriteLine($"Listening on {urls}, keeping the office in {Path.GetFullPath(data)}. Ctrl+C stops it.");
        var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }
}
