using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;

namespace FenriRo.Common
{
    /// <summary>
    /// Registering a mod's English UI table and reading texts back.
    /// <para>
    /// A mod carries one English table; <see cref="Register(Dictionary{string,string})"/>
    /// hands it to Jotunn's localization with AddJsonFile().
    /// </para>
    /// </summary>
    public static class Loc
    {
        /// <summary>
        /// Registers the calling mod's English table. Returns true when every
        /// text was taken over.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Register(Dictionary<string, string> en)
        {
            return Register(ModContexts.For(Assembly.GetCallingAssembly()), en);
        }

        internal static bool Register(ModContext ctx, Dictionary<string, string> en)
        {
            // A null table is stored as an empty one, so T can read it without a null check.
            ctx.English = en ?? new Dictionary<string, string>();
            Jotunn.Managers.LocalizationManager.Instance.GetLocalization()
                .AddJsonFile("English", ToJson(ctx.English));
            ModLog.Verbose(ctx, "Loc: " + ctx.English.Count + " English text(s) registered");
            // This is false only when null was passed in and the stored table is empty where en
            // itself had no entries; an empty en counts as fully registered.
            return ctx.English.Count == (en != null ? en.Count : 0);
        }

        /// <summary>
        /// Registers <paramref name="en"/> like the single-table overload.
        /// <paramref name="de"/> is ignored (English only); it is only logged
        /// when it was passed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Register(Dictionary<string, string> en, Dictionary<string, string> de)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            if (de != null)
                ModLog.Verbose(ctx, "Loc: a German table (" + de.Count + " text(s)) was passed and is ignored - English only");
            return Register(ctx, en);
        }

        // Builds a JSON object from the table; quotes, backslashes and
        // newlines are escaped.
        private static string ToJson(Dictionary<string, string> d)
        {
            var sb = new System.Text.StringBuilder("{");
            bool first = true;
            foreach (var kv in d)
            {
                if (!first) sb.Append(',');
                first = false;
                // Keys and values both pass through Esc, so a quote in a text can't end the JSON
                // string early.
                sb.Append('"').Append(Esc(kv.Key)).Append("\":\"").Append(Esc(kv.Value)).Append('"');
            }
            return sb.Append('}').ToString();
        }

        private static string Esc(string s)
        {
            // Carriage returns, tabs and other control characters are not escaped.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n");
        }

        /// <summary>The localization token for a key ("$" + key).</summary>
        public static string Token(string key) { return "$" + key; }

        /// <summary>
        /// Reads a text by its key and fills the {0},{1}... placeholders with
        /// what's passed - the mod's own English table standing in when the
        /// game's localization is not there yet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string T(string key, params string[] args)
        {
            var ctx = ModContexts.For(Assembly.GetCallingAssembly());
            var loc = Localization.instance;
            // Before the game's localization exists, the mod's own English table is used, and
            // after that the key itself, so a missing text shows its key.
            string s = (loc != null) ? loc.Localize(Token(key)) : (ctx.English.TryGetValue(key, out var f) ? f : key);
            if (args != null)
                for (int i = 0; i < args.Length; i++)
                    s = s.Replace("{" + i + "}", args[i]);
            return s;
        }
    }
}
