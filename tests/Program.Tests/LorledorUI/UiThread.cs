using System.Collections.Concurrent;

namespace Program.Tests.LorledorUI;

/// <summary>
/// Runs the window tests on one thread: Mono's Windows Forms keeps a message queue per thread,
/// and windows made on one thread upset modal loops run on another.
/// </summary>
internal static class UiThread
{
    private static readonly BlockingCollection<Action> work = [];

    static UiThread()
    {
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { test(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
