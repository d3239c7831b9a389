using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common;

/// <summary>
/// Prefabs made by mods: cloning existing prefabs and making plain empty
/// ones under an inactive holder, with registration in the network scene.
///</summary>
public static class KyPrefabs
{
    /// <summary>
    /// Keyed by the stable hash of the prefab name, the same key the network scene's name map uses,
    /// so lookups and registration agree. Only one prefab per name.
    /// </summary>
    private static readonly Dictionary<int, GameObject> Added = new Dictionary<int, GameObject>();
    /// <summary>
    /// Per type, a map from name to the first loaded object found with that name.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, UnityEngine.Object>> AssetCache = new Dictionary<Type, Dictionary<string, UnityEngine.Object>>();
    private static GameObject _holder;

    /// <summary>True once vanilla prefabs are available (set by MarkVanillaAvailable).</summary>
    public static bool VanillaAvailable { get; private set; }

    /// <summary>Inactive holder of the prefab templates, made on first use and kept across scenes.</summary>
    public static Transform Holder
    {
        get
        {
            // Unity's == null is also true for a destroyed holder, so a new holder is made then.
            // Templates under the old one are gone with it.
            if (_holder == null)
            {
                _holder = new GameObject("FenriRo_Prefabs");
                // Clones parented here stay inactive in the hierarchy, so they do not act as live
                // objects in the scene.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);
                ModLog.Verbose("KyPrefabs: template holder '" + _holder.name + "' made (inactive, kept across scenes)");
            }
            return _holder.transform;
        }
    }

    /// <summary>Raised when vanilla prefabs become available.</summary>
    public static event Action VanillaPrefabsAvailable;

    /// <summary>Raised by RegisterAll once the added prefabs are in the network scene this session.</summary>
    public static event Action PrefabsRegistered;

    /// <summary>Hook one handler to VanillaPrefabsAvailable: runs it now when vanilla prefabs are
    /// available; it stays subscribed either way. Returns whether it ran now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool WhenVanillaAvailable(Action action)
    {
        if (action == null)
        {
            ModLog.Warn("KyPrefabs.WhenVanillaAvailable: no action given - returns false");
            return false;
        }
        // Subscribes before checking availability, so the action also runs on every later
        // MarkVanillaAvailable, even when it runs now. Calling this twice with one action
        // subscribes it twice.
        VanillaPrefabsAvailable += action;
        if (!VanillaAvailable)
        {
            ModLog.Verbose("KyPrefabs.WhenVanillaAvailable: vanilla prefabs not loaded yet - runs on the next ObjectDB copy (returns false)");
            return false;
        }
        // A throwing action still stays subscribed.
        try
        {
            action();
        }
        catch (Exception ex)
        {
            ModLog.Error("KyPrefabs.WhenVanillaAvailable: the action failed now (" + ex.GetType().FullName + ": " + ex.Message + ") - it stays subscribed for the next copy, returns false");
            return false;
        }
        ModLog.Verbose("KyPrefabs.WhenVanillaAvailable: vanilla prefabs already available - ran now (returns true)");
        return true;
    }

    /// <summary>Clone a prefab found by name (added, in the network scene or in ObjectDB) as a
    /// template under the inactive holder, renamed to the given name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Clone(string name, string baseName)
    {
        // GetCallingAssembly has to see the mod's frame. NoInlining on the public entry points
        // stops them being inlined into the caller.
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        GameObject prefab = Find(baseName);
        if (prefab == null)
        {
            ModLog.Warn(ctx, string.Format("KyPrefabs.Clone: '{0}' not made - base prefab '{1}' not found (vanilla ", name, baseName) + string.Format("available={0})", VanillaAvailable));
            return null;
        }
        ModLog.Every("KyPrefabs.Clone:110", 2d, "KyPrefabs.Clone returns");
        return CloneOf(ctx, name, prefab);
    }

    /// <summary>Clone an explicit prefab asset as-is under the inactive holder, renamed to the given name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Clone(string name, GameObject source)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        if (source == null)
        {
            ModLog.Warn(ctx, "KyPrefabs.Clone: '" + name + "' not made - the source prefab is null");
            return null;
        }
        ModLog.Every("KyPrefabs.Clone:127", 2d, "KyPrefabs.Clone returns");
        return CloneOf(ctx, name, source);
    }

    /// <summary>
    /// The clone is not added. Get and Clone find it by name only after Add.
    /// </summary>
    private static GameObject CloneOf(ModContext ctx, string name, GameObject source)
    {
        // With worldPositionStays false, the clone keeps the source's local position, rotation and
        // scale under the holder.
        GameObject clone = UnityEngine.Object.Instantiate<GameObject>(source, Holder, false);
        // Instantiate names the copy with a "(Clone)" suffix. This name is the one Add hashes
        // later.
        clone.name = name;
        ModLog.Verbose(ctx, string.Format("KyPrefabs: '{0}' cloned from '{1}' (children={2}, ", name, source.name, clone.transform.childCount)
            + string.Format("netview={0})", clone.GetComponent<ZNetView>() != null));
        return clone;
    }

    /// <summary>Make a plain empty prefab under the shared holder (inactive).
    /// addZNetView adds a ZNetView so the object replicates over the network.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject CreateEmpty(string name, bool addZNetView = true)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(Holder, false);
        if (addZNetView)
        {
            prefab.AddComponent<ZNetView>();
        }
        ModLog.Verbose(ctx, string.Format("KyPrefabs: empty prefab '{0}' made (netview={1})", name, addZNetView));
        return prefab;
    }

    /// <summary>Make a prefab visible to the name lookups (Get, Clone) and put it into the
    /// network scene when one is running. Refused when another prefab with this name was added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Add(GameObject prefab)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        if (prefab == null)
        {
            ModLog.Warn(ctx, "KyPrefabs.Add: null prefab ignored");
            return false;
        }
        // The hash is taken from the name at this moment. Renaming the prefab afterwards leaves it
        // under the old name.
        int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
        GameObject other;
        // Adding the same prefab again is accepted and tries the scene registration again. A
        // different prefab under a taken name is refused.
        if (Added.TryGetValue(hash, out other) && other != prefab)
        {
            ModLog.Warn(ctx, "KyPrefabs.Add: '" + prefab.name + "' refused - another prefab with this name was added before " + string.Format("(hash {0})", hash));
            return false;
        }
        Added[hash] = prefab;
        // Without a running network scene the prefab is only recorded, and RegisterAll puts it in
        // later.
        bool inScene = ZNetScene.instance != null && Register(ZNetScene.instance, prefab);
        ModLog.Verbose(ctx, string.Format("KyPrefabs: '{0}' added (hash {1}, in the network scene now={2}, total ", prefab.name, hash, inScene)
            + string.Format("added={0})", Added.Count));
        // True once recorded, even when the scene refused the prefab.
        return Added.ContainsKey(hash);
    }

    /// <summary>Look up a prefab by name. Resolution order: prefabs added via Add → ZNetScene
    /// prefabs → ObjectDB items, then any loaded GameObject asset with that name as fallback.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject Get(string name)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        GameObject prefab = Find(name);
        if (prefab == null)
        {
            ModLog.Verbose(ctx, string.Format("KyPrefabs.Get: '{0}' not found (added={1}, znetscene={2}, ", name, Added.Count, ZNetScene.instance != null)
                + string.Format("objectdb={0})", ObjectDB.instance != null));
        }
        return prefab;
    }

    /// <summary>Fetch any loaded asset by type and name. Cached per type; the cache of a type is
    /// rebuilt when the cached asset of that name was destroyed, and cleared when vanilla prefabs
    /// become available.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static T Asset<T>(string name) where T : UnityEngine.Object
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        T asset = AssetOf(typeof(T), name) as T;
        ModLog.Verbose(ctx, "KyPrefabs.Asset<" + typeof(T).Name + ">: '" + name + "' " + (asset != null ? "found" : "not found"));
        return asset;
    }

    /// <summary>
    /// Order: added prefabs, network scene prefabs, ObjectDB items, then any loaded GameObject with
    /// that name.
    /// </summary>
    private static GameObject Find(string name)
    {
        // A null or empty name returns null before any lookup or cache build.
        if (string.IsNullOrEmpty(name))
        {
            ModLog.Verbose("KyPrefabs.Find: no name given ('" + name + "') - returns <none>");
            return null;
        }
        int hash = StringExtensionMethods.GetStableHashCode(name);
        GameObject added;
        // A destroyed added prefab compares equal to null, so the lookup falls through to the
        // game's prefabs.
        if (Added.TryGetValue(hash, out added) && added != null)
        {
            if (CoreLog.On) ModLog.Verbose(string.Format("KyPrefabs.Find: '{0}' -> added by a mod (hash {1})", name, hash));
            return added;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hash) : null;
        if (prefab != null)
        {
            if (CoreLog.On) ModLog.Verbose("KyPrefabs.Find: '" + name + "' -> network scene prefab '" + prefab.name + "'");
            return prefab;
        }
        GameObject obj = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        // The fallback can return inactive templates and assets that are not in the scene, since
        // Resources.FindObjectsOfTypeAll includes them.
        GameObject result = obj != null ? obj : AssetOf(typeof(GameObject), name) as GameObject;
        if (CoreLog.On)
            ModLog.Verbose(string.Format("KyPrefabs.Find: '{0}' -> {1} (scene={2}, ", name, result == null ? "<none>" : result.name, prefab != null)
                + string.Format("objectdb item={0})", obj != null));
        return result;
    }

    /// <summary>
    /// The cache is built only when the type is new or the cached object under this name was
    /// destroyed. A name that was never present causes no rebuild, so objects loaded later show up
    /// only after MarkVanillaAvailable clears the cache.
    /// </summary>
    private static UnityEngine.Object AssetOf(Type type, string name)
    {
        Dictionary<string, UnityEngine.Object> cache;
        UnityEngine.Object asset;
        UnityEngine.Object loaded;
        if (!AssetCache.TryGetValue(type, out cache) || (cache.TryGetValue(name ?? "", out asset) && asset == null))
        {
            cache = new Dictionary<string, UnityEngine.Object>();
            foreach (UnityEngine.Object found in Resources.FindObjectsOfTypeAll(type))
                if (found != null && !cache.ContainsKey(found.name)) cache[found.name] = found;
            AssetCache[type] = cache;
            ModLog.Verbose(string.Format("KyPrefabs: asset cache of {0} built - {1} name(s)", type.Name, cache.Count));
        }
        cache.TryGetValue(name ?? "", out loaded);
        if (CoreLog.On)
            ModLog.Verbose("KyPrefabs.AssetOf: " + type.Name + " '" + name + "' -> " + (loaded == null ? "<none>" : loaded.name));
        return loaded;
    }

    /// <summary>Put every added prefab into the network scene's registries, then raise
    /// PrefabsRegistered. Returns the count.</summary>
    internal static int RegisterAll(ZNetScene scene)
    {
        int added = 0;
        foreach (GameObject prefab in new List<GameObject>(Added.Values))
            if (prefab != null && Register(scene, prefab)) added++;
        ModLog.Verbose(string.Format("KyPrefabs: {0} of {1} added prefab(s) put into the network scene", added, Added.Count));
        // Raised on every call, even when no prefab was registered.
        int failed = Raise(PrefabsRegistered, "PrefabsRegistered");
        ModLog.Verbose(string.Format("KyPrefabs.RegisterAll: returns {0} (handlers failed={1})", added, failed));
        return added;
    }

    /// <summary>Vanilla prefabs are now visible: clears the asset cache and raises
    /// VanillaPrefabsAvailable.</summary>
    internal static bool MarkVanillaAvailable()
    {
        VanillaAvailable = true;
        // Forces the next asset lookup to rescan, so objects loaded since the last build become
        // visible.
        AssetCache.Clear();
        // Raised on each call, so subscribed handlers run again every time.
        Raise(VanillaPrefabsAvailable, "VanillaPrefabsAvailable");
        ModLog.Verbose("KyPrefabs: vanilla prefabs available (listeners" + string.Format("={0})", VanillaPrefabsAvailable == null ? 0 : VanillaPrefabsAvailable.GetInvocationList().Length));
        return VanillaAvailable;
    }

    /// <summary>Enter one prefab into the network scene's prefab list and name map.
    /// A prefab already there under this name counts only when it is the same one.</summary>
    private static bool Register(ZNetScene scene, GameObject prefab)
    {
        int hash = StringExtensionMethods.GetStableHashCode(prefab.name);
        // The map is read by reflection. When the field is absent nothing can be registered.
        Dictionary<int, GameObject> map = KyPrefabsScene.Named(scene);
        if (map == null)
        {
            ModLog.Warn("KyPrefabs: ZNetScene.m_namedPrefabs not readable - '" + prefab.name + "' not registered");
            return false;
        }
        GameObject existing;
        // A taken name counts as success only for this very prefab. In that case no second list
        // entry is made.
        if (map.TryGetValue(hash, out existing))
        {
            bool same = existing == prefab;
            if (!same) ModLog.Warn("KyPrefabs: '" + prefab.name + "' not registered - the network scene already has another prefab with this name");
            return same;
        }
        // The list is chosen from the components present now. Add a ZNetView before Add, or the
        // prefab goes to the non-networked list.
        if (prefab.GetComponent<ZNetView>() != null) scene.m_prefabs.Add(prefab);
        else scene.m_nonNetViewPrefabs.Add(prefab);
        map[hash] = prefab;
        if (CoreLog.On) ModLog.Verbose(string.Format("KyPrefabs.Register: '{0}' in the network scene (hash {1}, ", prefab.name, hash) + string.Format("prefabs={0})", scene.m_prefabs.Count));
        return map.ContainsKey(hash);
    }

    /// <summary>Invoke a handler list; one failing handler is logged and the others still run.</summary>
    private static int Raise(Action handlers, string what)
    {
        int failed = 0;
        if (handlers == null)
        {
            if (CoreLog.On) ModLog.Verbose(string.Format("KyPrefabs.Raise: {0} has no listeners - returns {1}", what, failed));
            return failed;
        }
        // Each handler is invoked on its own, since a plain multicast call would stop at the first
        // exception.
        foreach (Delegate handler in handlers.GetInvocationList())
        {
            try
            {
                ((Action)handler)();
            }
            catch (Exception ex) { failed++; ModLog.Warn("KyPrefabs: a " + what + " handler (" + handler.Method.DeclaringType?.FullName + "." + handler.Method.Name + ") threw " + ex.GetType().FullName + ": " + ex.Message + " - the other handlers still run"); }
        }
        ModLog.Verbose(string.Format("KyPrefabs.Raise: {0} done - failed handlers={1}", what, failed));
        return failed;
    }
}

/// <summary>Reflective access to the private ZNetScene registries.</summary>
internal static class KyPrefabsScene
{
    /// <summary>ZNetScene.m_namedPrefabs (hash -> prefab), or null when absent.</summary>
    internal static Dictionary<int, GameObject> Named(ZNetScene scene)
    {
        // A null scene or a missing field gives null, which callers treat as not registered.
        Dictionary<int, GameObject> map = scene == null || NamedField == null
            ? null : NamedField.GetValue(scene) as Dictionary<int, GameObject>;
        if (map == null)
            ModLog.Verbose(string.Format("KyPrefabsScene.Named: no map (scene={0}, field={1})", scene != null, NamedField != null));
        return map;
    }

    /// <summary>
    /// Looked up once, when the type is first used.
    /// </summary>
    private static readonly FieldInfo NamedField =
        typeof(ZNetScene).GetField("m_namedPrefabs", BindingFlags.Instance | BindingFlags.NonPublic);
}
