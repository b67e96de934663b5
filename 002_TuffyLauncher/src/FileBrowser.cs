/*
 * Lets the user walk the file system inside the game's own UI and hands a chosen file or folder,
 * or null, to a callback. Show sets the mode and start folder. Refresh rebuilds the entry list for
 * the current folder. Frame, called every frame while Active, draws the panel and turns list
 * picks, buttons and Back into navigation or a call to Finish. A null folder stands for the top
 * level of shortcuts and drives.
 */
using Tuffy.Core;
using TuffyLauncher.UI;

namespace TuffyLauncher;

/// <summary>
/// The in-app file picker. A list of folders and matching files; folders sort first.
/// </summary>
public sealed class FileBrowser
{
    public bool Active { get; private set; }

    private string? dir;
    private string[] exts = null!;
    private bool pickFolder;
    private string title = "";
    private Action<string?> done = null!;
    /// <summary>
    /// Dir is true for drives, shortcuts, subfolders and the ".." entry, so picking one of these
    /// navigates instead of finishing.
    /// </summary>
    private readonly List<(string Label, string Path, bool Dir)> entries = new();
    private int sel;

    public void Show(string title, string? startDir, string[] extensions, bool folder, Action<string?> onDone)
    {
        this.title = title;
        exts = extensions;
        pickFolder = folder;
        done = onDone;
        // A missing or nonexistent start folder opens the top level instead.
        dir = Directory.Exists(startDir) ? startDir : null;
        Active = true;
        Refresh();
    }

    private void Refresh()
    {
        entries.Clear();
        sel = 0;
        try
        {
            if (dir is null)
            {
                // At the root: the ready drives, with Desktop and Downloads on top.
                foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady))
                    entries.Add((d.Name, d.Name, true));
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                entries.Insert(0, ("Downloads", Path.Combine(home, "Downloads"), true));
                entries.Insert(0, ("Desktop", Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), true));
                return;
            }

            // At a drive root GetParent returns null, so this entry leads back to the top-level
            // list.
            entries.Add(("..", Directory.GetParent(dir)?.FullName!, true));
            foreach (var sub in Directory.GetDirectories(dir).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(sub);
                if (!name.StartsWith('$')) entries.Add((name + "\\", sub, true));   // hide $Recycle.Bin and friends
            }
            // Only files ending in one of the given extensions are listed, compared without case,
            // so ".PNG" matches ".png"; folder mode lists no files.
            if (!pickFolder)
                foreach (var f in Directory.GetFiles(dir).Where(f => exts.Any(e => f.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                                               .OrderBy(x => x))
                    entries.Add((Path.GetFileName(f), f, false));
        }
        catch (Exception e)
        {
            // The error shows as one folder entry for the current path, so picking it reads the
            // folder again.
            entries.Add(("(can't read: " + e.Message + ")", dir!, true));
        }
    }

    public void Frame(UI.Ui ui)
    {
        if (!Active) return;
        var r = new Rect(110, 40, 740, 464);
        Gfx.Fill(new Rect(0, 0, Gfx.CanvasW, Gfx.CanvasH), Color.Black.WithAlpha(0.6f));
        ui.T.Panel(r, 0.97f);
        ui.Label(title, r.X + 20, r.Y + 16, ui.S, Pal.PinkLight);
        ui.Label(dir ?? "This PC", r.X + 20, r.Y + 44, ui.S, Pal.TextSoft);

        var labels = entries.Select(e => e.Label).ToList();
        if (ui.List("fb.list", new Rect(r.X + 20, r.Y + 74, r.W - 40, 300), labels, ref sel,
                    "Enter opens a folder or picks a file. Esc goes up a level."))
        {
            var e = entries[sel];
            if (e.Dir) { dir = e.Path; Refresh(); }
            else Finish(e.Path);
        }

        // In folder mode the folder being shown can be taken as it is.
        if (pickFolder && dir is not null && ui.Button("fb.use", new Rect(r.X + 20, r.Bottom - 56, 260, 38), "use this folder", ""))
            Finish(dir);
        if (ui.Button("fb.cancel", new Rect(r.Right - 200, r.Bottom - 56, 180, 38), "cancel", ""))
            Finish(null);
        if (ui.Back())
        {
            if (dir is null) Finish(null);
            else { dir = Directory.GetParent(dir)?.FullName; Refresh(); }
        }
    }

    /// <summary>
    /// Active is cleared before the callback runs, so the callback may call Show again.
    /// </summary>
    private void Finish(string? path) { Active = false; done?.Invoke(path); }
}
