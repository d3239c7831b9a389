/*
 * Keeps the mod's contributions and puts them into each ObjectDB as it is set up. Register checks
 * that a material has an ItemDrop and a piece has a Piece, then appends the contribution to the
 * static Pending list. If a filled ObjectDB already exists, Register applies the list at once;
 * otherwise it waits for OnObjectDB. Apply sends pieces to AddPiece, which puts them in the
 * Hammer's table, and all other kinds to AddItem, which may also build a recipe. Nothing here
 * removes entries from Pending, so every set-up applies the whole list again, and each step skips
 * what is already present.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Items.Contracts;
using UnityEngine;
using Math = System.Math;

#nullable enable
namespace FenriRo.Integrations.Valheim;

/// <summary>The game side of the contributions. Materials (items with recipes) go into the game's ObjectDB.
/// Pieces go into the Hammer's build table, which exists only in the world.</summary>
internal sealed class ValheimItems : IKyGameSide
{
    // The contributions added since load, in order; applied to every ObjectDB as it is set up
    static readonly List<KeyValuePair<string, KyContribution>> Pending = new();

    // Told after every ObjectDB set-up
    static readonly List<System.Action<string>> Listeners = new();

    // Makes the crafting station pages list the new recipes again
    static readonly System.Reflection.MethodInfo UpdateRegisters =
        AccessTools.Method(typeof(ObjectDB), "UpdateRegisters");

    /// <inheritdoc />
    public bool Hook(System.Action<string> refresh)
    {
        // A null listener is not stored and makes the result false. A delegate that is already
        // stored is not added a second time.
        bool added = refresh != null;
        if (added && !Listeners.Contains(refresh))
            Listeners.Add(refresh);
        ModLog.Verbose($"ValheimItems.Hook: listener {(added ? "added" : "missing")} - " +
                       $"listeners={Listeners.Count} (called " +
                       "after every ObjectDB set-up)");
        return added;
    }

    /// <summary>The game's build category "KY-Items", found by its name.</summary>
    public Piece.PieceCategory? Category
    {
        get
        {
            // Looked up again on every read, so a category created later is found; the value is
            // null when no category has that name.
            Piece.PieceCategory? found = KyBuildCategory.Find("KY-Items");
            if (CoreLog.Due("ValheimItems.Category", 5d))
                ModLog.Every("ValheimItems.Category", 5d,
                    text: $"ValheimItems.Category: 'KY-Items' = {(found.HasValue ? ((int)found.Value).ToString() : "<none>")}");
            return found;
        }
    }

    /// <summary>Every piece in the Hammers table of the game whose category is the asked one (in the
    /// game's order; empty outside the world — there is no table in the main menu).</summary>
    public IEnumerable<GameObject> PiecesIn(Piece.PieceCategory category)
    {
        PieceTable? table = Hammer();
        // Null entries, prefabs without a Piece and pieces of another category are dropped.
        // Without a table the result is an empty list rather than null.
        List<GameObject> pieces = table == null
            ? new List<GameObject>()
            : table.m_pieces
                .Where(p => p != null && p.GetComponent<Piece>() != null && p.GetComponent<Piece>().m_category == category)
                .ToList();
        ModLog.Verbose($"ValheimItems.PiecesIn: category {(int)category} - {pieces.Count} piece(s) (hammer " +
                       $"table={table != null})");
        return pieces;
    }

    public KyResult Register(KyContribution contribution, string id)
    {
        // Only these two kinds are checked here; any other kind passes on to AddItem in Apply.
        if (contribution.Kind == KyKind.Material && contribution.Prefab.GetComponent<ItemDrop>() == null)
        {
            ModLog.Verbose($"ValheimItems.Register: {id} rejected - a material without an ItemDrop");
            return KyResult.Rejected(id,
                "a material added to the game by FenriRo must be an item (ItemDrop); a deposit is added by its mod (RegisterInGame = false)");
        }

        if (contribution.Kind == KyKind.Piece && contribution.Prefab.GetComponent<Piece>() == null)
        {
            ModLog.Verbose($"ValheimItems.Register: {id} rejected - a piece without a Piece component");
            return KyResult.Rejected(id, "a piece must have a Piece component");
        }

        KyPrefabs.Add(contribution.Prefab);
        // Added even when no ObjectDB exists yet; a later OnObjectDB puts it in.
        Pending.Add(new KeyValuePair<string, KyContribution>(id, contribution));

        // Apply walks the whole Pending list, not only this entry. Example: three pending entries,
        // one of them a piece while the Hammer's table is not loaded, give now=2.
        int now = ObjectDB.instance != null && ObjectDB.instance.m_items.Count > 0 ? Apply(ObjectDB.instance, true) : 0;
        ModLog.Verbose($"ValheimItems.Register: {id} ({contribution.Kind}) kept for the game - pending={Pending.Count}, applied " +
                       $"now={now}");
        // The result is Ok even when now is 0, because the entry stays pending for the next
        // ObjectDB.
        return KyResult.Ok(id, "");
    }

    /// <summary>Applies the contributions to an ObjectDB and tells the listeners.</summary>
    internal static int OnObjectDB(ObjectDB db, bool world)
    {
        // Applied before the listeners are called, so they see the new items.
        int applied = Apply(db, world);
        // The copy lets a listener call Hook without changing the list during the loop.
        foreach (var refresh in Listeners.ToArray())
            refresh(world
                ? "FenriRo registered the items and pieces"
                : "the menu ObjectDB was copied");
        ModLog.Verbose($"ValheimItems.OnObjectDB: {(world ? "world" : "menu")} ObjectDB ({db.m_items.Count} items) - {applied} " +
                       $"contribution(s) put in, listeners={Listeners.Count}");
        return applied;
    }

    static int Apply(ObjectDB db, bool withPieces)
    {
        int applied = 0;
        // Returns 0 before the register refresh when the DB is missing or empty.
        if (db == null || db.m_items.Count == 0)
        {
            ModLog.Verbose($"ValheimItems.Apply: no ObjectDB with items yet (db={db != null}) - nothing put in");
            return applied;
        }

        foreach (var entry in Pending)
        {
            KyContribution c = entry.Value;
            // When withPieces is false, AddPiece is not called and pieces are not counted. Every
            // kind other than Piece goes to AddItem.
            if (c.Kind == KyKind.Piece ? withPieces && AddPiece(c, entry.Key) : AddItem(db, c, entry.Key))
                applied++;
        }

        // The null check skips the call when the method was not found.
        UpdateRegisters?.Invoke(db, null);   // the crafting pages list only the DB's recipes
        // The Hud.UpdateBuild postfix in HudCategoryRefresh acts on this through RefreshIfNeeded.
        if (withPieces)
            KyBuildCategory.MarkRefresh();   // and the build page's categories
        ModLog.Verbose($"ValheimItems.Apply: {applied} of {Pending.Count} contribution(s) in ObjectDB '{db.name}' " +
                       "(pieces " + (withPieces ? "too" : "skipped: menu") + ")");
        return applied;
    }

    static bool AddItem(ObjectDB db, KyContribution c, string id)
    {
        int hash = c.Prefab.name.GetStableHashCode();
        // Items are matched by the stable hash of their name, so a different prefab with the same
        // name also counts as present.
        bool had = db.m_items.Any(i => i != null && i.name.GetStableHashCode() == hash);
        if (!had)
            db.m_items.Add(c.Prefab);

        // AddRecipe runs only when the contribution has a recipe.
        bool recipe = c.Recipe != null && AddRecipe(db, c, id);
        ModLog.Verbose($"ValheimItems.AddItem: {id} '{c.Prefab.name}' " + (had ? "already in" : "added to") + $" ObjectDB, " +
                       $"recipe={recipe}");
        // Also true when a same-named prefab was already present, even though this prefab itself
        // is not in the list.
        return db.m_items.Contains(c.Prefab) || had;
    }
    
    /// <summary>Builds the contribution's recipe "Recipe_" + prefab name in the ObjectDB, unless a recipe
    /// of that name is already there.</summary>
    static bool AddRecipe(ObjectDB db, KyContribution c, string id)
    {
        string name = "Recipe_" + c.Prefab.name;
        // The match is by name only, so an existing recipe counts as success whatever its
        // contents.
        if (db.m_recipes.Any(r => r != null && r.name == name))
        {
            ModLog.Verbose($"ValheimItems.AddRecipe: {id} '{name}' already in ObjectDB");
            return true;
        }

        Recipe r = ScriptableObject.CreateInstance<Recipe>();
        r.name = name;
        r.m_item = c.Prefab.GetComponent<ItemDrop>();
        // Values below 1 are raised to 1: an amount of 0 or -2 gives 1.
        r.m_amount = Math.Max(1, c.Recipe.Amount);
        r.m_enabled = true;
        // A station that is not found stays null, so the recipe needs no station.
        r.m_craftingStation = Station(c.Recipe.CraftingStation);
        r.m_minStationLevel = Math.Max(1, c.Recipe.MinStationLevel);
        r.m_resources = Requirements(c.Recipe, id);
        db.m_recipes.Add(r);

        ModLog.Verbose($"ValheimItems.AddRecipe: {id} '{name}' - station '" +
                       c.Recipe.CraftingStation +
                       $"' found={r.m_craftingStation != null}, " +
                       $"level {r.m_minStationLevel}, {r.m_resources.Length} requirement(s), " +
                       $"amount {r.m_amount}");
        // The recipe is added even without an ItemDrop, but the result is then false.
        return r.m_item != null;
    }

    // Puts a piece into the Hammer's table; false while the table is not loaded
    static bool AddPiece(KyContribution c, string id)
    {
        PieceTable table = Hammer();
        Piece piece = c.Prefab.GetComponent<Piece>();
        if (table == null)
        {
            ModLog.Verbose($"ValheimItems.AddPiece: {id} waits - the Hammer's table is not loaded");
            return false;
        }

        // This changes the prefab's own Piece component, so every placed copy gets the category.
        piece.m_category = KyBuildCategory.GetOrCreate("KY-Items");
        // Without a recipe, the piece keeps its own station and resources.
        if (c.Recipe != null)
        {
            piece.m_craftingStation = Station(c.Recipe.CraftingStation);
            piece.m_resources = Requirements(c.Recipe, id);
        }

        // The reference check keeps a repeat Apply from adding the piece twice.
        bool already = table.m_pieces.Contains(c.Prefab);
        if (!already)
            table.m_pieces.Add(c.Prefab);
        ModLog.Verbose($"ValheimItems.AddPiece: {id} '{c.Prefab.name}' " + (already ? "already in" : "added to") +
                       $" the Hammer, category {(int)piece.m_category} ({"KY-Items"}), {piece.m_resources.Length} " +
                       "requirement(s)");
        return table.m_pieces.Contains(c.Prefab);
    }

    static CraftingStation Station(string name)
    {
        // An empty name gives null with no warning; a name that is given but not found is warned
        // about below.
        CraftingStation station = string.IsNullOrEmpty(name) ? null : KyPrefabs.Get(name)?.GetComponent<CraftingStation>();
        if (!string.IsNullOrEmpty(name) && station == null)
            ModLog.Warn($"ValheimItems: crafting station '{name}' not found - the recipe needs no station");
        else if (CoreLog.On)
            ModLog.Verbose($"ValheimItems.Station: '{name}' -> {(station == null ? "<none>" : station.m_name)}");
        return station;
    }

    static Piece.Requirement[] Requirements(KyRecipe r, string id)
    {
        var reqs = new List<Piece.Requirement>();
        // A null resource array is treated as empty.
        foreach (KyResource need in r.Resources ?? new KyResource[0])
        {
            if (need == null || string.IsNullOrEmpty(need.Item))
                continue;
            ItemDrop drop = KyPrefabs.Get(need.Item)?.GetComponent<ItemDrop>();
            // Resources that cannot be resolved are left out. Example: three resources with one
            // unknown item give two requirements.
            if (drop == null)
            {
                ModLog.Warn($"ValheimItems: {id} needs '{need.Item}', which is not an item in the game - requirement left out");
                continue;
            }

            // Amounts are copied as they are, with no minimum, unlike the recipe's amount.
            reqs.Add(new Piece.Requirement
                {
                    m_resItem = drop, 
                    m_amount = need.Amount, 
                    m_amountPerLevel = need.AmountPerLevel,
                    m_recover = need.Recover
                }
            );
        }

        ModLog.Verbose($"ValheimItems.Requirements: {id} - {reqs.Count} of {(r.Resources ?? new KyResource[0]).Length} " +
                       "requirement(s) resolved");
        return reqs.ToArray();
    }

    static PieceTable Hammer()
    {
        // Each step yields null when the one before it is missing, so in the main menu the whole
        // chain ends in null.
        GameObject hammer = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab("Hammer");
        ItemDrop item = hammer == null ? null : hammer.GetComponent<ItemDrop>();
        PieceTable table = item == null ? null : item.m_itemData.m_shared.m_buildPieces;
        if (CoreLog.Due("ValheimItems.Hammer", 5d))
            ModLog.Every("ValheimItems.Hammer", 5d,
                text: $"ValheimItems.Hammer: hammer={hammer != null}, table={(table == null ? "<none>" : table.name)}");
        return table;
    }
}
