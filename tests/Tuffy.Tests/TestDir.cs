/*
 * Gives each test its own temporary root folder and points the shared data folder setting at a
 * data subfolder inside it. Disposing deletes the whole tree, and test parallelism is off because
 * that setting is shared.
 */
using Tuffy.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tuffy.Tests;

/// <summary>A fresh temporary folder that is also the data folder, removed afterwards.</summary>
public sealed class TestDir : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("tuffy-test-").FullName;

    public TestDir() => Paths.DataDir = Path.Combine(Root, "data");

    public string P(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    public string Write(string rel, string text)
    {
        var p = P(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        File.WriteAllText(p, text);
        return p;
    }

    public void Dispose()
    {
        // An IOException while deleting is swallowed, so a leftover lock does not fail the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
