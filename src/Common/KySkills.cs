using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common;

/// <summary>
/// Custom skills: a SkillDef per skill type, with the enum value derived from the
/// skill's identifier and its name and description registered as English texts
/// under a generated token.
///</summary>
public static class KySkills
{
    /// <summary>
    /// Keyed by the derived enum value. Identifiers that give the same number share one definition.
    /// </summary>
    private static readonly Dictionary<Skills.SkillType, Skills.SkillDef> Defs = new Dictionary<Skills.SkillType, Skills.SkillDef>();

    /// <summary>Register a custom skill: enum value from the identifier, name/description under a
    /// generated token, icon sprite and per-level increase step. A skill type registered before
    /// keeps its definition.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Skills.SkillType Add(string identifier, string name, string description, Sprite icon, float increaseStep = 1f)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        Skills.SkillType skillType = (Skills.SkillType) KySkillRules.TypeNumber(identifier);
        // The first registration wins. Later calls for this type change no icon, name, description
        // or step, but still return the type.
        if (!Defs.ContainsKey(skillType))
        {
            // A null description is stored as an empty text.
            Defs[skillType] = new Skills.SkillDef { m_skill = skillType, m_icon = icon, m_description = description ?? "", m_increseStep = increaseStep };
            string token = KySkillRules.TokenFor((int) skillType);
            // The texts go into this library's own English table, not the calling mod's table.
            ModContexts.For(typeof(KySkills)).English[token] = name ?? identifier;
            ModContexts.For(typeof(KySkills)).English[token + "_description"] = description ?? "";
            // Only the name is pushed into the game here, and only when a sink is set.
            Loc.GameSink?.Invoke(new Dictionary<string, string> { { token, name ?? identifier } });
        }
        ModLog.Verbose(ctx, string.Format("KySkills: '{0}' = {1} ('{2}', step {3}, icon={4}) - skills ", identifier, (int) skillType, name, increaseStep, icon != null)
            + string.Format("added {0}", Defs.Count));
        return skillType;
    }

    /// <summary>Icon of a registered skill; false for non-mod types.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetIcon(Skills.SkillType type, Sprite icon)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        Skills.SkillDef def;
        bool found = Defs.TryGetValue(type, out def);
        // The definition is held by reference, so this changes the stored one.
        if (found) def.m_icon = icon;
        ModLog.Verbose(ctx, string.Format("KySkills.SetIcon: {0} icon={1} -> {2}", (int) type, icon != null, found ? "set" : "not a mod skill, ignored"));
        return found;
    }

    internal static bool IsCustom(Skills.SkillType type)
    {
        bool custom = Defs.ContainsKey(type);
        if (CoreLog.Due("KySkills.IsCustom", 5))
            ModLog.Every("KySkills.IsCustom", 5, string.Format("KySkills.IsCustom: {0} -> {1}", (int) type, custom));
        return custom;
    }

    internal static Skills.SkillDef Def(Skills.SkillType type)
    {
        Skills.SkillDef def;
        Defs.TryGetValue(type, out def);
        if (CoreLog.Due("KySkills.Def", 5))
            ModLog.Every("KySkills.Def", 5, string.Format("KySkills.Def: {0} -> {1}", (int) type, def == null ? "<none>" : "custom"));
        return def;
    }
}
