/*
 * Harmony patches tie the item, network message and skill registries into the game at fixed
 * points. After each ObjectDB.CopyOtherDB the item contributions and then the status effects are
 * added, and each ZNet.Awake registers the mod's network messages. The skill patches only fill in
 * answers the stock code left false or null, and the Localize prefix rewrites only texts holding a
 * custom skill token. The last class watches the unlock message queue, can hide descriptions
 * outside a given set, and logs each queued message with state gathered by reflection.
 */
using System.Linq;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Items.Contracts;
using FenriRo.Integrations.Valheim;

namespace FenriRo.Integrations.Harmony
{
    // KyItems: the item contributions are added to the ObjectDB at the end of each CopyOtherDB,
    // followed by the status effects.
    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    internal static class ObjectDBCopyItems
    {
        /// <summary>
        /// Low priority makes this postfix run after higher-priority postfixes on the same method,
        /// so entries they add are already present.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        static void Postfix(ObjectDB __instance)
        {
            int added = ValheimItems.OnObjectDB(__instance, false);
            // Status effects go in after the items, in this order on every call.
            KyStatusEffects.PutInto(__instance);
            ModLog.Verbose($"ObjectDBCopyItems: {added} item contribution(s) in the menu ObjectDB ({__instance.m_items.Count} items)");
        }
    }

    // Mod network messages are registered when ZNet awakes.
    [HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakeRpcs
    {
        static void Postfix()
        {
            // Runs on every ZNet.Awake, so registration repeats for each new ZNet instance.
            int registered = KyRpc.RegisterAll();
            ModLog.Verbose($"ZNetAwakeRpcs: {registered} mod network message(s) registered for this session (server={KyRpc.IsServer})");
        }
    }

    // KySkills: custom skills are not in the game's own catalogue, so the validity check is
    // given an answer here instead.
    [HarmonyPatch(typeof(Skills), "IsSkillValid")]
    internal static class SkillsIsValid
    {
        static void Postfix(Skills.SkillType type, ref bool __result)
        {
            // Only a false result is changed; a valid stock skill is never made invalid.
            if (!__result && KySkills.IsCustom(type)) __result = true;
            if (CoreLog.Due("SkillsIsValid", 5.0))
                ModLog.Every("SkillsIsValid", 5.0, $"SkillsIsValid: {(int)type} -> {__result}");
        }
    }

    // KySkills: the stock lookup returns null for a value outside the catalogue. Answer with our own
    // definition for those values instead.
    [HarmonyPatch(typeof(Skills), "GetSkillDef")]
    internal static class SkillsGetDef
    {
        static void Postfix(Skills.SkillType type, ref Skills.SkillDef __result)
        {
            // A non-null stock definition is kept; KySkills.Def is asked only when the game found
            // none, and its answer may itself be null.
            if (__result == null) __result = KySkills.Def(type);
            if (CoreLog.Due("SkillsGetDef", 5.0))
                ModLog.Every("SkillsGetDef", 5.0, $"SkillsGetDef: {(int)type} -> {(__result == null ? "<none>" : "found")}");
        }
    }

    // KySkills: a text holding a custom skill's token is made safe before the game localizes it.
    // Everything else reads as the game wrote it.
    [HarmonyPatch(typeof(Localization), nameof(Localization.Localize), new System.Type[] { typeof(string) })]
    internal static class LocalizeSkillNumbers
    {
        static void Prefix(ref string text)
        {
            // The ordinal IndexOf test leaves every text without "$skill_-", and null, exactly as
            // passed in.
            if (text == null || text.IndexOf("$skill_-", System.StringComparison.Ordinal) < 0)
            {
                if (CoreLog.Due("LocalizeSkillNumbers", 10.0))
                    ModLog.Every("LocalizeSkillNumbers", 10.0, $"LocalizeSkillNumbers: unchanged (text null: {text == null})");
                return;
            }
            string before = text;
            text = KySkillRules.SafeSkillText(text);
            ModLog.Verbose($"LocalizeSkillNumbers: '{before}' -> '{text}'");
        }
    }

    /// <summary>
    /// Records and can filter MessageHud.QueueUnlockMsg calls; the lock on Seen guards both the
    /// history list and the filter set.
    /// </summary>
    [HarmonyPatch(typeof(MessageHud), nameof(MessageHud.QueueUnlockMsg))]
    internal static class UnlockQueueRecorder
    {
        /// <summary>
        /// Rolling history of "topic: description" strings, capped at 200 by dropping the oldest.
        /// </summary>
        static readonly System.Collections.Generic.List<string> Seen = new System.Collections.Generic.List<string>();
        internal static int Count { get; private set; }
        /// <summary>
        /// Joins at most the last 12 entries; with 30 recorded it skips the first 18.
        /// </summary>
        internal static string Recent
        {
            get
            {
                lock (Seen) return string.Join(" | ", System.Linq.Enumerable.Skip(Seen, System.Math.Max(0, Seen.Count - 12)));
            }
        }
        // only: when set, only listed descriptions reach the unlock queue.
        static System.Collections.Generic.HashSet<string> only;
        /// <summary>
        /// Counts calls the prefix blocked because the description was not in the filter.
        /// </summary>
        internal static int VanillaHidden { get; private set; }
        internal static void OnlyShow(System.Collections.Generic.HashSet<string> names)
        {
            lock (Seen) only = names;
            ModLog.Info($"UnlockQueueRecorder.OnlyShow: {names.Count} name(s)");
        }
        /// <summary>
        /// Returning false makes Harmony skip QueueUnlockMsg; with no filter set every description
        /// passes.
        /// </summary>
        static bool Prefix(string description)
        {
            ModLog.Every("UnlockQueueRecorder.Prefix", 2.0, $"UnlockQueueRecorder.Prefix: {description}");
            bool keep;
            lock (Seen) keep = only == null || only.Contains(description);
            if (!keep) VanillaHidden++;
            ModLog.Every("UnlockQueueRecorder.Prefix.Return", 2.0, $"UnlockQueueRecorder.Prefix returns {keep}");
            return keep;
        }
        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original, so the filter is
        /// checked again and blocked descriptions neither raise Count nor enter the history.
        /// </summary>
        static void Postfix(string topic, string description, bool __runOriginal)
        {
            ModLog.Every("UnlockQueueRecorder.Postfix", 2.0, $"UnlockQueueRecorder.Postfix: {description}");
            lock (Seen)
            {
                if (only != null && !only.Contains(description))
                {
                    ModLog.Every("UnlockQueueRecorder.Postfix.Skip", 2.0, $"UnlockQueueRecorder.Postfix skips {description}");
                    return;
                }
            }
            Count++;
            // -1 means the queue field or the HUD instance was not found, -2 that reading it
            // threw.
            int left = -1;
            try
            {
                var f = typeof(MessageHud).GetField("m_unlockMsgQueue", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (f != null && MessageHud.instance != null && f.GetValue(MessageHud.instance) is System.Collections.ICollection c) left = c.Count;
            }
            catch (System.Exception) { left = -2; }
            // Reads an unlock-message setting from a type in another loaded assembly by name;
            // stays "n/a" when that type or property is absent.
            string sd = "n/a";
            try
            {
                var t = System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("ServerDevcommands.Settings", false)).FirstOrDefault(x => x != null);
                var p = t?.GetProperty("DisableUnlockMessages", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
                if (p != null) sd = p.GetValue(null, null).ToString();
            }
            catch (System.Exception) { sd = "error"; }
            // Reads two flags from types in other loaded assemblies, printing "?" for each one not
            // found and "error" if reflection throws.
            string lab;
            try
            {
                var rules = System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("DrakesTestLab.Bootstrap.TestRules", false)).FirstOrDefault(x => x != null);
                var disc = System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("DrakesTestLab.Bootstrap.Discovery", false)).FirstOrDefault(x => x != null);
                const System.Reflection.BindingFlags sf = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
                lab = $"hide={rules?.GetField("HideUnlockPopups", sf)?.GetValue(null) ?? "?"} quiet={disc?.GetProperty("Quiet", sf)?.GetValue(null, null) ?? "?"}";
            }
            catch (System.Exception) { lab = "error"; }
            ModLog.Info($"UnlockQueued #{Count} lab({lab}) original ran={__runOriginal} sdDisable={sd} t={UnityEngine.Time.realtimeSinceStartup:F1} '{topic}: {description}' queue now {left}");
            lock (Seen) { Seen.Add($"{topic}: {description}"); if (Seen.Count > 200) Seen.RemoveAt(0); }
        }
    }
}
