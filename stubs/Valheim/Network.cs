// Stand-in for the game's network classes (ZNet, ZRoutedRpc, ZPackage, ZDO, ZNetScene ...): one
// process, one peer, which is the server; nothing goes over a wire. Not the real game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash of the characters that is the same in every run (FNV-1a over the UTF-16 chars).</summary>
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261;
        foreach (char c in str)
        {
            hash = (hash ^ c) * 16777619;
        }
        return (int)hash;
    }
}

/// <summary>How far the world is simulated around the player, in zones.</summary>
public struct SimulationDistance
{
    public int NearSimulationDistance;
    public int TotalSimulationDistance;
    public bool IsClassic;
}

/// <summary>The session: single player, so this peer is the server.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;
    public Vector3 m_referencePosition;
    public SimulationDistance m_simulationDistance = new SimulationDistance { NearSimulationDistance = 2, TotalSimulationDistance = 3, IsClassic = true };

    /// <summary>Makes the session's object store and message router, as the game does on start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_zdoMan = new ZDOMan(new System.Random().NextInt64(1, long.MaxValue));
        m_routedRpc = new ZRoutedRpc(IsServer());
        m_routedRpc.SetUID(m_zdoMan.GetSessionID());
    }

    public bool IsServer() => true;

    public SimulationDistance GetSyncedSimulationDistance() => m_simulationDistance;

    public void SetReferencePosition(Vector3 p) => m_referencePosition = p;
}

/// <summary>Routed messages by name; a message for this peer or for everybody reaches the handlers
/// registered here at once.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public readonly bool m_server;
    public long m_id;
    private readonly Dictionary<int, Action<long, ZPackage>> m_functions = new Dictionary<int, Action<long, ZPackage>>();

    public ZRoutedRpc(bool server)
    {
        m_server = server;
        instance = this;
    }

    public void SetUID(long uid) => m_id = uid;

    /// <summary>A second handler for one name throws ArgumentException, as a dictionary Add does.</summary>
    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, pkg) => f(sender, (T)pkg.Read(typeof(T))));
    }

    /// <summary>To the server, which is this peer.</summary>
    public void InvokeRoutedRPC(string method, params object[] parameters) => InvokeRoutedRPC(m_id, method, parameters);

    /// <summary>Packs the parameters and delivers them when the target is this peer or everybody;
    /// there are no other peers.</summary>
    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        foreach (object p in parameters)
        {
            pkg.Write(p);
        }
        if ((target == Everybody || target == m_id) && m_functions.TryGetValue(method.GetStableHashCode(), out var f))
        {
            f(m_id, new ZPackage(pkg.GetArray()));
        }
    }
}

/// <summary>A byte buffer with typed writes and reads.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0;
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(float data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(ReadInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    /// <summary>Writes a routed-message parameter by its type.</summary>
    public void Write(object p)
    {
        switch (p)
        {
            case int i: Write(i); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case byte[] a: Write(a); break;
            case ZPackage z: Write(z); break;
            default: throw new ArgumentException("ZPackage: cannot write a " + p?.GetType().Name);
        }
    }

    /// <summary>Reads a routed-message parameter of the given type.</summary>
    public object Read(Type t)
    {
        if (t == typeof(int)) return ReadInt();
        if (t == typeof(long)) return ReadLong();
        if (t == typeof(float)) return ReadSingle();
        if (t == typeof(bool)) return ReadBool();
        if (t == typeof(string)) return ReadString();
        if (t == typeof(byte[])) return ReadByteArray();
        if (t == typeof(ZPackage)) return ReadPackage();
        throw new ArgumentException("ZPackage: cannot read a " + t.Name);
    }

    public int Size() => (int)m_stream.Length;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void SetPos(int pos) => m_stream.Position = pos;
}

/// <summary>The id of a networked object: the creating peer and a counter.</summary>
public readonly struct ZDOID : IEquatable<ZDOID>
{
    public readonly long UserID;
    public readonly uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The saved data of one networked object.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private long m_owner;
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    /// <summary>Goes up by one on every change of the data.</summary>
    public uint DataRevision { get; private set; }

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public byte[] GetByteArray(int hash, byte[] d = null) => m_byteArrays.TryGetValue(hash, out byte[] v) ? v : d;

    public void Set(int hash, byte[] v)
    {
        m_byteArrays[hash] = v;
        DataRevision++;
    }
}

/// <summary>Names of saved object values, as hashes.</summary>
public static class ZDOVars
{
    public static readonly int s_TCData = "TCData".GetStableHashCode();
}

/// <summary>Every networked object of the session by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public long GetSessionID() => m_sessionID;

    public ZDO CreateNewZDO(Vector3 position)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
}

/// <summary>Ties a GameObject to its ZDO (made when the object wakes in a running session).</summary>
public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        }
    }

    /// <summary>Keeps the ZDO's position with the object, as the game's transform sync does.</summary>
    private void LateUpdate() => m_zdo?.SetPosition(transform.position);

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.instance.GetSessionID();

    public void ClaimOwnership() => m_zdo?.SetOwner(ZDOMan.instance.GetSessionID());

    /// <summary>Removes the ZDO and the object.</summary>
    public void Destroy()
    {
        if (m_zdo != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
            m_zdo = null;
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>The prefabs the session can spawn, by name hash.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
        foreach (GameObject prefab in m_nonNetViewPrefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}
