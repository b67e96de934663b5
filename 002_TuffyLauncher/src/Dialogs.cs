using System.Collections.Concurrent;
using Tuffy.Core;

namespace TuffyLauncher;

/// <summary>
/// System dialogs, shown on a worker STA thread and fed back to the game as a callback so
/// the menu keeps animating while the OS dialog has focus.
/// </summary>
public static class Dialogs
{
    public static bool Open { get; private set; }
    /// <summary>Completed dialogs waiting to be picked up by the render thread.</summary>
    public static readonly ConcurrentQueue<Action> Pending = new();

    private static void Run(Func<string?> show, Action<string?> done)
    {
        // Only one dialog at a time; a call made while one is open is dropped and its callback
        // never runs.
        if (Open) return;
        Open = true;
        var t = new Thread(() =>
        {
            string? path = null;
            try { path = show(); }
            catch (Exception e) { Log.Error("dialog: " + e.Message); }
            // Open is cleared only when the queued action runs, so it stays true until Pending is
            // drained. A thrown dialog yields null.
            Pending.Enqueue(() => { Open = false; done(path); });
        });
        // The COM file dialogs need an STA thread. Elsewhere there is none to ask for, and the
        // dialog's own throw inside the thread yields null.
        if (OperatingSystem.IsWindows()) t.SetApartmentState(ApartmentState.STA);
        t.IsBackground = true;
        t.Start();
    }

    /// <summary>filter is "Name|*.ext|All files|*.*" (wildcard patterns).</summary>
    public static void OpenFile(string title, string filter, Action<string?> done)
        => Run(() => NativeDialogs.OpenFile(title, filter), done);

    public static void OpenFolder(string title, Action<string?> done)
        => Run(() => NativeDialogs.OpenFolder(title), done);

    public static void SaveFile(string title, string filter, string name, Action<string?> done)
        => Run(() => NativeDialogs.SaveFile(title, filter, name), done);
}
