/*
 * Sets up a sample FenriRo mod when BepInEx wakes the plugin. Awake starts logging, registers
 * display strings, hands Contribute to KyPrefabs.WhenVanillaAvailable, and adds a hub page and a
 * console command. Contribute clones three vanilla prefabs and gives them $-prefixed names whose
 * keys are the ones passed to Loc.Register. It sends each one to KyItems.Contribute through
 * Report. Page builds the hub page from the _shiny and _clicks fields, and its toggle and button
 * callbacks write those fields back.
 */
namespace ExampleMod
{
    using System.Collections.Generic;
    using System.Linq;
    using BepInEx;
    using FenriRo.Common;
    using FenriRo.Features.Hub.Contracts;
    using FenriRo.Features.Items.Contracts;
    using UnityEngine;

    /// <summary>
    /// An example of a mod built on FenriRo: one item, one build piece and one material, a hub tab
    /// with a page, and a console command.
    /// </summary>
    [BepInPlugin(Guid, "ExampleMod", "1.0.0")]
    [BepInDependency("com.kydldev.FenriRo")]
    public sealed class ExampleMod : BaseUnityPlugin
    {
        internal const string Guid = "com.kydldev.ExampleMod";

        private bool _shiny = true;
        private int _clicks;

        private void Awake()
        {
            ModLog.Init(Logger, "ExampleMod", () => false);
            // Each key here is the text after '$' in a name or description set in Contribute, such
            // as $example_gem.
            Loc.Register(new Dictionary<string, string>
            {
                { "example_gem", "Example gem" }, { "example_gem_desc", "A gem made of resin." },
                { "example_wall", "Example wall" }, { "example_ore", "Example ore" }
            });
            // The vanilla prefabs to clone exist once the game has copied its item database.
            KyPrefabs.WhenVanillaAvailable(Contribute);
            KyHub.AddPage(Guid, "example", "Example", Page);
            KyCommands.Add(new EchoCommand());
        }

        private void Contribute()
        {
            GameObject gem = KyPrefabs.Clone("ExampleGem", "Resin");
            ItemDrop.ItemData.SharedData shared = gem.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$example_gem";
            shared.m_description = "$example_gem_desc";
            Report(new KyContribution
            {
                Id = "examplemod:gem", ModGuid = Guid, Prefab = gem, Kind = KyKind.Item, RegisterInGame = true,
                Recipe = new KyRecipe { CraftingStation = "piece_workbench", Resources = new[] { new KyResource("Resin", 2) } }
            });
            GameObject wall = KyPrefabs.Clone("ExampleWall", "wood_wall");
            wall.GetComponent<Piece>().m_name = "$example_wall";
            // The wall's recipe names no CraftingStation, only 4 Wood, and the ore below is
            // reported with no Recipe at all.
            Report(new KyContribution
            {
                Id = "examplemod:wall", ModGuid = Guid, Prefab = wall, Kind = KyKind.Piece, RegisterInGame = true,
                Recipe = new KyRecipe { Resources = new[] { new KyResource("Wood", 4) } }
            });
            GameObject ore = KyPrefabs.Clone("ExampleOre", "Stone");
            ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$example_ore";
            Report(new KyContribution { Id = "examplemod:ore", ModGuid = Guid, Prefab = ore, Kind = KyKind.Material, RegisterInGame = true });
        }

        /// <summary>
        /// Report only logs the result and never stops on it, so a failed contribution does not
        /// keep the later ones from being sent. A line reads 'ExampleMod: examplemod:gem -&gt; '
        /// followed by the result's text.
        /// </summary>
        private static void Report(KyContribution contribution)
        {
            KyResult result = KyItems.Contribute(contribution);
            ModLog.Info("ExampleMod: " + contribution.Id + " -> " + result);
        }

        private KyPage Page()
        {
            KyPage page = new KyPage();
            // The count and the button label are fixed as text when Page runs. After three clicks
            // the label reads 'Click me (3)' only once Page has been run again.
            page.Section("Example")
                .Value("Contributed prefabs", KyItems.ByMod(Guid).Count().ToString())
                .Toggle("Shiny", _shiny, on => _shiny = on)
                .Button("Click me (" + _clicks + ")", () => _clicks++);
            return page;
        }

        /// <summary>"example_echo WORDS": prints the words it was given.</summary>
        private sealed class EchoCommand : KyCommand
        {
            public override string Name => "example_echo";

            public override string Help => "Prints the words it is given (ExampleMod)";

            public override void Run(string[] args)
            {
                // Words are joined with single spaces; with no words the line is just
                // 'example_echo: '.
                Console.instance.AddString("example_echo: " + string.Join(" ", args));
            }
        }
    }
}
