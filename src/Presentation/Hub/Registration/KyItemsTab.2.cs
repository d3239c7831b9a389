using System.Collections.Generic;
using System.Linq;
using FenriRo.Common;
using FenriRo.Features.Hub.Contracts;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Features.Items.Contracts;
using FenriRo.Presentation.Hub.Pages;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Presentation.Hub.Registration
{
    // The hub's own tabs: the mod Settings registered at hub Init, and a "KY-Items"
    // catalogue of the prefabs the suite's mods contributed. The items tab is created
    // when the first entry arrives, dropped if every entry is withdrawn, and rebuilt
    // on change, so it exists exactly when it has something to show.
    internal static class KyItemsTab
    {
        internal const string SettingsId = "settings";
        internal const string ItemsId = "ky-items";

        private const int ItemsOrder = 10;

        // Registers the mod's Settings tab and starts following KyItems.
        internal static bool Init()
        {
            // The page is built from the live plugin config each time the factory runs, so it
            // reflects current values rather than those at Init.
            KyTab tab = KyHub.AddTab("com.kydldev.FenriRo", SettingsId, "Settings",
                () => KyHub.ConfigEntries(Bootstrap.Plugin.Instance.Config));
            // Unsubscribing first keeps a repeated Init from attaching Sync twice and rebuilding
            // the tab once per subscription.
            KyItems.Changed -= Sync;
            KyItems.Changed += Sync;
            // Runs once now so entries contributed before Init still produce the items tab.
            Sync();
            ModLog.Verbose("KyItemsTab: Settings tab " + (tab != null ? "registered" : "FAILED") + ", following KyItems.Changed");
            return tab != null;
        }

        // Registers the KY-Items tab while entries exist, removes it when none do,
        // and asks the host to rebuild whichever is under it.
        private static void Sync()
        {
            bool any = KyItems.All.Count > 0;
            if (any)
            {
                // AddTab is called on every change while entries exist, so repeated calls with the
                // same id are expected to be accepted by the hub.
                KyHub.AddTab("com.kydldev.FenriRo", ItemsId, "KY-Items", Build, ItemsOrder);
            }
            else
            {
                KyHub.RemoveTab("com.kydldev.FenriRo", ItemsId);
            }
            ModLog.Verbose("KyItemsTab: " + (any ? "KY-Items tab shown (" + KyItems.All.Count + " prefab(s))" : "no entries, KY-Items tab hidden"));
            // Refresh is skipped once the tab is removed, since there is no page left to rebuild.
            if (any)
            {
                HubHost.Refresh("com.kydldev.FenriRo", ItemsId);
            }
        }

        // The catalogue page, entries grouped under their source mod.
        private static VisualElement Build()
        {
            VisualElement page = new VisualElement { name = "fensaro-kyitems-page" };
            page.style.flexShrink = 0f;

            // Entries with no mod name fall back to their GUID, so two mods with the same display
            // name share one heading and an unnamed mod still gets one.
            List<IGrouping<string, KyEntry>> groups = KyItems.All
                .GroupBy(e => string.IsNullOrEmpty(e.ModName) ? e.ModGuid : e.ModName)
                .ToList();
            page.Add(UiControls.Note(KyItems.All.Count + " prefab(s) of " + groups.Count +
                " source(s). Items and pieces the FensaroDev mods contribute; pieces in the 'KY-Items' build category are included."));
            foreach (IGrouping<string, KyEntry> group in groups)
            {
                page.Add(UiControls.Heading(group.Key));
                foreach (KyEntry entry in group)
                {
                    page.Add(Row(entry));
                }
            }
            // Scaling runs after every row is added so the whole page, headings and rows alike, is
            // covered.
            ConfigPage.ScaleFonts(page);
            ModLog.Verbose("KyItemsTab: page built, " + KyItems.All.Count + " prefab(s) in " + groups.Count + " group(s)");
            return page;
        }

        // One entry: the captured icon (blank when it could not be read), the display
        // name, and the prefab it key-resolves to.
        private static VisualElement Row(KyEntry entry)
        {
            VisualElement row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    flexShrink = 0f,
                    marginTop = 2f,
                    marginBottom = 2f,
                },
            };
            VisualElement icon = new VisualElement { pickingMode = PickingMode.Ignore };
            icon.style.width = 28f;
            icon.style.height = 28f;
            icon.style.flexShrink = 0f;
            icon.style.marginRight = 8f;
            if (entry.Icon != null)
            {
                // With no icon the 28-pixel box stays in place but blank, keeping names aligned
                // across rows.
                icon.style.backgroundImage = new StyleBackground(entry.Icon);
            }
            row.Add(icon);

            Label name = UiKit.Label(entry.DisplayName, 24f, UiKit.NameColor);
            name.style.flexGrow = 1f;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            row.Add(name);
            // The Id is preferred over the prefab name; an empty Id falls back to the prefab.
            row.Add(UiKit.Label(entry.Kind + "  " + (string.IsNullOrEmpty(entry.Id) ? entry.Prefab : entry.Id),
                18f, UiKit.TextDim));
            return row;
        }
    }
}
