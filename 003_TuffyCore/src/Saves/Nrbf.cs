using System.Formats.Nrbf;
using System.Text;

namespace Tuffy.Core.Saves;

/// <summary>
/// The game's save files are BinaryFormatter output (the NRBF format): one class record of
/// primitive fields. System.Formats.Nrbf reads them; this writes the same shape.
/// </summary>
internal static class Nrbf
{
    /// <summary>The game assembly that the records name when no game object is at hand.</summary>
    public const string GameLibrary = "app, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";

    private static byte PrimitiveType(Type t) =>
        t == typeof(bool) ? (byte)1 : t == typeof(int) ? (byte)8 : t == typeof(float) ? (byte)11
        : t == typeof(uint) ? (byte)15 : throw new NotSupportedException("a save field of type " + t.Name);

    public static byte[] Write(string className, string library, IReadOnlyCollection<(string Name, object Value)> fields)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, true))
        {
            // SerializationHeader: root object 1, header id -1, format version 1.0
            w.Write((byte)0); w.Write(1); w.Write(-1); w.Write(1); w.Write(0);
            // BinaryLibrary 2, which the class record below belongs to
            w.Write((byte)12); w.Write(2); w.Write(library);
            // ClassWithMembersAndTypes: object 1, name, members, all of them primitives
            w.Write((byte)5); w.Write(1); w.Write(className); w.Write(fields.Count);
            foreach (var f in fields) w.Write(f.Name);
            foreach (var _ in fields) w.Write((byte)0);
            foreach (var f in fields) w.Write(PrimitiveType(f.Value.GetType()));
            w.Write(2);
            foreach (var (_, v) in fields)
            {
                switch (v)
                {
                    case bool b: w.Write(b); break;
                    case int i: w.Write(i); break;
                    case uint u: w.Write(u); break;
                    case float s: w.Write(s); break;
                }
            }
            // MessageEnd
            w.Write((byte)11);
        }
        return ms.ToArray();
    }

    /// <summary>The record's class name and its primitive members; throws when the file is not
    /// one class record.</summary>
    public static (string ClassName, Dictionary<string, object?> Values) Read(string path)
    {
        using var fs = File.OpenRead(path);
        if (NrbfDecoder.Decode(fs) is not ClassRecord rec)
            throw new InvalidDataException("not a save record");
        var values = rec.MemberNames.ToDictionary(n => n, n => rec.GetRawValue(n));
        return (rec.TypeName.FullName, values);
    }
}
