using System;
using System.Linq;
using BepInEx;
using FenriRo.Common;
using FenriRo.Configuration;
using FenriRo.Core;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Features.Items.Contracts;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Presentation.Hub.Registration;

/// <summary>
/// The Settings tab and the Items pages. Settings is a view over the core mod's config entries.
/// The Items pages are one tab per kind - <c>KY-Items</c> (items and pieces) and <c>Materials</c>;
/// a kind with no prefabs hides its tab.
/// Entries come live from <see cref="KyItems"/>, so a prefab a mod adds later appears on the
/// next <see cref="KyItems.Changed"/>.
/// </summary>
internal static class KyItemsTab
{
    internal const string SettingsId = "settings";
    internal const string ItemsId = "ky-items";
    internal const string MaterialsId = "ky-materials";
    private const int ItemsOrder = 10;       // after core Settings (order 0)
    private const int MaterialsOrder = 11;

    /// <summary>
    /// The List/Grid view, persisted through <see cref="ModSettings.KyItemsView"/>.
    /// </summary>
    internal static bool Grid => ModSettings.KyItemsView != null && ModSettings.KyItemsView.Value == ItemsView.Grid;

    internal static bool Init()
    {
        // The Settings builder reads the core config each time the page is built, so it always
        // lists the current entries.
        KyTab settings = KyHub.AddTab("com.kydldev.FenriRo", SettingsId, "Settings", () => KyHub.ConfigEntries(Bootstrap.Plugin.Instance.Config), 0);
        // Unsubscribing first means a repeated Init still leaves one handler, not one Sync per
        // call.
        KyItems.Changed -= Sync;
        KyItems.Changed += Sync;
        // Run once now so prefabs registered before Init get their tabs.
        Sync();
        ModLog.Verbose("KyItemsTab: Settings tab " + (settings != null ? "registered" : "FAILED") + ", following KyItems.Changed");
        return settings != null;
    }

    /// <summary>One tab per kind when that kind has prefabs, removed at once when it has none.</summary>
    private static void Sync()
    {
        if (CoreLog.Due("KyItemsTab.Sync"))
            ModLog.Every("KyItemsTab.Sync", "KyItemsTab.Sync()");
        // The two predicates are exact complements, so every entry lands in exactly one tab.
        SyncTab(ItemsId, "KY-Items", ItemsOrder, e => e.Kind != KyKind.Material);
        SyncTab(MaterialsId, "Materials", MaterialsOrder, e => e.Kind == KyKind.Material);
    }

    private static void SyncTab(string id, string title, int order, Func<KyEntry, bool> wanted)
    {
        // Counted afresh on each change, so a kind that drops to zero prefabs loses its tab on the
        // same Sync.
        int count = KyItems.All.Count(wanted);
        if (count > 0)
            KyHub.AddTab("com.kydldev.FenriRo", id, title, () => Build(wanted, id), order);
        else
            KyHub.RemoveTab("com.kydldev.FenriRo", id);
        ModLog.Verbose("KyItemsTab: " + (count > 0 ? $"{title} tab shown ({count} prefab(s))" : "no entries, " + title + " tab hidden"));
        // Only a shown tab is refreshed, which rebuilds its page with the new entries.
        if (count > 0) HubHost.Refresh("com.kydldev.FenriRo", id);
    }

    private static VisualElement Build(Func<KyEntry, bool> wanted, string id)
    {
        var page = new VisualElement { name = "fensaro-kyitems-page" };
        page.style.flexShrink = 0f;       // keep the natural height so the pane scrolls
        var entries = KyItems.All.Where(wanted)
            .Where(e => string.IsNullOrEmpty(ModFilter) || e.ModGuid == ModFilter).ToList();
        // Falls back to the guid when the mod name is empty. Two mods with the same name merge
        // into one group.
        var groups = entries.GroupBy(e => string.IsNullOrEmpty(e.ModName) ? e.ModGuid : e.ModName).ToList();
        bool grid = Grid;
        // The counts cover only the entries left after filtering.
        page.Add(Header(UiControls.Note(entries.Count + " prefab(s) of " + groups.Count + " source(s). " +
            (id == MaterialsId
                ? "Ingredients, gatherables and world deposits the FensaroDev mods contribute."
                : "Items and pieces the FensaroDev mods contribute; pieces in the 'KY-Items' build category are included.")), grid, id));
        foreach (var group in groups)
        {
            page.Add(UiControls.Heading(group.Key));
            if (grid)
                page.Add(ItemGridView.Build(group.Select(Card).ToList()));
            else
                foreach (var e in group)
                    page.Add(Row(e));
        }
        // Run after every child is added so the scaling reaches all of them.
        ConfigPage.ScaleFonts(page);
        ModLog.Verbose($"KyItemsTab: {id} page built ({(grid ? "grid" : "list")}), {entries.Count} prefab(s) in {groups.Count} " + "group(s)");
        return page;
    }

    /// <summary>Rebuild a page on demand (host refresh); an unknown id gets the items page.</summary>
    internal static VisualElement BuildPage(string id)
    {
        if (CoreLog.On) ModLog.Verbose("KyItemsTab.BuildPage(id=" + CoreLog.Shown(id) + ")");
        // These predicates must stay identical to the ones in Sync, or a refreshed page shows
        // different entries than its tab counted.
        return id == MaterialsId
            ? Build(e => e.Kind == KyKind.Material, id)
            : Build(e => e.Kind != KyKind.Material, id);
    }

    /// <summary>Flip List/Grid and rebuild both tabs; returns the new view.</summary>
    internal static bool ToggleView()
    {
        // Without the config entry nothing changes, and the result reads as List.
        if (ModSettings.KyItemsView == null)
        {
            if (CoreLog.Due("KyItemsTab.ToggleView:92"))
                ModLog.Every("KyItemsTab.ToggleView:92", "KyItemsTab.ToggleView: returns false (line 92)");
            return false;
        }
        ModSettings.KyItemsView.Value = Grid ? ItemsView.List : ItemsView.Grid;
        ModLog.Info($"KyItemsTab: view {ModSettings.KyItemsView.Value}");
        // Both tabs share one view setting, so both must be rebuilt.
        HubHost.Refresh("com.kydldev.FenriRo", ItemsId);
        HubHost.Refresh("com.kydldev.FenriRo", MaterialsId);
        // Read back from the setting rather than inverted locally.
        bool result = Grid;
        if (CoreLog.Due("KyItemsTab.ToggleView:97"))
            ModLog.Every("KyItemsTab.ToggleView:97", $"KyItemsTab.ToggleView: returns {CoreLog.Shown(result)} (line 97)");
        return result;
    }

    /// <summary>The page head: the note text with the List/Grid pill pinned right.</summary>
    private static VisualElement Header(VisualElement note, bool grid, string id)
    {
        if (CoreLog.Due("KyItemsTab.Header"))
            ModLog.Every("KyItemsTab.Header", $"KyItemsTab.Header(note={CoreLog.Shown(note)}, grid={CoreLog.Shown(grid)}, id={CoreLog.Shown(id)})");
        var row = new VisualElement { name = "fensaro-kyitems-header", style = { flexDirection = FlexDirection.Row, alignItems = Align.FlexStart, flexShrink = 0 } };
        note.style.flexGrow = 1f;
        note.style.flexShrink = 1f;      // a long note NARROWS rather than getting clipped at the pane edge
        row.Add(note);
        // The label names the view the click switches to, not the current one.
        var toggle = UiControls.Button(grid ? "List view" : "Grid view", () => ToggleView());
        toggle.name = "fensaro-kyitems-view";
        // The pill keeps its width; only the note gives way.
        toggle.style.flexShrink = 0f;
        toggle.style.marginLeft = 12f;
        row.Add(toggle);
        if (CoreLog.Due("KyItemsTab.Header:112"))
            ModLog.Every("KyItemsTab.Header:112", $"KyItemsTab.Header: returns {CoreLog.Shown(row)} (line 112)");
        return row;
    }
    /// <summary>The grid-mode tile for one entry.</summary>
    private static ItemCard Card(KyEntry entry)
    {
        // A per-EXECUTION heartbeat, not an entry log: Build maps this over every item on each rebuild.
        if (CoreLog.On) ModLog.Verbose("KyItemsTab.Card(entry=" + CoreLog.Shown(entry) + ")");
        ItemCard result = new ItemCard { Title = entry.DisplayName, Subtitle = entry.Prefab, Icon = entry.Icon };
        if (CoreLog.On) ModLog.Verbose("KyItemsTab.Card: returns " + CoreLog.Shown(result) + " (line 118)");
        return result;
    }

    /// <summary>The list-mode row: icon + name + kind/id.</summary>
    private static VisualElement Row(KyEntry entry)
    {
        // Per-row heartbeat: Build maps Row over every item on each rebuild.
        if (CoreLog.Due("KyItemsTab.Row"))
            ModLog.Every("KyItemsTab.Row", "KyItemsTab.Row(entry=" + CoreLog.Shown(entry) + ")");
        var item = new VisualElement
        {
            style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0, marginTop = 2f, marginBottom = 2f }
        };
        var icon = new VisualElement { pickingMode = PickingMode.Ignore };
        icon.style.width = 28f;
        icon.style.height = 28f;
        icon.style.flexShrink = 0f;
        icon.style.marginRight = 8f;
        // With no icon the 28x28 box stays empty, so names remain aligned.
        if (entry.Icon != null)
            icon.style.backgroundImage = new StyleBackground(entry.Icon);
        item.Add(icon);
        var name = UiKit.Label(entry.DisplayName, 24f, UiKit.NameColor);
        name.style.flexGrow = 1f;
        name.style.whiteSpace = WhiteSpace.NoWrap;
        item.Add(name);
        // Shows the prefab name when the entry has no id.
        item.Add(UiKit.Label($"{entry.Kind}  {(string.IsNullOrEmpty(entry.Id) ? entry.Prefab : entry.Id)}", 18f, UiKit.TextDim));
        if (CoreLog.Due("KyItemsTab.Row:134"))
            ModLog.Every("KyItemsTab.Row:134", $"KyItemsTab.Row: returns {CoreLog.Shown(item)} (line 134)");
        return item;
    }

    /// <summary>Source mod filter for the page: a mod guid (string.Empty = every mod, default).</summary>
    internal static string ModFilter = string.Empty;
}
