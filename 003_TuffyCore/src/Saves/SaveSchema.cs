using System.Globalization;

namespace Tuffy.Core.Saves;

/// <summary>One of the game's save records: its file in Documents/, the game's class that
/// BinaryFormatter wrote it from, and its fields with their types and defaults.</summary>
public sealed class SaveSchema
{
    public string Name { get; }
    public string File { get; }
    public string ClassName { get; }
    public IReadOnlyList<(string Name, object Default)> Fields { get; }

    private SaveSchema(string name, string file, string className, params (string, object)[] fields)
    {
        Name = name;
        File = file;
        ClassName = className;
        Fields = fields;
    }

    public static readonly SaveSchema Options = new("options", "options.dat", "Tuffy.GameOptions",
        ("musicOn", true), ("sfxOn", true));

    /// <summary>The times are negative until they are first set.</summary>
    public static readonly SaveSchema Stats = new("stats", "stats.dat", "Tuffy.GameStats",
        ("mostBones", 0u), ("bestTimeBones", 0u), ("totalBones", 0u),
        ("bestTime", -1f), ("bestAllBoneTime", -1f), ("totalTime", -1f));

    /// <summary>The death counter names the current Tuffy, so it starts at 1.</summary>
    public static readonly SaveSchema Deaths = new("deaths", "deathCount.dat", "Tuffy.DeathCount",
        ("tuffiesExpired", 1u));

    public static readonly IReadOnlyList<SaveSchema> All = new[] { Options, Stats, Deaths };

    public static SaveRecord NewDefault(SaveSchema schema) =>
        new(schema, schema.Fields.ToDictionary(f => f.Name, f => f.Default));

    public Type TypeOf(string field) =>
        Fields.FirstOrDefault(f => f.Name == field).Default?.GetType()
        ?? throw new KeyNotFoundException($"{File} has no field {field}");
}

/// <summary>The values of one record by field name, typed as its schema says.</summary>
public sealed class SaveRecord
{
    public SaveSchema Schema { get; }
    private readonly Dictionary<string, object> values;

    internal SaveRecord(SaveSchema schema, Dictionary<string, object> values)
    {
        Schema = schema;
        this.values = values;
    }

    public object this[string field]
    {
        get => values[field];
        set => values[field] = Convert.ChangeType(value, Schema.TypeOf(field), CultureInfo.InvariantCulture);
    }

    internal IEnumerable<(string Name, object Value)> Values => Schema.Fields.Select(f => (f.Name, values[f.Name]));
}
