// Stand-in for the game's world classes (ZoneSystem, Heightmap, Floating, TerrainComp and the
// object kinds a test cleanup looks for): a flat world with water below the ground, every zone
// loaded, terrain edits kept as height deltas in the area's ZDO. Not the real game.
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    /// <summary>Stand-in: the height of the flat ground.</summary>
    public float m_groundLevel = 32f;

    private void Awake() => instance = this;

    public float GetGroundHeight(Vector3 p) => m_groundLevel;

    /// <summary>The stand-in keeps every zone loaded.</summary>
    public bool IsZoneLoaded(Vector3 p) => true;
}

public enum LiquidType
{
    Water,
    Tar,
    All = 10
}

public static class Floating
{
    /// <summary>The water surface (there are no waves and no tar); far below when there is no world.</summary>
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1, LiquidType type = LiquidType.All)
    {
        return ZoneSystem.instance != null && type != LiquidType.Tar ? ZoneSystem.instance.m_waterLevel : -10000f;
    }
}

public class Heightmap : MonoBehaviour
{
    /// <summary>Rebuilds the mesh and collider of every loaded heightmap; the stand-in has neither.</summary>
    public static void ForceGenerateAll()
    {
    }
}

/// <summary>The terrain edits of one zone: a height delta per vertex, saved in the zone's ZDO.</summary>
public class TerrainComp : MonoBehaviour
{
    public int m_width = 64;
    public float[] m_levelDelta;
    public ZNetView m_nview;
    private uint m_lastDataRevision = uint.MaxValue;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_levelDelta = new float[(m_width + 1) * (m_width + 1)];
        CheckLoad();
    }

    /// <summary>Writes the deltas into the ZDO.</summary>
    public void Save(bool force)
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZPackage pkg = new ZPackage();
        pkg.Write(m_levelDelta.Length);
        foreach (float d in m_levelDelta)
        {
            pkg.Write(d);
        }
        m_nview.GetZDO().Set(ZDOVars.s_TCData, pkg.GetArray());
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
    }

    /// <summary>Reads the deltas from the ZDO when its data changed since the last read or write.</summary>
    public void CheckLoad()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO().DataRevision == m_lastDataRevision)
        {
            return;
        }
        m_lastDataRevision = m_nview.GetZDO().DataRevision;
        byte[] data = m_nview.GetZDO().GetByteArray(ZDOVars.s_TCData);
        if (data == null)
        {
            return;
        }
        ZPackage pkg = new ZPackage(data);
        m_levelDelta = new float[pkg.ReadInt()];
        for (int i = 0; i < m_levelDelta.Length; i++)
        {
            m_levelDelta[i] = pkg.ReadSingle();
        }
    }
}

public class TerrainModifier : MonoBehaviour
{
}

public class TreeLog : MonoBehaviour
{
}

public class Destructible : MonoBehaviour
{
}
