// The example that does Inventor's part for the add-in: mono InventorHost.exe PATH...
// A stand-in Inventor opens a document for each path, loads the add-in from the .addin manifest
// beside this program, activates, saves and closes each document in turn, and unloads the add-in.
// A recorder listening on the document pipe receives one line for each event.
namespace InventorHost;

public static class Program
{
    /// <summary>
    /// The pause after each event, a person's pace: longer than the add-in waits for the pipe
    /// (250 ms), so that each line is sent, or given up, before the next event.
    /// </summary>
    private static readonly TimeSpan Pace = TimeSpan.FromMilliseconds(400);

    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: mono InventorHost.exe PATH...");
            return 2;
        }
        Run(args);
        return 0;
    }

    public static void Run(IEnumerable<string> paths)
    {
        var inventor = new StandInInventor();
        var addIn = inventor.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelvaza.TimeManagement.Inventor.addin"));
        var documents = paths.Select(path => inventor.Open(path)).ToList();
        foreach (var document in documents)
        {
            Step("activate", document, inventor.Activate);
            Step("save", document, inventor.Save);
            Step("close", document, inventor.Close);
        }
        inventor.Unload(addIn);
    }

    private static void Step(string what, StandInDocument document, Action<StandInDocument> step)
    {
        Console.WriteLine(what + " " + document.Path);
        step(document);
        Thread.Sleep(Pace);
    }
}
