using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Core;
using UnityEngine;

namespace FenriRo.Common
{
    // One row of a key-hint panel: a key, what it does, and how the
    // hint reacts when the key is rebound.
    //
    // Key is a mod's own config entry, never a copy of its value, so a rebind
    // in the config file is seen. Null for an action that is not bound to a
    // key.
    //
    // Button names the button the hint is rendered over.
    public sealed class KyKeyHint
    {
        public ConfigEntry<KeyCode> Key;

        public string Button = "";
        public string GamepadButton = "";

        // What the key does, in plain words: "Make an arrow".
        public string Hint = "";

        // The gamepad setting behind the key; a rebind of it marks
        // the panel stale too.
        public KyPadCombo PadCombo;
    }

    public static class KyKeyHints
    {
        private static readonly Dictionary<string, Panel> Panels =
            new Dictionary<string, Panel>();

        // Registers a panel for one piece.
        //
        // False on an empty piece name, an empty list or a second panel for
        // the same piece - the first one wins.
        //
        // A rebind of a row's key or pad setting marks the panel stale, so the
        // next show reads the key the player bound.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static bool Add(string itemPrefab, params KyKeyHint[] hints)
        {
            ModContext ctx = ModContexts.For(System.Reflection.Assembly.GetCallingAssembly());
            // A null array and null rows are dropped, and the rows are copied, so later edits to
            // the caller's array do not reach the panel.
            KyKeyHint[] rows = (hints ?? new KyKeyHint[0]).Where(h => h != null).ToArray();
            // IsNullOrEmpty must come first: ContainsKey throws on a null key. Names are matched
            // case-sensitively.
            if (string.IsNullOrEmpty(itemPrefab) || rows.Length == 0 || Panels.ContainsKey(itemPrefab))
            {
                ModLog.Warn(ctx,
                    $"{nameof(KyKeyHints)}.{nameof(Add)}: not kept - item='{itemPrefab}', rows={rows.Length}, already has a "
                    + $"panel={itemPrefab != null && Panels.ContainsKey(itemPrefab)}");
                return false;
            }

            // Starts stale so the first show draws it.
            Panel panel = new Panel { Hints = rows, Dirty = true };
            // A rebind marks the panel stale; the next show redraws it.
            foreach (KyKeyHint hint in rows)
            {
                if (hint.Key != null)
                {
                    // Each handler captures this panel, so a rebind reaches only the panels that
                    // hold that entry.
                    hint.Key.SettingChanged += (_, __) => panel.Dirty = true;
                }
            }
            // The pad setting too.
            foreach (KyKeyHint hint in rows)
            {
                if (hint.PadCombo?.Setting != null)
                {
                    hint.PadCombo.Setting.SettingChanged += (_, __) => panel.Dirty = true;
                }
            }
            Panels[itemPrefab] = panel;
            ModLog.Verbose(ctx,
                $"{nameof(KyKeyHints)}: panel for '{itemPrefab}' kept - {rows.Length} row(s), panels {Panels.Count}");
            // Always true here, since the panel was stored just above.
            return Panels.ContainsKey(itemPrefab);
        }

        // The panel registered for this piece, for the part that renders it;
        // null when there is none.
        internal static Panel For(string itemPrefab)
        {
            // Null is looked up as "", which Add never stores, so it gives null.
            Panels.TryGetValue(itemPrefab ?? "", out Panel panel);
            if (CoreLog.Due($"{nameof(KyKeyHints)}.{nameof(For)}", 5.0))
            {
                ModLog.Every($"{nameof(KyKeyHints)}.{nameof(For)}", 5.0,
                    $"{nameof(KyKeyHints)}.{nameof(For)}: '{itemPrefab}' -> "
                    + (panel == null ? "<none>" : $"{panel.Hints.Length} row(s)"));
            }
            return panel;
        }

        // Marks every registered panel stale, so the next show reads the keys'
        // current values, and returns how many were marked.
        //
        // Redraw() is for a mod that changed a key without SettingChanged
        // reaching the panel. Panels are marked, not redrawn: the next show
        // redraws them.
        public static int Redraw()
        {
            ModLog.Every($"{nameof(KyKeyHints)}.{nameof(Redraw)}:76", 2.0, $"{nameof(KyKeyHints)}.{nameof(Redraw)} returns");
            return MarkAllDirty();
        }

        /// <summary>
        /// Only sets flags; drawing happens at the next show.
        /// </summary>
        internal static int MarkAllDirty()
        {
            foreach (Panel panel in Panels.Values)
            {
                panel.Dirty = true;
            }
            ModLog.Verbose(
                $"{nameof(KyKeyHints)}.{nameof(MarkAllDirty)}: {Panels.Count} panel(s) redrawn on next show");
            return Panels.Count;
        }

        internal sealed class Panel
        {
            // Marked stale - the next show redraws it.
            internal bool Dirty;

            internal KyKeyHint[] Hints;
        }
    }
}
