using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;

namespace FenriRo.Common
{
    /// <summary>
    /// Where a mod keeps files it can re-create on its own - inside
    /// BepInEx's cache folder (BepInEx.Paths.CachePath).
    /// </summary>
    public static class ModCache
    {
        /// <summary>The mod's own cache folder, created if missing. Returns its path.</summary>
        public static string Dir(string modName)
        {
            var dir = Path.Combine(Paths.CachePath, modName);
            // CreateDirectory does nothing when the folder already exists, so Dir can be called on
            // every use.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Full path of a file inside that folder (it may not exist yet).</summary>
        public static string File(string modName, string fileName)
        {
            return Path.Combine(Dir(modName), fileName);
        }
    }
}
