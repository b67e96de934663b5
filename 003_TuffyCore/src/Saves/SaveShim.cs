using System.Reflection;
using System.Runtime.CompilerServices;

namespace Tuffy.Core.Saves;

/// <summary>
/// Stands in for the game's BinaryFormatter calls (TuffyPC patches Tuffy.DataManager to call
/// these), keeping the files in the format the game and the Vita read.
/// </summary>
public static class SaveShim
{
    /// <summary>File names that are not written this run (practice mode, a forced ending).</summary>
    public static readonly HashSet<string> BlockedFiles = new(StringComparer.OrdinalIgnoreCase);

    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    public static void Serialize(object obj, string path)
    {
        if (BlockedFiles.Contains(Path.GetFileName(path)))
        {
            Log.Info("save blocked: " + Path.GetFileName(path));
            return;
        }
        var type = obj.GetType();
        var fields = type.GetFields(Fields).Where(f => !f.IsNotSerialized).OrderBy(f => f.MetadataToken)
            .Select(f => (f.Name, f.GetValue(obj)!)).ToList();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllBytes(path, Nrbf.Write(type.FullName!, type.Assembly.FullName!, fields));
    }

    /// <summary>The record as an object of the game's own type; null when the file is missing
    /// or can't be read, as the game then starts that record afresh.</summary>
    public static object? Deserialize(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            var (cls, values) = Nrbf.Read(path);
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(cls)).FirstOrDefault(t => t != null)
                       ?? throw new TypeLoadException("no loaded type " + cls);
            // As BinaryFormatter does, the object is made without running a constructor.
            var obj = RuntimeHelpers.GetUninitializedObject(type);
            foreach (var (name, v) in values) type.GetField(name, Fields)?.SetValue(obj, v);
            return obj;
        }
        catch (Exception e)
        {
            Log.Error($"save {Path.GetFileName(path)}: {e.Message}");
            return null;
        }
    }
}
