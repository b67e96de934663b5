using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Tuffy.Core.Saves;

/// <summary>
/// The saves of one game root's Documents/ folder, as the launcher shows and manages them.
/// Every change that replaces saves makes a backup in the data folder's backups/ first.
/// </summary>
public sealed class SaveStore
{
    private readonly string dir;

    public SaveStore(string documentsDir) => dir = documentsDir;

    private string FileOf(SaveSchema s) => Path.Combine(dir, s.File);

    public bool AnySaves => SaveSchema.All.Any(s => File.Exists(FileOf(s)));

    /// <summary>Null with no error when the file is missing; null and the reason when it is
    /// damaged.</summary>
    public SaveRecord? TryRead(SaveSchema schema, out string? error) => TryRead(schema, FileOf(schema), out error);

    private static SaveRecord? TryRead(SaveSchema schema, string path, out string? error)
    {
        error = null;
        if (!File.Exists(path)) return null;
        try
        {
            var (cls, values) = Nrbf.Read(path);
            if (cls != schema.ClassName) throw new InvalidDataException($"holds {cls}, not {schema.ClassName}");
            return Validate(schema, values);
        }
        catch (Exception e)
        {
            error = $"{schema.File}: {e.Message}";
            return null;
        }
    }

    /// <summary>Every field of the schema, each of its type.</summary>
    private static SaveRecord Validate(SaveSchema schema, IReadOnlyDictionary<string, object?> values)
    {
        var rec = SaveSchema.NewDefault(schema);
        foreach (var (name, def) in schema.Fields)
        {
            if (!values.TryGetValue(name, out var v) || v == null)
                throw new InvalidDataException($"{schema.File}: {name} is missing");
            if (v.GetType() != def.GetType())
                throw new InvalidDataException($"{schema.File}: {name} is a {v.GetType().Name}, not a {def.GetType().Name}");
            rec[name] = v;
        }
        return rec;
    }

    public void Write(SaveSchema schema, SaveRecord rec)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(FileOf(schema), Nrbf.Write(schema.ClassName, Nrbf.GameLibrary, rec.Values.ToList()));
    }

    /// <summary>Back to the game's first-start values, after a backup.</summary>
    public void Reset(SaveSchema schema)
    {
        Backup();
        Write(schema, SaveSchema.NewDefault(schema));
    }

    /// <summary>Copies the current saves into a new folder of backups/; null when there are
    /// none.</summary>
    public string? Backup()
    {
        if (!AnySaves) return null;
        var stamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        var name = stamp;
        for (var n = 2; Directory.Exists(Path.Combine(Paths.BackupsDir, name)); n++) name = $"{stamp}-{n}";
        var target = Directory.CreateDirectory(Path.Combine(Paths.BackupsDir, name)).FullName;
        foreach (var s in SaveSchema.All.Where(s => File.Exists(FileOf(s))))
            File.Copy(FileOf(s), Path.Combine(target, s.File));
        return name;
    }

    /// <summary>Replaces the saves with a backup's, after backing up the current ones.</summary>
    public void Restore(string name)
    {
        var from = Path.Combine(Paths.BackupsDir, name);
        if (!Directory.Exists(from)) throw new DirectoryNotFoundException("no backup " + name);
        Backup();
        Directory.CreateDirectory(dir);
        foreach (var s in SaveSchema.All)
        {
            var f = Path.Combine(from, s.File);
            if (File.Exists(f)) File.Copy(f, FileOf(s), true);
            else File.Delete(FileOf(s));
        }
    }

    /// <summary>The backups' names, newest first.</summary>
    public static List<string> ListBackups() =>
        Directory.Exists(Paths.BackupsDir)
            ? Directory.GetDirectories(Paths.BackupsDir).Select(Path.GetFileName).OrderByDescending(n => n, StringComparer.Ordinal).ToList()!
            : new List<string>();

    /// <summary>The first folder at or below path, up to depth levels down, that holds a save
    /// file; null when there is none.</summary>
    public static string? FindSaveFolder(string path, int depth)
    {
        if (!Directory.Exists(path)) return null;
        if (SaveSchema.All.Any(s => File.Exists(Path.Combine(path, s.File)))) return path;
        if (depth <= 0) return null;
        try
        {
            foreach (var sub in Directory.GetDirectories(path))
                if (FindSaveFolder(sub, depth - 1) is { } found) return found;
        }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>Imports an ExportJson file: every record in it is validated before anything is
    /// written.</summary>
    public int ImportJson(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                   ?? throw new SerializationException("The file isn't a Tuffy saves export.");
        var recs = new List<SaveRecord>();
        foreach (var (name, node) in root)
        {
            var schema = SaveSchema.All.FirstOrDefault(s => s.Name == name)
                         ?? throw new SerializationException($"Unknown save record \"{name}\".");
            var values = new Dictionary<string, object?>();
            foreach (var (field, def) in schema.Fields)
            {
                var v = node?[field] as JsonValue;
                values[field] = def switch
                {
                    bool when v?.GetValueKind() is JsonValueKind.True or JsonValueKind.False => v.GetValue<bool>(),
                    uint when v != null && v.TryGetValue(out uint u) => u,
                    float when v?.GetValueKind() == JsonValueKind.Number => (float)v.GetValue<double>(),
                    _ => throw new SerializationException($"{name}.{field} is missing or not a {def.GetType().Name}."),
                };
            }
            recs.Add(Validate(schema, values));
        }
        if (recs.Count == 0) throw new SerializationException("The file holds no saves.");
        Backup();
        foreach (var r in recs) Write(r.Schema, r);
        return recs.Count;
    }

    /// <summary>Imports the save files of a folder (a Vita's Documents, say), each checked before
    /// any is copied.</summary>
    public int ImportDatFolder(string from)
    {
        var found = SaveSchema.All.Where(s => File.Exists(Path.Combine(from, s.File))).ToList();
        if (found.Count == 0) throw new SerializationException("No Tuffy save files in that folder.");
        foreach (var s in found)
            if (TryRead(s, Path.Combine(from, s.File), out var error) == null) throw new SerializationException(error);
        Backup();
        Directory.CreateDirectory(dir);
        foreach (var s in found) File.Copy(Path.Combine(from, s.File), FileOf(s), true);
        return found.Count;
    }

    public void ExportJson(string path)
    {
        var root = new JsonObject();
        foreach (var s in SaveSchema.All)
        {
            var rec = TryRead(s, out var error);
            if (error != null) throw new SerializationException(error);
            if (rec == null) continue;
            var o = new JsonObject();
            foreach (var (name, v) in rec.Values)
                o[name] = v switch { bool b => JsonValue.Create(b), uint u => JsonValue.Create(u), _ => JsonValue.Create((float)v) };
            root[s.Name] = o;
        }
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    public void ExportDat(string to)
    {
        Directory.CreateDirectory(to);
        foreach (var s in SaveSchema.All.Where(s => File.Exists(FileOf(s))))
            File.Copy(FileOf(s), Path.Combine(to, s.File), true);
    }

    /// <summary>Moves an earlier setup's save files here; returns how many.</summary>
    public int MigrateFrom(string from)
    {
        Directory.CreateDirectory(dir);
        var n = 0;
        foreach (var s in SaveSchema.All.Where(s => File.Exists(Path.Combine(from, s.File))))
        {
            File.Move(Path.Combine(from, s.File), FileOf(s), true);
            n++;
        }
        return n;
    }
}
