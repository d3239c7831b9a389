using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;

namespace FenriRo.Common;

/// <summary>
/// Routed-RPC router (client<->server network communication between mods).
/// Registration is by name (router.Register with a ZPackage param) and survives
/// ZRoutedRpc replacement: a new router instance is detected by identity and every
/// known message is registered in it again; names already registered in the current
/// router are not registered twice. A failing handler never propagates into the game.
///</summary>
public static class KyRpc
{
    /// <summary>
    /// Maps each name to its handler and owning mod. One entry per name across all mods.
    /// </summary>
    private static readonly Dictionary<string, Entry> Entries = new Dictionary<string, Entry>();
    /// <summary>
    /// Holds only the names registered in _registeredIn. It is emptied when the router instance
    /// changes.
    /// </summary>
    private static readonly HashSet<string> RegisteredNames = new HashSet<string>();
    private static ZRoutedRpc _registeredIn;

    /// <summary>True on the dedicated or listening server.</summary>
    public static bool IsServer
    {
        get { return ZNet.instance != null && ZNet.instance.IsServer(); }
    }

    /// <summary>Register a routed message name to a handler. Safe early: the message is
    /// registered in the running router when one exists, otherwise by RegisterAll later.
    /// Returns false when name or handler is missing, or when another mod already
    /// registered the same name (the first wins).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Register(string name, System.Action<long, ZPackage> handler)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        bool wanted = !string.IsNullOrEmpty(name) && handler != null;
        bool clash;
        // Only an entry owned by another mod's context counts as a clash. The same mod registering
        // a name again is not refused.
        clash = wanted && Entries.TryGetValue(name, out Entry existing) && !ReferenceEquals(existing.Owner, ctx);
        if (!wanted || clash)
        {
            ModLog.Warn(ctx, string.Format("KyRpc.Register: '{0}' not registered - name set={1}, handler ", name, !string.IsNullOrEmpty(name))
                + string.Format("set={0}, used by another mod={1}", handler != null, clash));
            // Always false here.
            return wanted && !clash;
        }
        else
        {
            Entries[name] = new Entry { Handler = handler, Owner = ctx };
            bool wired = ZRoutedRpc.instance != null && RegisterIn(ZRoutedRpc.instance, name);
            ModLog.Verbose(ctx, string.Format("KyRpc.Register: '{0}' known (total {1}), registered in the running session={2}", name, Entries.Count, wired));

            // Always true, since the entry was just stored.
            return Entries.ContainsKey(name);
        }
    }

    /// <summary>Register every known message in the current router instance.
    /// Returns the number registered in it.</summary>
    internal static int RegisterAll()
    {
        int registered = 0;
        if (ZRoutedRpc.instance != null)
            foreach (string name in Entries.Keys)
                if (RegisterIn(ZRoutedRpc.instance, name)) registered++;
        ModLog.Verbose(string.Format("KyRpc.RegisterAll: {0} of {1} message(s) registered (session router ", registered, Entries.Count)
            + string.Format("present={0})", ZRoutedRpc.instance != null));
        return registered;
    }

    /// <summary>Send a routed message to the server. Returns false when the session router
    /// or the package is missing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ToServer(string name, ZPackage package)
    {
        ModContext  ctx  = ModContexts.For(Assembly.GetCallingAssembly());
        // A null package is never sent. The name is not checked against Entries.
        bool   sent = ZRoutedRpc.instance != null && package != null;
        if (sent) ZRoutedRpc.instance.InvokeRoutedRPC(name, package);
        ModLog.Verbose(ctx, string.Format("KyRpc.ToServer: '{0}' sent={1} (bytes={2}, ", name, sent, package == null ? 0 : package.Size())
            + string.Format("session={0})", ZRoutedRpc.instance != null));
        return sent;
    }

    /// <summary>Send a routed message addressed to everybody (destination 0). Returns false
    /// when the session router or the package is missing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ToEverybody(string name, ZPackage package)
    {
        ModContext  ctx  = ModContexts.For(Assembly.GetCallingAssembly());
        bool   sent = ZRoutedRpc.instance != null && package != null;
        if (sent) ZRoutedRpc.instance.InvokeRoutedRPC(0L, name, package);
        ModLog.Verbose(ctx, string.Format("KyRpc.ToEverybody: '{0}' sent={1} (bytes={2})", name, sent, package == null ? 0 : package.Size()));
        return sent;
    }

    /// <summary>Send a routed message to one peer. Returns false when the session router
    /// or the package is missing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool ToPeer(long peer, string name, ZPackage package)
    {
        ModContext  ctx  = ModContexts.For(Assembly.GetCallingAssembly());
        bool   sent = ZRoutedRpc.instance != null && package != null;
        if (sent) ZRoutedRpc.instance.InvokeRoutedRPC(peer, name, package);
        ModLog.Verbose(ctx, string.Format("KyRpc.ToPeer: '{0}' to {1} sent={2}", name, peer, sent));
        return sent;
    }

    /// <summary>
    /// Returns true when the name is registered in this router, whether now or earlier.
    /// </summary>
    private static bool RegisterIn(ZRoutedRpc router, string name)
    {
        // Compared by reference. A router rebuilt for a new session starts with no names
        // registered.
        if (!ReferenceEquals(router, _registeredIn))
        {
            // New router instance: the names registered in the old one no longer count.
            _registeredIn = router;
            RegisteredNames.Clear();
        }
        if (RegisteredNames.Contains(name))
        {
            ModLog.Verbose("KyRpc.RegisterIn: '" + name + "' already in this session");
            return RegisteredNames.Contains(name);
        }
        Entry entry = Entries[name];
        try
        {
            // The lambda captures this entry, so the current router keeps calling the handler
            // stored at this moment.
            router.Register<ZPackage>(name, (System.Action<long, ZPackage>)((sender, pkg) => Dispatch(name, entry, sender, pkg)));
            // Added only after the game accepted the name. A refused name is retried, and warned
            // about again, on later calls for the same router.
            RegisteredNames.Add(name);
        }
        catch (ArgumentException ex)
        {
            // The game refuses a second registration under one name: another mod
            // registered it directly earlier in this session.
            ModLog.Warn(entry.Owner, "KyRpc.RegisterIn: '" + name + "' refused by the game (" + ex.GetType().FullName + ": " + ex.Message + ") - another mod registered the same name directly; this message is not received");
        }
        ModLog.Verbose(entry.Owner, string.Format("KyRpc.RegisterIn: '{0}' registered={1}", name, RegisteredNames.Contains(name)));
        return RegisteredNames.Contains(name);
    }

    /// <summary>
    /// Catching here keeps handler exceptions out of the game's message handling.
    /// </summary>
    private static void Dispatch(string name, Entry entry, long sender, ZPackage package)
    {
        try { entry.Handler(sender, package); }
        catch (Exception ex) { ModLog.Error(entry.Owner, string.Format("KyRpc: handler of '{0}' from {1} failed ({2}: {3}) - the ", name, sender, ex.GetType().FullName, ex.Message) + "message is dropped\n" + ex.StackTrace); }
        ModLog.Verbose(entry.Owner, string.Format("KyRpc.Dispatch: '{0}' from {1} handled", name, sender));
    }

    /// <summary>
    /// Owner decides which mod is logged for the message and who may register the name again.
    /// </summary>
    private sealed class Entry
    {
        internal System.Action<long, ZPackage> Handler;
        internal ModContext  Owner;
    }
}
