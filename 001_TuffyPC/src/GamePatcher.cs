/*
 * Loads a game assembly into memory with Mono.Cecil, rewrites it and returns the new image as
 * bytes; the file on disk is not written. Patch runs its steps in a fixed order. It retargets
 * references, strips the leading slash from sandbox path literals and redirects the save
 * serializer, the last only for the assembly named "app". It then optionally reroutes Stopwatch
 * calls to the test clock, hands the module to Enhancements and clears the strong name. AllMethods
 * and AllTypes walk every method body, nested types included, and ReplaceBody turns a method into
 * a forwarding stub.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Sce.PlayStation.Core;
using Tuffy.Core.Saves;

namespace TuffyPC;

/// <summary>
/// Rewrites the shipped app.exe to run on a PC: reference-set framework names, strip sandbox path prefixes
/// and bake the user's enhanced-mode settings into a patched copy at launch. The game's own strong name is
/// cleared too.
/// </summary>
static class GamePatcher
{
    public static readonly HashSet<string> FrameworkNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "mscorlib", "System", "System.Core", "System.Xml", "System.Xml.Linq",
        "System.Runtime.Serialization", "System.ServiceModel", "System.ServiceModel.Web", "System.Net", "System.Json",
    };

    /// <summary>
    /// Public key token written onto every framework reference in step 1 of Patch.
    /// </summary>
    static readonly byte[] ecmaToken = { 0xB7, 0x7A, 0x5C, 0x56, 0x19, 0x34, 0xE0, 0x89 };

    /// <summary>
    /// Dependencies are searched in this order: the folder holding the game assembly, then this
    /// program's base folder, then runtime/ref under it when that folder exists.
    /// </summary>
    static DefaultAssemblyResolver Resolver(string gameAssembly)
    {
        var resolver = new DefaultAssemblyResolver();
        resolver.AddSearchDirectory(Path.GetDirectoryName(Path.GetFullPath(gameAssembly))!);
        resolver.AddSearchDirectory(AppContext.BaseDirectory);
        // The reference pack may be bundled next to the assemblies.
        var refs = Path.Combine(AppContext.BaseDirectory, "runtime", "ref");
        if (Directory.Exists(refs)) resolver.AddSearchDirectory(refs);
        return resolver;
    }

    public static byte[] Patch(string path, PatchOptions opt)
    {
        using DefaultAssemblyResolver resolver = Resolver(path);
        // InMemory makes Cecil read the whole file up front, so the module can be edited and
        // written to a MemoryStream independently of the source file.
        var reader = new ReaderParameters { InMemory = true, AssemblyResolver = resolver };
        using AssemblyDefinition asm = AssemblyDefinition.ReadAssembly(path, reader);
        ModuleDefinition mod = asm.MainModule;
        // Counts rewritten string literals; used only in the verbose log line.
        int stripped = 0;

        // 1. reference set: framework deps → reference assemblies; Sce.PlayStation.Core → ours (unsigned)
        foreach (AssemblyNameReference r in mod.AssemblyReferences)
        {
            // The name match ignores case here, while the Sce.PlayStation prefix test below is
            // case-sensitive; framework references keep their names and only get the new version
            // and token.
            if (FrameworkNames.Contains(r.Name))
            {
                r.Version = new Version(4, 0, 0, 0);
                r.PublicKeyToken = ecmaToken;
            }
            else if (r.Name.StartsWith("Sce.PlayStation", StringComparison.Ordinal))
            {
                // With token and key emptied, the reference names an unsigned assembly, which is
                // what Program's resolver hands back for Sce.PlayStation.Core.
                r.PublicKeyToken = Array.Empty<byte>();
                r.PublicKey = Array.Empty<byte>();
                r.HasPublicKey = false;
            }
        }

        // 2. sandbox paths: "/Application/x" → "Application/x" (relative to cwd = game root)
        foreach (MethodDefinition method in AllMethods(mod))
        {
            foreach (Instruction ins in method.Body.Instructions)
            {
                // Only ldstr literals are touched, so paths built at run time by concatenation
                // keep their slash. Example: "/Documents/save.dat" becomes "Documents/save.dat", a
                // relative path that resolves against the current directory Program sets to the
                // game root.
                if (ins.OpCode == OpCodes.Ldstr && ins.Operand is string s && IsSandboxPath(s))
                {
                    ins.Operand = s[1..];
                    stripped++;
                }
            }
        }

        // 3. save I/O: the game reads/writes files by device-less paths ("Documents/save.dat", "Temp/stats.dat",
        //    "Application/shared/…"); its serializer is redirected to the save shim.
        if (mod.Assembly.Name.Name == "app") PatchSaves(mod);

        // 4. enhanced mode: fixed timestep and settings
        if (opt.FixedStep) PatchClock(mod);
        // Runs on every patched assembly, whatever opt.FixedStep is.
        Enhancements.Apply(mod, opt.Enhancements);

        // Clearing both the key and the module's signed flag leaves the written assembly with no
        // strong-name identity, matching the emptied tokens given to Sce.PlayStation references in
        // step 1.
        asm.Name.PublicKey = Array.Empty<byte>();
        asm.Name.HasPublicKey = false;
        mod.Attributes &= ~ModuleAttributes.StrongNameSigned;

        if (PsmPc.Platform.Verbose) Console.WriteLine($"[tuffypc] patched {Path.GetFileName(path)}: {stripped} path literals");
        using var ms = new MemoryStream();
        // The bytes returned here are what Program passes to Assembly.Load.
        asm.Write(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Abstract and extern methods have no body and are skipped, so callers can read method.Body
    /// without a null check.
    /// </summary>
    public static IEnumerable<MethodDefinition> AllMethods(ModuleDefinition module) =>
        AllTypes(module.Types).SelectMany(t => t.Methods).Where(m => m.HasBody);

    /// <summary>
    /// Depth-first: each type is yielded before its nested types, at any depth.
    /// </summary>
    public static IEnumerable<TypeDefinition> AllTypes(IEnumerable<TypeDefinition> types)
    {
        foreach (TypeDefinition t in types)
        {
            yield return t;
            foreach (TypeDefinition n in AllTypes(t.NestedTypes)) yield return n;
        }
    }

    /// <summary>
    /// Ordinal prefix test on the raw literal, so the slash and exact casing must both be present.
    /// </summary>
    static bool IsSandboxPath(string s) =>
        s.StartsWith("/Application", StringComparison.Ordinal) || s.StartsWith("/Documents", StringComparison.Ordinal) ||
        s.StartsWith("/Temp", StringComparison.Ordinal);

    /// <summary>Replaces a method's body with a single forward call to <paramref name="target"/> (same signature).</summary>
    public static void ReplaceBody(MethodDefinition m, MethodReference target)
    {
        MethodBody body = m.Body;
        body.Instructions.Clear();
        // Handlers and locals go with the instructions, since any left behind would refer to code
        // that no longer exists.
        body.ExceptionHandlers.Clear();
        body.Variables.Clear();
        ILProcessor il = body.GetILProcessor();
        // For an instance method argument 0 is this, so a two-parameter instance method pushes
        // three values; the target must accept them in that order, taking the instance first when
        // the target is static.
        int argc = m.Parameters.Count + (m.HasThis ? 1 : 0);
        for (int i = 0; i < argc; i++) il.Append(il.Create(OpCodes.Ldarg, i));
        // Whatever the target returns is left on the stack for ret, so its return type must match
        // the replaced method's.
        il.Append(il.Create(OpCodes.Call, target));
        il.Append(il.Create(OpCodes.Ret));
    }

    /// <summary>Redirects DataManager's serializer to <see cref="SaveShim"/>.</summary>
    static void PatchSaves(ModuleDefinition module)
    {
        TypeDefinition dm = module.GetType("Tuffy.DataManager");
        // An assembly without this type is left unchanged.
        if (dm == null) return;
        var shim = typeof(SaveShim);
        foreach (MethodDefinition m in dm.Methods)
        {
            // Matched by name and parameter count only; overloads with other counts keep their
            // bodies.
            if (m.Name == "SerializeObject" && m.Parameters.Count == 2)
                ReplaceBody(m, module.ImportReference(shim.GetMethod(nameof(SaveShim.Serialize))!));
            else if (m.Name == "DeserializeObject" && m.Parameters.Count == 1)
                ReplaceBody(m, module.ImportReference(shim.GetMethod(nameof(SaveShim.Deserialize))!));
        }
    }

    /// <summary>Redirects every System.Diagnostics.Stopwatch member to <see cref="PsmPc.TestClock"/>.</summary>
    static void PatchClock(ModuleDefinition module)
    {
        Type clock = typeof(PsmPc.TestClock);
        // Keys are member names as they appear in IL, where properties show up as get_ accessors.
        var map = new Dictionary<string, MethodReference>
        {
            ["get_Elapsed"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.Elapsed))!),
            ["Start"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.Start))!),
            ["Stop"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.Stop))!),
            ["Reset"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.Reset))!),
            ["Restart"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.Restart))!),
            ["StartNew"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.StartNew))!),
            ["get_IsRunning"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.IsRunning))!),
            ["get_ElapsedMilliseconds"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.ElapsedMilliseconds))!),
            ["get_ElapsedTicks"] = module.ImportReference(clock.GetMethod(nameof(PsmPc.TestClock.ElapsedTicks))!),
        };
        foreach (MethodDefinition method in AllMethods(module))
        {
            foreach (Instruction ins in method.Body.Instructions)
            {
                // Only call and callvirt are examined; newobj constructing a Stopwatch, and
                // members missing from the map, still reach the real type.
                if (ins.OpCode != OpCodes.Call && ins.OpCode != OpCodes.Callvirt) continue;
                if (ins.Operand is not MethodReference mr || mr.DeclaringType.FullName != "System.Diagnostics.Stopwatch") continue;
                if (!map.TryGetValue(mr.Name, out MethodReference? target)) continue;
                // For an instance member the receiver is still on the stack, so the static
                // replacement must take the Stopwatch as its first argument.
                ins.OpCode = OpCodes.Call; // TestClock members are static
                ins.Operand = target;
            }
        }
    }
}
