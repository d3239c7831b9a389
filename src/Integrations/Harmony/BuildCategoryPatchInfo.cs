/*
 * Wires the game methods that the build categories depend on to the patch classes that change
 * them. Install looks up each target by reflection and hands it to Patch with flags saying which
 * of the class's Prefix, Postfix and Transpiler methods to attach. Patch returns 1 per target
 * found, so Install's result counts the patched methods. A target that is missing is only warned
 * about, so the other patches are still installed.
 */
using System.Reflection;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Integrations.Valheim;
using UnityEngine;

namespace FenriRo.Integrations.Harmony;

/// <summary>Installs the build-category patches by hand: on the game's own methods and on
/// <see cref="HudCategoryRefresh.Targets"/>, each patch method at priority 0.</summary>
internal static class BuildCategoryPatchInfo
{
    internal static int Install(HarmonyLib.Harmony harmony)
    {
        int count = 0;

        // Passing the parameter types picks the Enum.GetValues(Type) overload, so a same-named
        // overload cannot be picked instead.
        count += Patch(harmony, AccessTools.Method(typeof(System.Enum), nameof(System.Enum.GetValues), new[] { typeof(System.Type) }), typeof(EnumGetValuesCategories), post: true);
        count += Patch(harmony, AccessTools.Method(typeof(System.Enum), nameof(System.Enum.GetNames), new[] { typeof(System.Type) }),  typeof(EnumGetNamesCategories),  post: true);
        // All three kinds are attached here: the prefix adds the lists, the transpiler swaps the
        // category maximum and the postfix resizes the selection.
        count += Patch(harmony, AccessTools.Method(typeof(PieceTable),    "UpdateAvailable"), typeof(PieceTableUpdateAvailableCategories), pre: true, post: true, transpiler: true);
        count += Patch(harmony, AccessTools.Method(typeof(ByUsagePieceList), "UpdateAvailableTags"), typeof(ByUsageUpdateTags), post: true);
        count += Patch(harmony, AccessTools.Method(typeof(ByUsagePieceList), "GetTagDisplayName"),        typeof(ByUsageTagName), pre: true);
        count += Patch(harmony, AccessTools.Method(typeof(ByUsagePieceList), "GetAvailablePiecesWithTag"), typeof(ByUsagePiecesWithTag), post: true, transpiler: true);
        count += Patch(harmony, AccessTools.Method(typeof(ByUsagePieceList), "GetTagById"),               typeof(ByUsageGetTagById), pre: true);
        foreach (var target in HudCategoryRefresh.Targets())
            count += Patch(harmony, target, typeof(HudCategoryRefresh), post: true);
        ModLog.Verbose($"BuildCategoryPatches: {count} game method(s) patched by FenriRo (cooperating with any other category " +
                       "mod, D-181)");
        return count;
    }

    // 1 when the target was patched, 0 when it is missing
    static int Patch(HarmonyLib.Harmony harmony, MethodBase target, System.Type patches, bool pre = false, bool post = false,
        bool transpiler = false)
    {
        // Finds the patch class's static method by name and wraps it at Priority.Last, so it runs
        // after patches with a higher priority on the same method.
        HarmonyMethod Hm(string name)
        {
            ModLog.Every("BuildCategoryPatches.Hm:72", 2d, text: "BuildCategoryPatches.Hm returns");
            return new HarmonyMethod(AccessTools.Method(patches, name)){priority = Priority.Last};
        }
        // A null target comes from a failed AccessTools lookup and is counted as 0 rather than
        // stopping Install.
        if (target == null)
        {
            ModLog.Warn($"BuildCategoryPatches: a target of {patches.Name} is missing (game update?) - the KY-Items tab may not show");
            return 0;
        }
        // Kinds that are not flagged are passed as null, so Harmony attaches nothing of that kind.
        harmony.Patch(target,
            prefix: pre ? Hm("Prefix") : null,
            postfix: post ? Hm("Postfix") : null,
            transpiler: transpiler ? Hm("Transpiler") : null);
        // CoreLog.On guards the line so the message is built only when logging is on.
        if (CoreLog.On)
            ModLog.Verbose($"BuildCategoryPatches.Patch: {target.DeclaringType?.Name}.{target.Name} <- {patches.Name}");
        return 1;
    }
}
