using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;

namespace FenriRo.Common;

/// <summary>
/// Status effects added by mods. Added effects are put into the ObjectDB
/// (idempotent by name), so ObjectDB lookups find them.
///</summary>
public static class KyStatusEffects
{
    /// <summary>
    /// Matched by Unity object name, not by m_name. Adding order is kept.
    /// </summary>
    private static readonly List<StatusEffect> Added = new List<StatusEffect>();

    /// <summary>Register a StatusEffect; refused when another effect with the same name was added
    /// before. Puts it into the current ObjectDB when one exists.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Add(StatusEffect effect)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        if (effect == null)
        {
            ModLog.Warn(ctx, "KyStatusEffects.Add: null effect ignored");
            return false;
        }
        // Compares the object name, so two effects with equal m_name but different object names
        // are both accepted.
        StatusEffect other = Added.Find(delegate(StatusEffect e) { return e != null && e.name == effect.name; });
        if (other != null && other != effect)
        {
            ModLog.Warn(ctx, "KyStatusEffects.Add: '" + effect.name + "' refused - another effect with this name was added before");
            return false;
        }
        // The same effect added again is not listed twice, but is still pushed into the ObjectDB.
        if (other == null) Added.Add(effect);
        // Puts in every added effect the ObjectDB lacks, not only this one.
        int inDb = ObjectDB.instance != null ? PutInto(ObjectDB.instance) : 0;
        ModLog.Verbose(ctx, string.Format("KyStatusEffects: '{0}' ({1}) added - total {2}, put into the current ", effect.name, effect.m_name, Added.Count)
            + string.Format("ObjectDB now={0}", inDb));
        return Added.Contains(effect);
    }

    /// <summary>Idempotent: put every added effect that the ObjectDB lacks by name into its
    /// m_StatusEffects. Returns the number put in.</summary>
    internal static int PutInto(ObjectDB db)
    {
        int put = 0;
        if (db == null)
        {
            ModLog.Verbose("KyStatusEffects.PutInto: no ObjectDB - nothing put in");
            return put;
        }
        foreach (StatusEffect effect in Added)
        {
            // An effect whose name the ObjectDB already has is skipped, so an existing entry with
            // that name stays.
            if (effect == null || db.m_StatusEffects.Exists(delegate(StatusEffect e) { return e != null && e.name == effect.name; })) continue;
            db.m_StatusEffects.Add(effect);
            put++;
        }
        if (CoreLog.On || put > 0)
        {
            ModLog.Verbose(string.Format("KyStatusEffects.PutInto: {0} of {1} effect(s) put into ObjectDB '{2}' ", put, Added.Count, db.name) + string.Format("(now {0})", db.m_StatusEffects.Count));
        }
        return put;
    }
}
