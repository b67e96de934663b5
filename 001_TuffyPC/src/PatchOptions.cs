/*
 * Bundles a fixed-step flag with the enhancement settings, which start as a fresh section rather
 * than null.
 */
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;
using Tuffy.Core;

namespace TuffyPC;

internal sealed class PatchOptions
{
    public bool FixedStep;
    public EnhancementsSection Enhancements = new();
}
