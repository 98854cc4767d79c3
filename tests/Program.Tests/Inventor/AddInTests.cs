using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using InventorHost;
using Pelvaza.TimeManagement;
using Xunit;

namespace Program.Tests.Inventor;

/// <summary>The Inventor add-in, loaded by the stand-in Inventor, telling a listener on the document pipe.</summary>
[Collection("DocumentPipe")]
public sealed class AddInTests
{
    private static readonly string Manifest = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Pelvaza.TimeManagement.Inventor.addin");
    private static readonly int Pid = Process.GetCurrentProcess().Id;

    [Fact]
    public void The_example_tells_each_event_of_two_documents()
    {
        using var listener = new Listener();

        InventorHost.Program.Run(["/jobs/A.ipt", "/jobs/B part.ipt"]);

        // Closing A brings B to the front; closing B leaves nothing open.
        foreach (var path in new[] { "/jobs/A.ipt", "/jobs/A.ipt", "/jobs/B part.ipt", "/jobs/B part.ipt", "/jobs/B part.ipt", "" })
            Assert.Equal((Pid, path), listener.Next());
        Assert.Null(listener.NextOrNone());
    }

    [Fact]
    public void An_unsaved_document_goes_by_its_display_name_and_a_save_behind_is_not_told()
    {
        using var listener = new Listener();
        var inventor = new StandInInventor();
        var addIn = inventor.Load(Manifest);
        var saved = inventor.Open("/jobs/A.ipt");
        var unsaved = inventor.Open("", "Part1");

        inventor.Activate(saved);
        Assert.Equal((Pid, "/jobs/A.ipt"), listener.Next());
        inventor.Activate(unsaved);
        Assert.Equal((Pid, "Part1"), listener.Next());
        inventor.Save(saved);
        Assert.Null(listener.NextOrNone());
        inventor.Save(unsaved);
        Assert.Equal((Pid, "Part1"), listener.Next());
        inventor.Unload(addIn);
    }

    [Fact]
    public void Nothing_is_told_once_the_add_in_is_deactivated()
    {
        using var listener = new Listener();
        var inventor = new StandInInventor();
        var addIn = inventor.Load(Manifest);
        var document = inventor.Open("/jobs/A.ipt");
        inventor.Activate(document);
        Assert.Equal((Pid, "/jobs/A.ipt"), listener.Next());

        inventor.Unload(addIn);
        inventor.Save(document);
        inventor.Close(document);

        Assert.Null(listener.NextOrNone());
    }

    /// <summary>Reads the document pipe as the recorder does: one line for each connection.</summary>
    private sealed class Listener : IDisposable
    {
        private readonly BlockingCollection<string> _lines = new();
        private readonly object _gate = new();
        private readonly Task _loop;
        private NamedPipeServerStream _pipe = Listen();
        private bool _stopped;

        public Listener()
        {
            _loop = Task.Run(async () =>
            {
                while (true)
                {
                    NamedPipeServerStream pipe;
                    lock (_gate)
                    {
                        if (_stopped)
                            return;
                        pipe = _pipe;
                    }
                    await pipe.WaitForConnectionAsync();
                    // The next pipe listens before this one closes: Mono drops the connections
                    // waiting on a name once no pipe of it is left.
                    lock (_gate)
                    {
                        if (!_stopped)
                            _pipe = Listen();
                    }
                    using (pipe)
                    using (var reader = new StreamReader(pipe, Encoding.UTF8))
                        _lines.Add(reader.ReadLine() ?? "");
                }
            });
        }

        private static NamedPipeServerStream Listen() =>
            new(DocumentPipe.Name, PipeDirection.In, 4, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        public (int, string) Next()
        {
            Assert.True(_lines.TryTake(out var line, TimeSpan.FromSeconds(5)), "no line on the pipe");
            Assert.True(DocumentPipe.TryParse(line, out var pid, out var path), line);
            return (pid, path);
        }

        public string? NextOrNone() => _lines.TryTake(out var line, TimeSpan.FromSeconds(1)) ? line : null;

        // Under Mono only closing the waiting pipe ends its wait; left waiting, it would take the
        // next listener's lines.
        public void Dispose()
        {
            lock (_gate)
            {
                _stopped = true;
                _pipe.Dispose();
            }
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
        }
    }
}
