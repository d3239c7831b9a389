using System.Collections.Generic;
using HarmonyLib;
using FenriRo.Ui;
using UnityEngine;

namespace FenriRo.Common
{
    /// <summary>
    /// One switch for "the player must not act while one of my menus is
    /// open": freezes player movement by saying a text entry is visible
    /// and stops the mouse wheel from driving the camera/FOV.
    /// </summary>
    public static class UiInputLock
    {
        private static Harmony _harmony;
        private static int _patched;
        private static readonly HashSet<string> Holders = new HashSet<string>();

        /// How many things asked for the lock.
        public static int Count { get { return Holders.Count; } }

        /// <summary>
        /// Installs the patches once; later calls do nothing.
        /// Returns true if a game method could be patched.
        /// </summary>
        public static bool Install(string modGuid)
        {
            // A second call returns the first result without patching again, even if the first
            // install failed and left _patched at 0.
            if (_harmony != null) return _patched > 0;
            try
            {
                _harmony = new Harmony(modGuid + ".uilock");

                var isVisible = AccessTools.Method(typeof(TextInput), "IsVisible");
                if (isVisible != null)
                {
                    _harmony.Patch(isVisible,
                        postfix: new HarmonyMethod(typeof(UiInputLock), "VisiblePostfix"));
                    // _patched counts every patched method, so Install reports success if only one
                    // of the two kinds was found.
                    _patched++;
                }
                else
                {
                    UiLog.Warn("UiInputLock: TextInput.IsVisible not found - the player can still move while a menu is open");
                }

                foreach (var m in AccessTools.GetDeclaredMethods(typeof(ZInput)))
                {
                    // Only float-returning, non-generic overloads match, because ScrollPostfix
                    // takes its result as a ref float.
                    if (m.Name != "GetMouseScrollWheel" || m.ReturnType != typeof(float) || m.IsGenericMethod)
                        continue;
                    _harmony.Patch(m, postfix: new HarmonyMethod(typeof(UiInputLock), "ScrollPostfix"));
                    _patched++;
                }

                UiLog.Verbose(
                    "UiInputLock: " + _patched + " game method(s) patched (TextInput.IsVisible + ZInput.GetMouseScrollWheel)");
            }
            catch (HarmonyException ex)
            {
                UiLog.Warn("UiInputLock: patching failed: " + ex.Message);
            }
            catch (System.Exception ex)
            {
                UiLog.Warn("UiInputLock: install failed: " + ex.Message);
            }
            return _patched > 0;
        }

        /// <summary>
        /// Asks for the lock under a distinct name and releases the game cursor.
        /// Returns true when the holder is recorded.
        /// </summary>
        public static bool Hold(string who)
        {
            // Holders is a set, so holding twice under one name still needs only one Release;
            // different names stack and all must release.
            Holders.Add(who);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UiLog.Verbose("UiInputLock: held by '" + who + "' (" + Holders.Count + " holder(s))");
            return Holders.Contains(who);
        }

        /// <summary>Gives the lock back for that same name.</summary>
        public static bool Release(string who)
        {
            var before = Holders.Count;
            Holders.Remove(who);
            if (before != Holders.Count)
                UiLog.Verbose("UiInputLock: released by '" + who + "' (" + Holders.Count + " holder(s) left)");
            return !Holders.Contains(who);
        }

        private static void VisiblePostfix(ref bool __result)
        {
            // Claiming a text entry is visible is what makes the game freeze player movement; with
            // no holders the game's own answer stands.
            if (Holders.Count > 0) __result = true;
        }

        private static void ScrollPostfix(ref float __result)
        {
            // A zero wheel value leaves the camera and FOV where they are while a menu is open.
            if (Holders.Count > 0) __result = 0f;
        }
    }
}
