// The host: what BepInEx and the game do around the plug-ins, and no more (a run folder, the
// Chainloader, the game world started in the game's order, frames, the console). Not the real
// game or BepInEx.
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    /// <summary>One game start: the plug-ins loaded, the world up, lines typed into the console.</summary>
    public sealed class GameHost
    {
        private readonly List<GameObject> _world = new List<GameObject>();

        /// <summary>The game's console, where every line goes.</summary>
        public global::Console Console { get; private set; }

        /// <summary>Set by the quit command.</summary>
        public bool Quitting { get; internal set; }

        /// <summary>
        /// Sets BepInEx's root to the run folder, puts the plug-ins into its plugins folder, loads
        /// them (their Awake runs), starts the world and runs the first frame.
        /// </summary>
        public static GameHost Start(string runFolder, IEnumerable<string> plugins)
        {
            Paths.SetRoot(Path.GetFullPath(runFolder));
            Directory.CreateDirectory(Paths.PluginPath);
            foreach (string plugin in plugins)
            {
                File.Copy(plugin, Path.Combine(Paths.PluginPath, Path.GetFileName(plugin)), true);
            }
            Chainloader.Initialize();
            Chainloader.Start();
            GameHost host = new GameHost();
            host.StartWorld();
            Devices.Register(host);
            Lab.Register();
            EngineLoop.RunFrame();
            return host;
        }

        /// <summary>Types a line into the console, then runs a frame.</summary>
        public void Type(string line)
        {
            Console.TryRunCommand(line);
            EngineLoop.RunFrame();
        }

        /// <summary>The game ends: every plug-in and the world are destroyed (OnDestroy runs).</summary>
        public void Quit()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                Object.Destroy(info.Instance.gameObject);
            }
            _world.ForEach(Object.Destroy);
            EngineLoop.RunFrame();
            Chainloader.PluginInfos.Clear();
        }

        // The game's order: the main menu's copy of the item database, the session, the prefabs, the item database, the language, the
        // console, the HUD and the local player.
        private void StartWorld()
        {
            ZInput.Initialize();
            // The game's own fonts, which the UI takes by name (blank holders: no renderer).
            foreach (string font in new[] { "NotoSansSC-Regular", "Norse", "Norsebold" })
            {
                new Font { name = font };
            }
            GameObject prefabs = new GameObject("_Prefabs");
            prefabs.SetActive(false);
            _world.Add(prefabs);
            Transform p = prefabs.transform;
            PieceTable hammerTable = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            hammerTable.transform.SetParent(p, false);
            GameObject wood = Item(p, "Wood", "$item_wood");
            GameObject stone = Item(p, "Stone", "$item_stone");
            GameObject resin = Item(p, "Resin", "$item_resin");
            GameObject hammer = Item(p, "Hammer", "$item_hammer");
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = hammerTable;
            GameObject workbench = Piece(p, "piece_workbench", "$piece_workbench", global::Piece.PieceCategory.Crafting, wood);
            workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
            GameObject wall = Piece(p, "wood_wall", "$piece_woodwall", global::Piece.PieceCategory.BuildingWorkbench, wood);
            hammerTable.m_pieces.AddRange(new[] { workbench, wall });
            hammerTable.m_categories.AddRange(new[] { global::Piece.PieceCategory.Misc, global::Piece.PieceCategory.Crafting, global::Piece.PieceCategory.BuildingWorkbench, global::Piece.PieceCategory.Furniture });
            hammerTable.m_categoryLabels.AddRange(new[] { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_furniture" });
            List<GameObject> items = new List<GameObject> { wood, stone, resin, hammer };
            // The main menu copies the game's item database before any world loads.
            ObjectDB vanilla = prefabs.AddComponent<ObjectDB>();
            vanilla.m_items.AddRange(items);
            ObjectDB menu = Make<ObjectDB>("_MenuObjectDB", null);
            menu.CopyOtherDB(vanilla);
            Object.Destroy(menu.gameObject);
            Make<ZNet>("_ZNet", null);
            Make<ZNetScene>("_ZNetScene", s => s.m_prefabs.AddRange(new List<GameObject>(items) { workbench, wall }));
            Make<ObjectDB>("_ObjectDB", db => db.m_items.AddRange(items));
            Localization.instance.SetupLanguage("English");
            foreach (KeyValuePair<string, string> word in Words)
            {
                Localization.instance.AddWord(word.Key, word.Value);
            }
            Console = Make<global::Console>("_Console", null);
            Make<Chat>("_Chat", null);
            Make<Menu>("_Menu", null);
            Make<InventoryGui>("_InventoryGui", null);
            Make<TextInput>("_TextInput", null);
            Make<Hud>("_Hud", null);
            Make<KeyHints>("_KeyHints", null);
            Make<MessageHud>("_MessageHud", null);
            Player player = Make<Player>("Player", pl => pl.m_playerName = "Tester");
            player.m_knownRecipes.UnionWith(new[] { "$piece_workbench", "$piece_woodwall" });
            player.EquipItem(hammer.GetComponent<ItemDrop>().m_itemData);
        }

        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_resin", "Resin" }, { "item_hammer", "Hammer" },
            { "piece_workbench", "Workbench" }, { "piece_woodwall", "Wood wall" }, { "hud_misc", "Misc" },
            { "hud_crafting", "Crafting" }, { "hud_building", "Building" }, { "hud_furniture", "Furniture" },
            { "hud_place", "Place" }, { "hud_remove", "Remove" }, { "hud_buildmenu", "Build menu" },
            { "msg_newpiece", "New piece" }
        };

        // Adds the component to a new GameObject; fill runs before its Awake, as a scene's saved
        // values are in place before the game wakes the object.
        private T Make<T>(string name, System.Action<T> fill) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            T component = go.AddComponent<T>();
            fill?.Invoke(component);
            go.SetActive(true);
            _world.Add(go);
            return component;
        }

        private static GameObject Item(Transform parent, string name, string token)
        {
            GameObject go = Prefab(parent, name);
            ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = token;
            shared.m_description = token + "_description";
            shared.m_icons = new[] { Icon(name) };
            return go;
        }

        private static GameObject Piece(Transform parent, string name, string token, global::Piece.PieceCategory category, GameObject resource)
        {
            GameObject go = Prefab(parent, name);
            global::Piece piece = go.AddComponent<global::Piece>();
            piece.m_name = token;
            piece.m_category = category;
            piece.m_icon = Icon(name);
            piece.m_resources = new[] { new global::Piece.Requirement { m_resItem = resource.GetComponent<ItemDrop>(), m_amount = 2 } };
            return go;
        }

        private static GameObject Prefab(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<ZNetView>();
            return go;
        }

        // Missing art: a blank 64 x 64 sprite.
        private static Sprite Icon(string name)
        {
            Sprite sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = name.ToLowerInvariant();
            return sprite;
        }
    }
}
