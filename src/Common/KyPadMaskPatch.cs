using HarmonyLib;
using FenriRo.Core;

namespace FenriRo.Common
{
    // Answers "not pressed" for buttons a mod has claimed, at the point where the game reads them:
    // TryGetButtonState. Free buttons go through the game's own code unchanged.
    [HarmonyPatch(typeof(ZInput), "TryGetButtonState")]
    internal static class KyPadMaskPatch
    {
        /// <summary>
        /// Priority.First puts this prefix ahead of other prefixes on TryGetButtonState.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(ZInput __instance, string name, ref bool __result)
        {
            if (!KyPadMask.Blocks(__instance, name))
            {
                if (CoreLog.On)
                {
                    ModLog.Every(
                        "KyPadMaskPatch.Prefix:free",
                        5.0,
                        "KyPadMaskPatch.Prefix: " + name + " read by the game as usual");
                }

                // True lets the game's own TryGetButtonState run, so a free button reads exactly
                // as it would without this patch.
                return true;
            }

            __result = false;
            if (CoreLog.On)
            {
                ModLog.Every(
                    "KyPadMaskPatch.Prefix:" + name,
                    2.0,
                    "KyPadMaskPatch.Prefix: " + name + " claimed by a mod - reads as not pressed");
            }

            // False skips the game's method, so the caller gets the false set above.
            return false;
        }
    }
}
