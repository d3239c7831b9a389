/*
 * Checks what the plug-in adds to the game's own screens in the shared game. This covers its build
 * category and tab, the tab row layout, key hints for a held mod item, the log line for a queued
 * unlock message, and icon rendering. Each test changes live game objects, such as the player's
 * known recipes, the equipped item or the message queue. Each finally block undoes the change so
 * later tests see the game as before.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FenriRo.Common;
using FenriRo.Features.Items.Contracts;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FenriRo.Tests.Game.Jobs
{
    /// <summary>Jobs 13, 14, 19, 36 and 43: what the plug-in joins into the game's own screens.</summary>
    [Collection("game")]
    public sealed class GameScreenTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void The_KY_Items_category_has_its_own_tab_and_lists_the_example_piece_also_by_usage()
        {
            Piece.PieceCategory category = KyItems.Category.Value;
            // The category value lies past the game's Max and is not All, yet the enum itself must
            // now list it under the name KY-Items.
            Assert.True(category > Piece.PieceCategory.Max && category != Piece.PieceCategory.All);
            Assert.Contains(category, Enum.GetValues(typeof(Piece.PieceCategory)).Cast<Piece.PieceCategory>());
            Assert.Contains("KY-Items", Enum.GetNames(typeof(Piece.PieceCategory)));

            Player player = Player.m_localPlayer;
            PieceTable table = player.m_buildPieces;
            // The category's label is found in m_categoryLabels at the same index as the category
            // in m_categories.
            Assert.Equal("$fenriro_cat_ky_items", table.m_categoryLabels[table.m_categories.IndexOf(category)]);
            // Tabs are indexed by the category's number, so the tab array must have grown to reach
            // the new value.
            GameObject tab = Hud.instance.m_pieceCategoryTabs[(int)category];
            Assert.True(tab.activeSelf);
            // Sharing the first tab's parent puts the new tab in the same container as the game's
            // own tabs.
            Assert.Same(Hud.instance.m_pieceCategoryTabs[0].transform.parent, tab.transform.parent);
            // Job 43: the name a mod is given is the one the tab reads.
            Assert.Equal(KyCategory.For("ExampleWall"), tab.GetComponentInChildren<TMP_Text>(true).text);

            Piece wall = KyPrefabs.Get("ExampleWall").GetComponent<Piece>();
            // Knowing the wall's recipe makes the update below list it as available; the finally
            // block removes it and updates again to restore the player's list.
            player.m_knownRecipes.Add(wall.m_name);
            try
            {
                player.UpdateAvailablePiecesList();
                Assert.Equal(new[] { wall }, table.m_availablePiecesByCategory[(int)category]);
                ByUsagePieceList byUsage = new ByUsagePieceList();
                byUsage.UpdateAvailableTags(table);
                // The new tag is expected last in the by-usage list, so the last index is the one
                // checked.
                int index = byUsage.m_availableTags.Count - 1;
                List<Piece> listed = new List<Piece>();
                byUsage.GetAvailablePiecesWithTag(byUsage.m_availableTags[index], table, listed);
                Assert.Equal(new[] { wall }, listed);
                Assert.Equal("KY-Items", Localization.instance.Localize(byUsage.GetTagDisplayName(index)));
            }
            finally
            {
                player.m_knownRecipes.Remove(wall.m_name);
                player.UpdateAvailablePiecesList();
            }
        }

        [Fact]
        public void The_shown_build_tabs_sit_side_by_side_in_one_row_with_KY_Items_last()
        {
            PieceTable table = Player.m_localPlayer.m_buildPieces;
            Assert.Equal(KyItems.Category.Value, table.m_categories.Last());
            Vector2[] at = table.m_categories
                .Select(c => ((RectTransform)Hud.instance.m_pieceCategoryTabs[(int)c].transform).anchoredPosition).ToArray();
            for (int i = 1; i < at.Length; i++)
            {
                // Every tab shares the first tab's height and lies to the right of the one before
                // it, in category order.
                Assert.Equal(at[0].y, at[i].y);
                Assert.True(at[i].x > at[i - 1].x, "tab " + i + " is not right of tab " + (i - 1));
            }
        }

        [Fact]
        public void A_held_mod_item_shows_its_key_hint_rows_instead_of_the_games()
        {
            GameObject item = new GameObject("FenriRoTests_HintItem");
            ItemDrop.ItemData data = item.AddComponent<ItemDrop>().m_itemData;
            data.m_dropPrefab = item;
            // Two hint rows for the item's prefab name: Use with plain text, and Attack with a
            // localisation token that should show as Resin.
            Assert.True(KyKeyHints.Add(item.name, new KyKeyHint { Button = "Use", Hint = "Polish it" }, new KyKeyHint { Button = "Attack", Hint = "$item_resin" }));
            Player player = Player.m_localPlayer;
            ItemDrop.ItemData hammer = player.GetCurrentWeapon();
            KeyHints hints = KeyHints.instance;
            try
            {
                player.EquipItem(data);
                // Waiting 0.1 s gives the hint panel frames to react to the equip.
                _game.Type("wait 0.1");
                GameObject panel = hints.transform.Find("FenriRo_KeyHints_" + item.name).gameObject;
                Assert.True(panel.activeSelf);
                Assert.False(hints.m_combatHints.activeSelf || hints.m_buildHints.activeSelf);
                // The rows read key, text, key, text: the bindings for Use and Attack show as E
                // and Mouse 1, and the token is localised.
                Assert.Equal(new[] { "E", "Polish it", "Mouse 1", "Resin" },
                    panel.GetComponent<UIInputHint>().m_mouseKeyboardHint.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
                ZInput.instance.Save();
                // Saving the input bindings must mark the item's hint entry dirty.
                Assert.True(KyKeyHints.For(item.name).Dirty);
            }
            finally
            {
                // Re-equips the weapon held at the start, the hammer, so the game's own build
                // hints show again, which is checked after cleanup.
                player.EquipItem(hammer);
                _game.Type("wait 0.1");
                Object.Destroy(item);
            }
            Assert.True(hints.m_buildHints.activeSelf);
        }

        [Fact]
        public void An_unlock_message_is_logged_with_its_number_and_the_queue()
        {
            Queue<MessageHud.UnlockMsg> queue = MessageHud.instance.m_unlockMsgQueue;
            List<MessageHud.UnlockMsg> before = queue.ToList();
            try
            {
                string log = _game.LogOf(() => MessageHud.instance.QueueUnlockMsg(null, "$msg_newpiece", "$example_wall"));
                // The message must be logged with its number and a queue length one more than
                // before the call.
                Assert.Matches(new Regex(@"\[Info:FenriRo\] .*UnlockQueued #\d+ lab\(hide=\? quiet=\?\) original ran=True sdDisable=n/a t=\S+ '\$msg_newpiece: \$example_wall' queue now " + (before.Count + 1)), log);
            }
            finally
            {
                // Clearing and then re-enqueuing the saved list restores the queue with its
                // original order.
                queue.Clear();
                before.ForEach(queue.Enqueue);
            }
        }

        [Fact]
        public void An_icon_is_a_sprite_named_after_the_object_of_the_size_asked_and_a_meshless_object_gets_none()
        {
            GameObject gem = new GameObject("FenriRoTests_Gem");
            // An empty mesh is enough for the object to count as having one; the second object has
            // no mesh filter and must give null.
            gem.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            gem.AddComponent<MeshRenderer>();
            GameObject empty = new GameObject("FenriRoTests_Empty");
            try
            {
                Sprite icon = KyIcons.Render(new KyIconRequest(gem) { Width = 64, Height = 32, Rotation = KyIcons.Isometric });
                Assert.Equal("FenriRoTests_Gem_icon", icon.name);
                // The sprite covers exactly the 64 by 32 asked for, starting at 0,0.
                Assert.Equal(new Rect(0, 0, 64, 32), icon.rect);
                Assert.Null(KyIcons.Render(empty));
            }
            finally
            {
                Object.Destroy(gem);
                Object.Destroy(empty);
            }
        }
    }
}
