/*
 * Checks how contributed items, pieces and prefabs reach the game. After Fresh.Wake makes ObjectDB
 * or ZNetScene wake again, the example mod's contributions must be in the new instance. Rejections
 * and name clashes are checked three ways: the returned result, a warning in the captured log, and
 * the item not being findable. The look guard test adds a piece whose word the game cannot resolve
 * and expects an error line on the next ObjectDB wake. Tests that change the Hammer's piece table
 * or add prefabs undo this in finally, so later tests in the shared game see the table as it was.
 */
using System.Linq;
using FenriRo.Common;
using FenriRo.Features.Items.Contracts;
using FenriRo.Tests.Game;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace FenriRo.Tests.Integration
{
    /// <summary>Jobs 33-35: contributions, the look guard and prefabs, through the game's patches.</summary>
    [Collection("game")]
    public sealed class ItemsTests
    {
        private readonly TheGame _game = TheGame.Instance;

        [Fact]
        public void A_contributed_item_and_its_recipe_land_in_the_ObjectDB_when_it_wakes()
        {
            // Fresh.VanillaItems seeds the waking ObjectDB, and the callback runs against that new
            // instance.
            Fresh.Wake<ObjectDB>(Fresh.VanillaItems, db =>
            {
                GameObject gem = db.GetItemPrefab("ExampleGem");
                // Single with a predicate fails if the recipe is missing or appears more than
                // once.
                Recipe recipe = Assert.Single(db.m_recipes, r => r.name == "Recipe_ExampleGem");
                Assert.Same(gem.GetComponent<ItemDrop>(), recipe.m_item);
                Assert.Equal("$piece_workbench", recipe.m_craftingStation.m_name);
                Piece.Requirement need = Assert.Single(recipe.m_resources);
                Assert.Equal(("Resin", 2), (need.m_resItem.name, need.m_amount));
                // A material goes in as an item, without a recipe.
                Assert.NotNull(db.GetItemPrefab("ExampleOre"));
                Assert.DoesNotContain(db.m_recipes, r => r.name == "Recipe_ExampleOre");
            });
        }

        [Fact]
        public void A_contributed_piece_goes_into_the_Hammers_table_under_KY_Items()
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            GameObject wall = KyPrefabs.Get("ExampleWall");
            // The wall is taken out first so the wake has to put it back; finally re-adds it only
            // if the wake did not.
            table.m_pieces.Remove(wall);
            try
            {
                Fresh.Wake<ObjectDB>(Fresh.VanillaItems, db => Assert.Contains(wall, table.m_pieces));
                Piece piece = wall.GetComponent<Piece>();
                Assert.Equal(KyItems.Category, piece.m_category);
                // The piece has one requirement only: four Wood.
                Assert.Equal(("Wood", 4), (Assert.Single(piece.m_resources).m_resItem.name, piece.m_resources[0].m_amount));
            }
            finally
            {
                if (!table.m_pieces.Contains(wall))
                {
                    table.m_pieces.Add(wall);
                }
            }
        }

        [Theory]
        [InlineData("integtests", Fresh.Mod, KyKind.Item, "the id must look like '<modid>:<item>'")]
        [InlineData("integtests:thing", "org.other.Mod", KyKind.Item, "the owner is not a FensaroDev mod (com.kydldev.*)")]
        [InlineData("integtests:thing", Fresh.Mod, KyKind.Piece, "the game side refused it: a piece must have a Piece component")]
        public void A_rejected_contribution_says_why(string id, string guid, KyKind kind, string why)
        {
            // A bare GameObject with no Piece component. The first case is refused for its id's
            // form and the second for its owner; only the third, a piece, reaches the game-side
            // check that needs that component.
            GameObject prefab = new GameObject("IntegRejected");
            KyResult result = null;
            try
            {
                string log = _game.LogOf(() => result = KyItems.Contribute(new KyContribution { Id = id, ModGuid = guid, Prefab = prefab, Kind = kind, RegisterInGame = true }));
                // The result's text and the logged warning carry the same reason, and nothing is
                // left registered under the id.
                Assert.Equal("rejected " + id + ": " + why, result.ToString());
                Assert.True(Fresh.Logged(log, "Warning", "KyItems: contribution '" + id + "' rejected - " + why));
                Assert.Null(KyItems.FindById(id));
            }
            finally
            {
                Object.DestroyImmediate(prefab);
            }
        }

        [Fact]
        public void A_piece_in_the_KY_Items_category_whose_name_has_no_word_is_reported()
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            // KY-Items category plus a name token with no registered word: the guard must report
            // what a player would see, the key in brackets.
            GameObject prefab = KyPrefabs.CreateEmpty("IntegBrokenPiece");
            Piece piece = prefab.AddComponent<Piece>();
            piece.m_name = "$integ_no_word";
            piece.m_category = KyItems.Category.Value;
            table.m_pieces.Add(prefab);
            try
            {
                string log = _game.LogOf(() => Fresh.Wake<ObjectDB>(Fresh.VanillaItems, null));
                Assert.True(Fresh.Logged(log, "Error", "ItemLookGuard: build category KY-Items / IntegBrokenPiece: the name shows '[integ_no_word]' (token $integ_no_word) - a player would see this"));
            }
            finally
            {
                table.m_pieces.Remove(prefab);
                Object.DestroyImmediate(prefab);
                // Waking once more after the removal rebuilds ObjectDB without the broken piece.
                Fresh.Wake<ObjectDB>(Fresh.VanillaItems, null);
                Fresh.WriteDumps();
            }
        }

        // Fails with src as it is: a contribution made after the first refresh is put straight into the model
        // (KyItems.cs:82), so the next refresh sees no change (:254) and skips ItemLookGuard.Check (:263).
        [Fact]
        public void An_item_contributed_once_the_game_is_ready_is_looked_at_on_the_next_ObjectDB()
        {
            GameObject prefab = KyPrefabs.Clone("IntegBrokenItem", "Stone");
            ItemDrop.ItemData.SharedData shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$integ_no_item_word";
            shared.m_description = "";
            Assert.True(KyItems.Contribute(new KyContribution { Id = "integtests:broken", ModGuid = Fresh.Mod, Prefab = prefab, Kind = KyKind.Item }).Accepted);
            try
            {
                string log = _game.LogOf(() => Fresh.Wake<ObjectDB>(Fresh.VanillaItems, null));
                Assert.True(Fresh.Logged(log, "Error", "ItemLookGuard: " + Fresh.Mod + " / IntegBrokenItem: the name shows '[integ_no_item_word]'"));
            }
            finally
            {
                KyItems.Withdraw("integtests:broken");
                Object.DestroyImmediate(prefab);
                Fresh.WriteDumps();
            }
        }

        [Fact]
        public void Added_prefabs_are_registered_in_the_network_scene_when_it_wakes()
        {
            // The first callback gives the new scene the vanilla prefabs the examples depend on
            // before it wakes. Each example prefab must then be the very object KyPrefabs holds,
            // and must be in the scene's list.
            Fresh.Wake<ZNetScene>(s => s.m_prefabs.AddRange(new[] { "Wood", "Resin", "Stone", "piece_workbench", "wood_wall" }.Select(ZNetScene.instance.GetPrefab)), scene =>
            {
                foreach (string name in new[] { "ExampleGem", "ExampleWall", "ExampleOre" })
                {
                    GameObject prefab = scene.GetPrefab(name);
                    Assert.Same(KyPrefabs.Get(name), prefab);
                    Assert.Contains(prefab, scene.m_prefabs);
                }
            });
        }

        [Fact]
        public void A_second_prefab_under_a_taken_name_is_refused()
        {
            // Same name as an example prefab added earlier, but a different object.
            GameObject other = new GameObject("ExampleGem");
            try
            {
                bool added = true;
                string log = _game.LogOf(() => added = KyPrefabs.Add(other));
                Assert.False(added);
                Assert.True(Fresh.Logged(log, "Warning", "KyPrefabs.Add: 'ExampleGem' refused - another prefab with this name was added before"));
                // The scene still resolves the name to the first prefab, not to the refused one.
                Assert.NotSame(other, ZNetScene.instance.GetPrefab("ExampleGem"));
            }
            finally
            {
                Object.DestroyImmediate(other);
            }
        }
    }
}
