using System.Runtime.CompilerServices;
using System.Reflection;

namespace FenriRo.Common
{
    /// <summary>
    /// The shared build-menu category for the mods built on this library -
    /// every Piece they add should live in it, so the player finds them in
    /// one place.
    /// </summary>
    public static class KyCategory
    {
        /// <summary>
        /// The category's display name, as seen in the hammer's build menu.
        /// </summary>
        public const string Name = "KY-Items";

        /// <summary>Logs which piece goes into the category and returns the category name.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string For(string piece)
        {
            // Every piece gets the same name back; the piece name is only logged.
            ModLog.Verbose(ModContexts.For(Assembly.GetCallingAssembly()), "KyCategory: piece '" + piece + "' goes into the build menu category '" + Name + "'");
            return Name;
        }
    }
}
