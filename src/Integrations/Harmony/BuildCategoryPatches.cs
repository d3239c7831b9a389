using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Integrations.Valheim;

namespace FenriRo.Integrations.Harmony;

/// <summary>Adds the mod's build categories to the values Enum.GetValues returns for <see cref="Piece.PieceCategory"/>.</summary>
internal static class EnumGetValuesCategories
{
    static void Postfix(System.Type enumType, ref Array __result)
    {
        if (CoreLog.Due(nameof(EnumGetValuesCategories), 5d))
            ModLog.Every(nameof(EnumGetValuesCategories), 5d, text: $"EnumGetValuesCategories: {enumType?.Name} ({__result?.Length} values)");
        // Other enums are returned unchanged.
        if (enumType == typeof(Piece.PieceCategory))
            __result = KyBuildCategory.WithOwnValues(__result);
    }
}

/// <summary>Adds the mod's build categories to the names Enum.GetNames returns for <see cref="Piece.PieceCategory"/>.</summary>
internal static class EnumGetNamesCategories
{
    static void Postfix(System.Type enumType, ref string[] __result)
    {
        if (CoreLog.Due(nameof(EnumGetNamesCategories), 5d))
            ModLog.Every(nameof(EnumGetNamesCategories), 5d, text: $"EnumGetNamesCategories: {enumType?.Name} ({__result?.Length} names)");
        if (enumType == typeof(Piece.PieceCategory))
            __result = KyBuildCategory.WithOwnNames(__result);
    }
}

/// <summary>Makes PieceTable.UpdateAvailable hold a list per category, the mod's categories included.</summary>
internal static class PieceTableUpdateAvailableCategories
{
    static void Prefix(PieceTable __instance)
    {
        int grown = KyBuildCategory.ExpandAvailable(__instance);
        if (CoreLog.Due("PieceTableUpdateAvailableCategories.Prefix", 5d))
            ModLog.Every("PieceTableUpdateAvailableCategories.Prefix", 5d, text: $"PieceTableUpdateAvailableCategories: {__instance?.name} - {grown} list(s) added");
    }

    /// <summary>Resizes the selected piece per category to the number of category lists.</summary>
    static void Postfix(PieceTable __instance)
    {
        int count = KyBuildCategory.ResizeSelection(__instance);
        if (CoreLog.Due("PieceTableUpdateAvailableCategories.Postfix", 5d))
            ModLog.Every("PieceTableUpdateAvailableCategories.Postfix", 5d, text: $"PieceTableUpdateAvailableCategories: {__instance?.name} - selection size {count}");
    }

    /// <summary>Replaces every use of the game's category maximum (a MaxCategory call or the constant
    /// value of "Max") with <see cref="KyBuildCategory.MaxCategory"/>.</summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        // When PieceCategory has no "Max" member, 9 is used as the value to replace.
        int vanillaMax = Enum.TryParse<Piece.PieceCategory>("Max", out Piece.PieceCategory parsed)
            ? (int)parsed : 9;
        MethodInfo ours = AccessTools.Method(typeof(KyBuildCategory), nameof(KyBuildCategory.MaxCategory));
        int replaced = 0;
        foreach (CodeInstruction i in instructions)
        {
            // && binds tighter than ||: this matches a call whose name contains MaxCategory, or
            // any load of the vanilla maximum.
            if (i.opcode == OpCodes.Call && i.operand is MethodInfo info && info.Name.Contains("MaxCategory")
                || i.LoadsConstant(vanillaMax))
            {
                replaced++;
                // Moving the labels keeps branches that targeted the old instruction landing on
                // the replacement.
                yield return new CodeInstruction(OpCodes.Call, ours).MoveLabelsFrom(i);
            }
            else
                yield return i;
        }
        // This runs only once Harmony has enumerated every instruction.
        ModLog.Verbose($"PieceTableUpdateAvailableCategories: {replaced} use(s) of the category maximum {vanillaMax} replaced");
    }
}

/// <summary>Adds the mod's categories as usage tags.</summary>
internal static class ByUsageUpdateTags
{
    static void Postfix(ByUsagePieceList __instance, PieceTable pieceTable)
    {
        int tags = KyBuildCategory.AddUsageTags(__instance, pieceTable);
        if (CoreLog.Due(nameof(ByUsageUpdateTags), 5d))
            ModLog.Every(nameof(ByUsageUpdateTags), 5d, text: $"ByUsageUpdateTags: {tags} custom tag(s) for {pieceTable?.name}");
    }
}

// Gives the mod's tags their names; the game's method runs only for its own tags
internal static class ByUsageTagName
{
    static bool Prefix(ByUsagePieceList __instance, int index, ref string __result)
    {
        string name = KyBuildCategory.TagName(__instance, index);
        // A null name marks a game tag. The prefix then returns true so the game's method names
        // it; otherwise the game's method is skipped.
        bool runGame = name == null;
        if (!runGame)
            __result = name;
        if (CoreLog.Due("ByUsageTagName.Prefix", 5d))
            ModLog.Every("ByUsageTagName.Prefix", 5d, text: $"ByUsageTagName: index {index} -> {name ?? "<the game's name>"}, game runs={runGame}");
        return runGame;
    }
}

/// <summary>Adds the mod's pieces to the pieces listed for a tag, and makes the method's GetTagById calls
/// go through <see cref="KyBuildCategory.SafeGetTagById"/>.</summary>
internal static class ByUsagePiecesWithTag
{
    static void Postfix(ByUsagePieceList __instance, int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        int found = KyBuildCategory.PiecesWithTag(__instance, tagId, pieceTable, resultOut);
        if (CoreLog.Due("ByUsagePiecesWithTag.Postfix", 5d))
            ModLog.Every("ByUsagePiecesWithTag.Postfix", 5d, text: $"ByUsagePiecesWithTag: tag {tagId} - {found} custom piece(s), {resultOut?.Count} total");
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo theirs = AccessTools.Method(typeof(ByUsagePieceList), "GetTagById");
        MethodInfo ours = AccessTools.Method(typeof(KyBuildCategory), nameof(KyBuildCategory.SafeGetTagById));
        int replaced = 0;
        foreach (CodeInstruction i in instructions)
        {
            // The instruction is edited in place, so its labels and exception blocks stay
            // attached. When GetTagById is not found, nothing is replaced.
            if (theirs != null && i.Calls(theirs))
            {
                i.opcode = OpCodes.Call;
                i.operand = ours;
                replaced++;
            }
            yield return i;
        }
        ModLog.Verbose($"ByUsagePiecesWithTag: {replaced} GetTagById call(s) made bounds-safe");
    }
}

// Skips the game's GetTagById for the mod's own tag ids
internal static class ByUsageGetTagById
{
    static bool Prefix(ByUsagePieceList __instance, int id, ref Piece.UsageTagFlags __result)
    {
        bool run = !KyBuildCategory.IsCustomTagId(__instance, id);
        // Custom ids get -1, that is all flag bits set, and the game's method is skipped.
        if (!run)
            __result = (Piece.UsageTagFlags)(-1);
        if (CoreLog.Due("ByUsageGetTagById.Prefix", 5d))
            ModLog.Every("ByUsageGetTagById.Prefix", 5d, text: $"ByUsageGetTagById: id {id} - game runs={run}");
        return run;
    }
}

/// <summary>Refreshes the build palette after Hud.Awake, Hud.UpdateBuild (only when a refresh is due) and
/// Player.SetPlaceMode.</summary>
internal static class HudCategoryRefresh
{
    internal static IEnumerable<System.Reflection.MethodBase> Targets()
    {
        ModLog.Verbose("HudCategoryRefresh: targets Hud.Awake, Hud.UpdateBuild, Player.SetPlaceMode (custom " +
                       $"categories={KyBuildCategory.MaxCategory()})");
        yield return AccessTools.Method(typeof(Hud), "Awake");
        yield return AccessTools.Method(typeof(Hud), "UpdateBuild");      // the game's own refresh
        yield return AccessTools.Method(typeof(Player), "SetPlaceMode"); // a place-mode change also re-lists
    }

    static void Postfix(System.Reflection.MethodBase __originalMethod)
    {
        if (CoreLog.Due("HudCategoryRefresh.Postfix", 5d))
            ModLog.Every("HudCategoryRefresh.Postfix", 5d, text: $"HudCategoryRefresh: after {__originalMethod?.DeclaringType?.Name}.{__originalMethod?.Name}");
        // UpdateBuild runs often, so it refreshes only when a refresh is marked. Awake and
        // SetPlaceMode always refresh.
        if (__originalMethod.Name == "UpdateBuild")
            KyBuildCategory.RefreshIfNeeded();
        else
            KyBuildCategory.Refresh();
    }
}

/// <summary>Registers the mod commands after the game's terminal has set up its own.</summary>
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class TerminalInitCommands
{
    /// <summary>
    /// As a postfix this runs after InitTerminal, so the game's commands exist first.
    /// </summary>
    private static void Postfix() 
    {
        var added = KyCommands.RegisterAll();
        ModLog.Verbose($"TerminalInitCommands: {added} mod command(s) registered after the game's list");
    }
}

/// <summary>The mod's key-hint panels are built on the game's KeyHints at Start, take part in its UpdateHints,
/// and are redrawn after ZInput.Save stores new key bindings.</summary>
[HarmonyPatch(typeof(KeyHints), "Start")]
internal static class KeyHintsStart
{
    private static void Postfix(KeyHints __instance)
    {
        bool ready = KeyHintPanels.Start(__instance);
        ModLog.Verbose($"KeyHintsStart: KyKeyHints template ready={ready}");
    }
}

[HarmonyPatch(typeof(KeyHints), "UpdateHints")]
internal static class KeyHintsUpdate
{
    /// <summary>
    /// The returned value decides whether the game's UpdateHints runs.
    /// </summary>
    private static bool Prefix(KeyHints __instance)
    {
        bool run = KeyHintPanels.Update(__instance);
        if (CoreLog.Due(nameof(KeyHintsUpdate), 5d))
            ModLog.Every(nameof(KeyHintsUpdate), 5d, text: $"KeyHintsUpdate: game hints run={run}");
        return run;
    }
}

[HarmonyPatch(typeof(ZInput), "Save")]
internal static class ZInputSaveKeyHints
{
    private static void Postfix()
    {
        int redrawn = KyKeyHints.MarkAllDirty();
        ModLog.Verbose($"ZInputSaveKeyHints: key bindings saved - {redrawn} KyKeyHints panel(s) redrawn");
    }
}

/// <summary>Adds the mod's words to the game's localization after each SetupLanguage.</summary>
[HarmonyPatch(typeof(Localization), "SetupLanguage")]
internal static class LocalizationPatch
{
    private static void Postfix(Localization __instance, string language, bool __result)
    {
        int added = GameText.AddAll(__instance);
        ModLog.Verbose($"LocalizationPatch: SetupLanguage('{language}') loaded={__result} - {added} mod word(s) added after it");
    }
}

// Falls back to the mod's English words when the game's Localize(text) finds no translation
[HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string) })]
internal static class LocalizeMissingWord
{
    private static void Postfix(string text, ref string __result)
    {
        // Localize marks a missing word "[text]"
        bool missing = __result != null && __result.Length >= 3 && __result[0] == '[' && __result[__result.Length - 1] == ']';
        string fallback = null;
        // The brackets are stripped before lookup: "[abc]" looks up "abc". The length check leaves
        // at least one character. When nothing is found, __result stays as the game returned it.
        bool fromTable = missing && ModContexts.TryEnglish(__result.Substring(1, __result.Length - 2), out fallback);
        if (fromTable)
            __result = fallback;
        if (fromTable || CoreLog.Due(nameof(LocalizeMissingWord), 10d))
            ModLog.Every(nameof(LocalizeMissingWord), 10d, text: $"LocalizeMissingWord: '{text}' missing={missing}, from the mod's own table={fromTable}");
    }
}

/// <summary>Registers the added prefabs in the ZNetScene after its Awake.</summary>
[HarmonyPatch(typeof(ZNetScene), "Awake")]
internal static class ZNetSceneAwakePrefabs
{
    /// <summary>
    /// High priority runs this before postfixes of normal priority on ZNetScene.Awake, so the added
    /// prefabs are registered before those run.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.High)]
    static void Postfix(ZNetScene __instance)
    {
        int added = KyPrefabs.RegisterAll(__instance);
        ModLog.Verbose($"ZNetSceneAwakePrefabs: {added} added prefab(s) registered, scene prefabs={__instance.m_prefabs.Count}");
    }
}

/// <summary>Marks the game's own prefabs as available once an ObjectDB has been copied.</summary>
[HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
internal static class ObjectDBCopyVanilla
{
    /// <summary>
    /// Last priority runs this after the other postfixes on CopyOtherDB.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.Last)]
    static void Postfix(ObjectDB __instance)
    {
        bool vanillaAvailable = KyPrefabs.MarkVanillaAvailable();
        ModLog.Verbose("ObjectDBCopyVanilla: menu ObjectDB copied " +
                       $"(items={(__instance == null ? 0 : __instance.m_items.Count)}, instance is " +
                       $"ObjectDB.instance={ObjectDB.instance == __instance}) - vanilla available={vanillaAvailable}");
    }
}

/// <summary>Puts the contributions and the mod's status effects into the ObjectDB after its Awake.</summary>
[HarmonyPatch(typeof(ObjectDB), "Awake")]
internal static class ObjectDBAwakeItems
{
    /// <summary>
    /// Low priority runs this after normal-priority postfixes on ObjectDB.Awake.
    /// </summary>
    [HarmonyPriority(HarmonyLib.Priority.Low)]
    static void Postfix(ObjectDB __instance)
    {
        // world: true, so pieces are placed as well as items.
        int applied = ValheimItems.OnObjectDB(__instance, world: true);
        KyStatusEffects.PutInto(__instance);
        ModLog.Verbose($"ObjectDBAwakeItems: {applied} contribution(s) in ObjectDB ({__instance.m_items.Count} " +
                       $"items, {__instance.m_recipes.Count} recipes)");
    }
}
