// Stand-in for the game's item, recipe and build-piece classes (ObjectDB, ItemDrop, Recipe, Piece,
// PieceTable, ByUsagePieceList ...): the data and the lookups, no crafting or building. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The item, recipe and status-effect database.</summary>
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    /// <summary>Takes over another database's lists (the main menu copies the world's).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
        UpdateRegisters();
    }

    /// <summary>Indexes the items by name hash and points each item's data at its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
        {
            m_itemByHash[item.name.GetStableHashCode()] = item;
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null)
            {
                drop.m_itemData.m_dropPrefab = item;
            }
        }
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
}

/// <summary>An item lying in the world, or an item prefab.</summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            /// <summary>The pieces a tool builds (the Hammer's table), else null.</summary>
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
}

/// <summary>A buildable piece.</summary>
public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_enabled = true;
    public PieceCategory m_category;
    public UsageTagFlags m_usageTags;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];

    /// <summary>The build-menu categories; Max counts the game's own, All is the "every category" value.</summary>
    public enum PieceCategory
    {
        Misc,
        Crafting,
        BuildingWorkbench,
        BuildingStonecutter,
        Furniture,
        Max,
        All = 100
    }

    /// <summary>What a piece is used for, as flags (the by-usage build menu).</summary>
    [Flags]
    public enum UsageTagFlags
    {
        None = 0,
        Building = 1,
        Crafting = 2,
        Furniture = 4,
        Defense = 8,
        Lighting = 16,
        Storage = 32,
        Decoration = 64
    }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

/// <summary>The pieces a tool builds, and the ones the player can build now, by category.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
    public Piece.PieceCategory m_selectedCategory;
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();
    public Vector2Int[] m_selectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];
    public Vector2Int[] m_lastSelectedPiece = new Vector2Int[(int)Piece.PieceCategory.Max];

    /// <summary>Lists the enabled pieces the player knows (all of them without placement cost), one
    /// list per category up to the category maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, bool noPlacementCost)
    {
        while (m_availablePiecesByCategory.Count < (int)Piece.PieceCategory.Max)
        {
            m_availablePiecesByCategory.Add(new List<Piece>());
        }
        foreach (List<Piece> list in m_availablePiecesByCategory)
        {
            list.Clear();
        }
        m_availablePieces.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab.GetComponent<Piece>();
            if (piece != null && piece.m_enabled && (noPlacementCost || knownRecipies.Contains(piece.m_name)))
            {
                m_availablePieces.Add(piece);
                m_availablePiecesByCategory[(int)piece.m_category].Add(piece);
            }
        }
    }
}

/// <summary>The by-usage view of the build menu: one tag per usage flag that an available piece carries.</summary>
public class ByUsagePieceList
{
    public Piece.UsageTagFlags[] m_usageTags =
    {
        Piece.UsageTagFlags.Building, Piece.UsageTagFlags.Crafting, Piece.UsageTagFlags.Furniture, Piece.UsageTagFlags.Defense,
        Piece.UsageTagFlags.Lighting, Piece.UsageTagFlags.Storage, Piece.UsageTagFlags.Decoration
    };

    /// <summary>Ids (indexes into m_usageTags) of the tags some available piece has.</summary>
    public List<int> m_availableTags = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailableTags(PieceTable pieceTable)
    {
        m_availableTags.Clear();
        for (int id = 0; id < m_usageTags.Length; id++)
        {
            if (pieceTable.m_availablePieces.Exists(p => (p.m_usageTags & m_usageTags[id]) != 0))
            {
                m_availableTags.Add(id);
            }
        }
    }

    /// <summary>The label token of the index-th available tag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetTagDisplayName(int index) => "$piece_usage_" + GetTagById(m_availableTags[index]).ToString().ToLowerInvariant();

    /// <summary>The available pieces that carry every flag of the tag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailablePiecesWithTag(int tagId, PieceTable pieceTable, IList<Piece> resultOut)
    {
        resultOut.Clear();
        Piece.UsageTagFlags tag = GetTagById(tagId);
        foreach (Piece piece in pieceTable.m_availablePieces)
        {
            if ((piece.m_usageTags & tag) == tag)
            {
                resultOut.Add(piece);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Piece.UsageTagFlags GetTagById(int id) => m_usageTags[id];
}
