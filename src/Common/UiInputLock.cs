using System;
using System.Collections.Generic;
using HarmonyLib;
using FenriRo.Core;
using FenriRo.Ui;
using UnityEngine;

namespace FenriRo.Common
{
    // Keeps the player from acting while a mod menu is open, and unlocks and reveals the cursor
    // when a menu takes hold.
    //
    // While any holder is registered, TextInput.IsVisible reports true, so the game treats the
    // keyboard as taken by a text box, and ZInput.GetMouseScrollWheel reports 0, so the wheel
    // does not zoom the camera. A patch that cannot be applied is logged and skipped - never fatal.
    public static class UiInputLock
    {
        /// <summary>
        /// Set before any patching, so a first attempt that fails is never retried. Later calls
        /// only report how that first attempt went.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Number of game methods patched. Zero means a hold changes nothing the game sees.
        /// </summary>
        private static int _patched;
        /// <summary>
        /// A set, so a name counts once. Holding twice under the same name needs only one Release.
        /// </summary>
        private static readonly HashSet<string> Holders = new HashSet<string>();

        // How many holders are registered.
        public static int Count => Holders.Count;

        // Patches the game once per process; later calls return the same answer. True when at
        // least one patch is in place.
        public static bool Install(string modGuid)
        {
            if (_harmony != null)
            {
                var already = _patched > 0;
                if (CoreLog.On)
                {
                    ModLog.Verbose("UiInputLock.Install: returns " + CoreLog.Shown(already) + " (line 28)");
                }

                return already;
            }

            try
            {
                // The Harmony id comes from the caller's GUID, e.g. "my.mod" gives
                // "my.mod.uilock".
                _harmony = new Harmony(modGuid + ".uilock");

                // The text box: while a menu holds, the game sees an open text box.
                var isVisible = AccessTools.Method(typeof(global::TextInput), nameof(global::TextInput.IsVisible));
                if (isVisible != null)
                {
                    _harmony.Patch(
                        isVisible,
                        postfix: new HarmonyMethod(
                            typeof(UiInputLock),
                            nameof(VisiblePostfix)));
                    _patched++;
                }
                else
                {
                    UiLog.Warn("UiInputLock: TextInput.IsVisible not found - the player can still move while a menu is open");
                }

                // The camera zoom: every float-returning, non-generic GetMouseScrollWheel on ZInput.
                foreach (var m in AccessTools.GetDeclaredMethods(typeof(global::ZInput)))
                {
                    // Only float-returning, non-generic overloads are patched, because
                    // ScrollPostfix takes a ref float.
                    if (m.Name != "GetMouseScrollWheel" || m.ReturnType != typeof(float) || m.IsGenericMethod)
                    {
                        continue;
                    }

                    _harmony.Patch(
                        m,
                        postfix: new HarmonyMethod(
                            typeof(UiInputLock),
                            nameof(ScrollPostfix)));
                    _patched++;
                }

                UiLog.Verbose($"UiInputLock: {_patched} game method(s) patched (TextInput.IsVisible + ZInput.GetMouseScrollWheel)");
            }
            catch (HarmonyException ex)
            {
                UiLog.Warn("UiInputLock: patching failed: " + ex.Message);
            }
            catch (Exception ex)
            {
                UiLog.Warn("UiInputLock: install failed: " + ex.Message);
            }

            return _patched > 0;
        }

        // Registers a menu's hold and frees and reveals the mouse. True when the hold is set.
        public static bool Hold(string who)
        {
            Holders.Add(who);
            // The cursor is freed on every Hold, even a repeated one. Release leaves the cursor as
            // it is.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            UiLog.Verbose($"UiInputLock: held by '{who}' ({Holders.Count} holder(s))");
            // Always true: the name is in the set right after Add.
            return Holders.Contains(who);
        }

        // Releases a menu's hold. True when this holder is no longer registered.
        public static bool Release(string who)
        {
            var before = Holders.Count;
            Holders.Remove(who);
            if (before != Holders.Count)
            {
                UiLog.Verbose($"UiInputLock: released by '{who}' ({Holders.Count} holder(s) left)");
            }

            // Also true for a name that was never held.
            return !Holders.Contains(who);
        }

        private static void VisiblePostfix(ref bool __result)
        {
            ModLog.Every("UiInputLock.VisiblePostfix:116", 2.0, "UiInputLock.VisiblePostfix");

            // Only ever forces true. With no holder the game's own answer passes through.
            if (Holders.Count > 0)
            {
                __result = true;
            }
        }

        private static void ScrollPostfix(ref float __result)
        {
            ModLog.Every("UiInputLock.ScrollPostfix:124", 2.0, "UiInputLock.ScrollPostfix");

            if (Holders.Count > 0)
            {
                // The wheel reads 0 only while something holds, so zoom returns as soon as the
                // last holder releases.
                __result = 0f;
            }
        }
    }
}
