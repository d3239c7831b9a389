/*
 * Checks collected item entries for text and pictures that would look broken in game and writes
 * each problem to the error log. Check walks the entries, skipping materials and entries with no
 * prefab object. CheckEntry tests the localized name, the localized description and the icon
 * through BadText and BadIcon. A dictionary shared across one Check call catches the same picture
 * name used twice by one mod. The static Reported set lets each prefab-and-aspect pair reach the
 * log only once per process, while it is still counted every time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using FenriRo.Common;
using FenriRo.Features.Items.Contracts;

namespace FenriRo.Features.Items.Infrastructure
{
    // KyItems: can an entry look like a real item - text and picture? A name or hover that shows
    // "$item_..." or "[...]", or a missing, tiny, logo or reused picture, would reach players unnoticed;
    // this puts each one into the game's error log once, with the mod's name and the prefab,
    // so a broken entry shows in the file instead. Judges by how something looks.
    internal static class ItemLookGuard
    {
        /// <summary>
        /// Sprites whose shorter side is under this many pixels count as too small.
        /// </summary>
        const float MinIconPx = 64f;

        internal static bool BadText(string shown, string token)
        {
            // Example: token "$item_axe" localized to "item_axe" equals the token without its "$"
            // and is flagged, as is any text still holding "$" or opening with "[".
            bool bad = string.IsNullOrWhiteSpace(shown) || shown.StartsWith("[", StringComparison.Ordinal)
                || shown.Contains("$") || (!string.IsNullOrEmpty(token) && token.StartsWith("$", StringComparison.Ordinal)
                    && string.Equals(shown, token.TrimStart('$'), StringComparison.OrdinalIgnoreCase));
            ModLog.Verbose($"ItemLookGuard.BadText: shown='{shown}', token='{token}' -> {bad}");
            return bad;
        }

        internal static bool BadIcon(Sprite icon)
        {
            if (icon == null) { ModLog.Verbose("ItemLookGuard.BadIcon: no icon -> true"); return true; }
            // Texture and sprite names are joined and lowered, so "Logo" or "BANNER" in either
            // name is caught.
            string t = ((icon.texture != null ? icon.texture.name : "") + " " + icon.name).ToLowerInvariant();
            bool bad = Mathf.Min(icon.rect.width, icon.rect.height) < MinIconPx
                || t.Contains("logo") || t.Contains("banner");
            ModLog.Verbose($"ItemLookGuard.BadIcon: icon {icon.name} {icon.rect.width}x{icon.rect.height} -> {bad}");
            return bad;
        }

        // given every collected entry, looks at the result and returns the number of problems
        internal static int Check(IReadOnlyList<KyEntry> entries)
        {
            var loc = Localization.instance;
            if (loc == null || entries == null)
            {
                ModLog.Verbose("ItemLookGuard.Check: no Localization or no entries yet - nothing checked");
                return 0;
            }
            int problems = 0;
            // Maps mod guid plus icon name to the first prefab seen with that picture; it lives
            // only for this call.
            var picById = new Dictionary<string, string>();
            foreach (var e in entries)
            {
                if (e.Kind == KyKind.Material || e.PrefabObject == null) continue;
                problems += CheckEntry(loc, e, picById);
            }
            ModLog.Verbose($"ItemLookGuard.Check: {entries.Count} entr(ies) looked at, {problems} problem(s)");
            return problems;
        }

        static int CheckEntry(Localization loc, KyEntry e, Dictionary<string, string> iconOwner)
        {
            int p = 0;
            string nameToken = e.NameToken ?? "";
            string descToken = "";
            var itemDrop = e.PrefabObject.GetComponent<ItemDrop>();
            var piece = e.PrefabObject.GetComponent<Piece>();
            // The description token comes from the item data when the prefab has an ItemDrop, else
            // from the Piece; with neither it stays empty and the description is not checked.
            if (itemDrop != null) descToken = itemDrop.m_itemData.m_shared.m_description;
            else if (piece != null) descToken = piece.m_description;

            if (BadText(loc.Localize(nameToken), nameToken))
                p += Report(e, "name", $"shows '{loc.Localize(nameToken)}' (token {nameToken})");
            if (!string.IsNullOrEmpty(descToken) && BadText(loc.Localize(descToken), descToken))
                p += Report(e, "description", $"shows '{loc.Localize(descToken)}' (token {descToken})");
            // A bad icon ends the entry here, so the reuse test below only ever sees a non-null
            // icon.
            if (BadIcon(e.Icon))
            {
                p += Report(e, "icon", $"is missing, under {MinIconPx} px or a logo");
                ModLog.Verbose($"ItemLookGuard.CheckEntry: {e.Prefab} {p} problem(s) (icon)");
                return p;
            }
            // Pictures are told apart by sprite name within one mod; the same name under two mod
            // guids is not a reuse.
            string picKey = e.ModGuid + "|" + e.Icon.name;
            if (iconOwner.TryGetValue(picKey, out string owner))
                p += Report(e, "icon", $"is the same picture ({e.Icon.name}) as {owner}");
            else iconOwner[picKey] = e.Prefab;
            ModLog.Verbose($"ItemLookGuard.CheckEntry: {e.Prefab} {p} problem(s)");
            return p;
        }

        /// <summary>
        /// Lives for the whole process, so a later Check does not log the same prefab and aspect
        /// again.
        /// </summary>
        static readonly HashSet<string> Reported = new HashSet<string>();
        static int Report(KyEntry e, string what, string detail)
        {
            string id = e.Prefab + "|" + what;
            // A repeat still returns 1, so the problem count stays the same on every Check while
            // the log holds the problem once.
            if (!Reported.Add(id))
            {
                ModLog.Verbose($"ItemLookGuard.Report: {id} was already reported");
                return 1;
            }
            ModLog.Error($"ItemLookGuard: {e.ModName} / {e.Prefab}: the {what} {detail} - a player would see this");
            return 1;
        }
    }
}
