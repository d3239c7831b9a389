using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using FenriRo.Core;

namespace FenriRo.Common;

/// <summary>
/// Localization: per-mod English lookup tables, pushed into the game through
/// GameSink when it is set, and text lookups that resolve through the game's
/// Localization singleton at call time (falling back to the mod's English table).
///</summary>
public static class Loc
{
    /// <summary>Token pusher into the game's localization; returns the number of texts put in.
    /// Null until set.</summary>
    internal static System.Func<Dictionary<string, string>, int> GameSink;

    /// <summary>Register the calling mod's English lookup table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Register(Dictionary<string, string> en)
    {
        ModLog.Every("Loc.Register:33", 2, "Loc.Register returns");
        // NoInlining keeps GetCallingAssembly pointing at the mod rather than at this library.
        return Register(ModContexts.For(Assembly.GetCallingAssembly()), en);
    }

    internal static bool Register(ModContext ctx, Dictionary<string, string> en)
    {
        // Replaces the mod's table, so a second call drops earlier texts. A null table becomes
        // empty.
        ctx.English = en ?? new Dictionary<string, string>();
        // Without a sink, the texts reach the game only when it loads its language.
        int pushed = GameSink != null ? GameSink(ctx.English) : 0;
        ModLog.Verbose(ctx, string.Format("Loc: {0} English text(s) registered, {1} put into the game now (the rest when the ", ctx.English.Count, pushed) + "game loads its language)");
        // Always true: the table is en itself, or empty when en is null.
        return ctx.English.Count == (en != null ? en.Count : 0);
    }

    /// <summary>Two-table form Register(English, German): the German table is accepted and
    /// ignored - every text resolves through the English table.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool Register(Dictionary<string,string> en, Dictionary<string,string> de)
    {
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        if (de != null) ModLog.Verbose(ctx, string.Format("Loc: a German table ({0} text(s)) was passed and is ignored - English only", de.Count));
        return Register(ctx, en);
    }

    /// <summary>'$' + key, for builders that store the token.</summary>
    public static string Token(string key) { ModLog.Every("Loc.Token:65", 2, "Loc.Token returns"); return "$" + key; }

    /// <summary>Text of key: through the game's Localization when present, otherwise the mod's
    /// English text (the key itself when absent); '{0}' '{1}' ... are replaced by args in order.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string T(string key, params string[] args)
    {
        if (CoreLog.Due("Loc.T", 2))
            ModLog.Every("Loc.T", 2, string.Format("Loc.T(key={0})", CoreLog.Shown(key!)));
        ModContext ctx = ModContexts.For(Assembly.GetCallingAssembly());
        Localization loc = Localization.instance;
        // When the game's Localization exists, the mod's table is not consulted and the game's
        // result is returned as is. The key is passed without '$'.
        string text = loc != null ? loc.Localize("$" + key) : (ctx.English.TryGetValue(key, out string en) ? en : key);
        // Plain text replacement, not string.Format, so other braces stay. Example: "Hi {0} {1}"
        // with args ("Ann") gives "Hi Ann {1}".
        if (args != null) for (int i = 0; i < args.Length; i++) text = text.Replace("{" + i + "}", args[i]);
        if (CoreLog.Due("Loc.T:70", 2))
            ModLog.Every("Loc.T:70", 2, string.Format("Loc.T: returns {0} (line 70)", CoreLog.Shown(text!)));
        return text;
    }
}
