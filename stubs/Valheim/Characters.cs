// Stand-in for the game's characters (Character, Humanoid, Player, MonsterAI, Skills): their state
// and the calls mods make; no movement, combat or AI. Not the real game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>Maximum health.</summary>
    public float m_health = 25f;
    public float m_currentHealth;
    /// <summary>Highest point of the current fall (for fall damage).</summary>
    public float m_maxAirAltitude;

    protected virtual void Awake()
    {
        m_currentHealth = m_health;
    }

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public bool IsDead() => m_currentHealth <= 0f;
}

/// <summary>A character that holds items.</summary>
public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;

    /// <summary>The item in the right hand, else the left one, else null.</summary>
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;

    /// <summary>Puts the item into the right hand; a player holding a building tool enters place mode.</summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        m_rightItem = item;
        if (this is Player player)
        {
            player.SetPlaceMode(item.m_shared.m_buildPieces);
        }
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
        if (m_leftItem == item)
        {
            m_leftItem = null;
        }
        if (this is Player player && player.m_buildPieces != null && item?.m_shared.m_buildPieces == player.m_buildPieces)
        {
            player.SetPlaceMode(null);
        }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    /// <summary>The build table of the tool in hand while in place mode, else null.</summary>
    public PieceTable m_buildPieces;
    /// <summary>Names of the pieces and recipes the player knows.</summary>
    public HashSet<string> m_knownRecipes = new HashSet<string>();
    /// <summary>Names of the materials the player has seen.</summary>
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    /// <summary>Debug mode in which every piece is buildable.</summary>
    public bool m_noPlacementCost;
    public bool m_godMode;
    public Vector3 m_lookDir = Vector3.forward;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    public string GetPlayerName() => m_playerName;

    public bool InGodMode() => m_godMode;
    public void SetGodMode(bool g) => m_godMode = g;

    public Vector3 GetLookDir() => m_lookDir;
    public void SetLookDir(Vector3 d, float transitionTime = 0) => m_lookDir = d.normalized;

    public bool InPlaceMode() => m_buildPieces != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        m_buildPieces?.UpdateAvailable(m_knownRecipes, m_noPlacementCost);
    }

    /// <summary>Learns the piece: a new one shows the unlock message and refreshes the build list.</summary>
    public void AddKnownPiece(Piece piece)
    {
        if (m_knownRecipes.Add(piece.m_name))
        {
            if (MessageHud.instance != null)
            {
                MessageHud.instance.QueueUnlockMsg(piece.m_icon, "$msg_newpiece", piece.m_name);
            }
            UpdateAvailablePiecesList();
        }
    }
}

public class MonsterAI : MonoBehaviour
{
    public Character m_targetCreature;
    public bool m_alerted;

    public bool IsAlerted() => m_alerted;
}

/// <summary>A character's skills and the catalogue of skill definitions.</summary>
public class Skills : MonoBehaviour
{
    public List<SkillDef> m_skills = new List<SkillDef>();

    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        Unarmed = 11,
        Pickaxes,
        WoodCutting,
        Jump = 100,
        Sneak,
        Run,
        Swim,
        All = 999
    }

    [Serializable]
    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    /// <summary>True for the skill types the game defines.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    /// <summary>The definition of the type in the catalogue, else null.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);
}
