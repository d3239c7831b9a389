/*
 * Lets mods show their own windows on the shared UI root. Both Open overloads end in KyWindows.Add
 * with the mod GUID and window id. Close and IsOpen turn the same pair into a key with
 * KyWindowId.Make and ask KyWindows about that key.
 */
using System;
using FenriRo.Common;
using FenriRo.Features.Hub.Domain;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Ui;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Contracts
{
    public static class KyUi
    {
        /// <summary>
        /// Root and AnyOpen pass through to UiKit and the window stack; they hold no state of their
        /// own.
        /// </summary>
        public static VisualElement Root => UiKit.Root;

        public static bool AnyOpen => KyWindows.Stack.AnyOpen;

        /// <summary>
        /// Takes an already built element and passes it straight to KyWindows.Add, with no null
        /// check here.
        /// </summary>
        public static KyWindow Open(string modGuid, string id, VisualElement window, Action onClosed = null)
        {
            if (global::FenriRo.Core.CoreLog.Due("KyUi.Open", 2d))
            {
                ModLog.Every("KyUi.Open", 2d, "KyUi.Open(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ", id=" + global::FenriRo.Core.CoreLog.Shown(id) + ", window=" + global::FenriRo.Core.CoreLog.Shown(window) + ", onClosed=" + global::FenriRo.Core.CoreLog.Shown(onClosed) + ")");
            }
            KyWindow result = KyWindows.Add(modGuid, id, window, onClosed);
            if (global::FenriRo.Core.CoreLog.Due("KyUi.Open:32", 2d))
            {
                ModLog.Every("KyUi.Open:32", 2d, "KyUi.Open: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 32)");
            }
            return result;
        }

        /// <summary>
        /// Runs the builder through UiLog.Within for this mod. A missing or throwing builder gives
        /// null with a warning, and nothing is added. A builder that returns null is still passed
        /// on to KyWindows.Add.
        /// </summary>
        public static KyWindow Open(string modGuid, string id, Func<VisualElement> build, Action onClosed = null)
        {
            if (build == null)
            {
                ModLog.Warn("KyUi.Open: refused (guid '" + modGuid + "', id '" + id + "', no window builder)");
                return null;
            }
            VisualElement window;
            try
            {
                window = UiLog.Within<VisualElement>(modGuid, build);
            }
            catch (Exception e)
            {
                ModLog.Warn("KyUi.Open: the window builder of '" + modGuid + "' / '" + id + "' threw " + e.GetType().Name + ": " + e.Message);
                return null;
            }
            ModLog.Verbose("KyUi.Open: built '" + id + "' of '" + modGuid + "' as that mod (window " + (window == null ? "null" : "given") + ")");
            return KyWindows.Add(modGuid, id, window, onClosed);
        }

        public static bool Close(string modGuid, string id)
        {
            ModLog.Every("KyUi.Close:88", 2d, "KyUi.Close returns");
            // Returns whatever KyWindows.Remove reports for the key, with Close passed as a string
            // tag.
            return KyWindows.Remove(KyWindowId.Make(modGuid, id), "Close");
        }

        public static bool IsOpen(string modGuid, string id)
        {
            if (global::FenriRo.Core.CoreLog.Due("KyUi.IsOpen", 2d))
            {
                ModLog.Every("KyUi.IsOpen", 2d, "KyUi.IsOpen(modGuid=" + global::FenriRo.Core.CoreLog.Shown(modGuid) + ", id=" + global::FenriRo.Core.CoreLog.Shown(id) + ")");
            }
            string key = KyWindowId.Make(modGuid, id);
            // A null key from KyWindowId.Make counts as not open and is never passed to the stack.
            bool result = key != null && KyWindows.Stack.IsOpen(key);
            if (global::FenriRo.Core.CoreLog.Due("KyUi.IsOpen:59", 2d))
            {
                ModLog.Every("KyUi.IsOpen:59", 2d, "KyUi.IsOpen: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 59)");
            }
            return result;
        }
    }
}
