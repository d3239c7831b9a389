using System.IO;
using BepInEx;
using FenriRo.Core;

namespace FenriRo.Common;

/// <summary>
/// Per-mod subfolders of the BepInEx cache folder (BepInEx.Paths.CachePath).
/// The folder is created at call time.
///</summary>
public static class ModCache
{
    /// <summary>Cache subfolder of a mod, created under the BepInEx cache folder.</summary>
    public static string Dir(string modName)
    {
        if (CoreLog.Due("ModCache.Dir", 2))
            ModLog.Every("ModCache.Dir", 2, string.Format("ModCache.Dir(modName={0})", CoreLog.Shown(modName!)));
        // modName is not checked. A null name throws, and a rooted name replaces the cache path
        // entirely, as Path.Combine does.
        string path = Path.Combine(Paths.CachePath, modName);
        // A no-op when the folder exists, so every call can create it safely.
        Directory.CreateDirectory(path);
        if (CoreLog.Due("ModCache.Dir:19", 2))
            ModLog.Every("ModCache.Dir:19", 2, string.Format("ModCache.Dir: returns {0} (line 19)", CoreLog.Shown(path!)));
        return path;
    }

    /// <summary>Full path of a file in the mod's cache folder; the folder is created by Dir,
    /// the file itself is not.</summary>
    public static string File(string modName, string fileName) { ModLog.Every("ModCache.File:41", 2, "ModCache.File returns"); return Path.Combine(Dir(modName), fileName);
    }
}
