using System.Collections.Concurrent;

namespace Program.Tests.LorledorUI;

/// <summary>
/// Runs the window tests on one thread: Mono's Windows Forms keeps a message queue per thread,
/// and windows made on one thread upset modal loops run on another. A test that shows a ribbon
/// window or a modal dialog runs on a fresh thread of its own (RunApart): under Mono, windows
/// shown before on the same thread can end a later modal loop at once.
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

    public static void Run(Action test) => Wait(action => work.Add(action), test);

    public static void RunApart(Action test) => Wait(action =>
    {
        var thread = new Thread(() => action()) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }, test);

    private static void Wait(Action<Action> start, Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        start(() => { try { test(); } catch (Exception e) { failure = e; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
