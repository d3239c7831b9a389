using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Domain;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FenriRo.Integrations.Valheim
{
    /// <summary>
    /// The own key-hint panel of a modded item: a copy of the game's build hints with the mod's own key-hint rows in
    /// place of the build rows - one panel per distinct item, built on first sight, from the end
    /// of <c>KeyHints.Start</c> onwards.
    /// </summary>
    /// <remarks>
    /// Only the ROWS are replaced; the copy's input hint keeps switching between the keyboard and gamepad sides.
    /// A panel is rebuilt when it is marked dirty, e.g. after an input layout change.
    /// </remarks>
    internal static class KeyHintPanels
    {
        private const string NoPadRowText = "NOT found (build hints have no gamepad text row)";

        private static GameObject _baseKey;   // template row: keyboard (a copy of the game's build row)
        private static GameObject _basePad;   // template row: gamepad (the build hints' own gamepad row)
        private static readonly Dictionary<string, GameObject> Panels = new Dictionary<string, GameObject>();
        private static readonly AccessTools.FieldRef<KeyHints, bool> HintsEnabled = AccessTools.FieldRefAccess<KeyHints, bool>("m_keyHintsEnabled");
        private static KeyHints _owner;
        private static bool _layoutHooked;

        /// <summary>Builds the templates once and reacts to later input layout switches - at the end of KeyHints.Start.</summary>
        internal static bool Start(KeyHints hints)
        {
            _owner = hints;
            // Panels from an earlier KeyHints are forgotten here, not destroyed, so Update builds
            // fresh ones under the new owner.
            Panels.Clear();
            var input = hints.m_buildHints.GetComponent<UIInputHint>();
            var keys = input?.m_mouseKeyboardHint?.transform;
            var place = keys == null ? null : keys.Find("Place")?.gameObject;
            // Templates are made only once; a later Start keeps the first copies even if the
            // game's row differs.
            if (place != null && _baseKey == null)
            {
                // A copy, so the template stays independent of the game's build row.
                _baseKey = UnityEngine.Object.Instantiate(place, KyPrefabs.Holder, false);
                _baseKey.name = "FenriRo_KeyHintRow";
            }

            var padSide = PadTemplate(hints, input?.m_gamepadHint?.transform);
            if (padSide != null && _basePad == null)
            {
                _basePad = UnityEngine.Object.Instantiate(padSide, KyPrefabs.Holder, false);
                _basePad.name = "FenriRo_KeyHintPadRow";
            }

            // Start can run once per KeyHints; the flag keeps the layout handler from being added
            // twice.
            if (!_layoutHooked)
            {
                ZInput.OnInputLayoutChanged += OnLayoutChanged;
                _layoutHooked = true;
            }

            ModLog.Verbose("KeyHintPanels.Start: keyboard row template " + (_baseKey != null ? "ready" : "NOT found (build hints have no 'Place' row)") +
                           ", gamepad row template " + (_basePad != null ? "ready ('" + padSide?.name + "')" : NoPadRowText));
            // Only the keyboard template decides readiness; the gamepad template is optional, and
            // without it panels show no gamepad rows.
            var ready = _baseKey != null;
            if (CoreLog.On)
            {
                ModLog.Every("KeyHintPanels.Start:51", 2, $"KeyHintPanels.Start: returns {ready} (line 51)");
            }
            return ready;
        }

        private static void OnLayoutChanged()
        {
            // Keyboard <-> controller: the gamepad rows carry the layout's glyphs - a switch redraws every panel on
            // its next show, no rebuild now.
            var rebuilt = KyKeyHints.MarkAllDirty();
            ModLog.Verbose($"KeyHintPanels: controller layout changed to {ZInput.InputLayout} - {rebuilt} panel(s) redrawn on next " +
                           "show");
        }

        /// <summary>
        /// The gamepad side's row holding the build menu key text (or else its first text) - the template for the
        /// mod's gamepad rows.
        /// </summary>
        private static GameObject PadTemplate(KeyHints hints, Transform pad)
        {
            if (pad == null)
            {
                ModLog.Verbose("KeyHintPanels.PadTemplate: the build hints have no gamepad side - returns null");
                return null;
            }

            // The build menu key is used only when it sits under this gamepad side.
            var textChild = hints.m_buildMenuKey != null && hints.m_buildMenuKey.transform.IsChildOf(pad) ? hints.m_buildMenuKey.transform : null;
            if (textChild == null)
            {
                var any = pad.GetComponentsInChildren<TMP_Text>(true).FirstOrDefault();
                textChild = any == null ? null : any.transform;
            }
            var row = textChild;
            // Walks up to the direct child of the gamepad side, which is the whole row; with no
            // text found, row stays null.
            while (row != null && row.parent != pad)
            {
                row = row.parent;
            }

            ModLog.Verbose("KeyHintPanels.PadTemplate: text '" + (textChild != null ? textChild.name : "<none>") + "' in row " +
                           $"'{(row != null ? row.name : "<none>")}' ({pad.childCount} gamepad row(s))");
            return row == null ? null : row.gameObject;
        }

        /// <summary>Runs after the game's own KeyHints.Update - !updateHints then leaves the game's copy off too.</summary>
        internal static bool Update(KeyHints hints)
        {
            var item = ItemInHand(hints);
            var panel = item == null ? null : KyKeyHints.For(item);
            // A KeyHints other than the one Start ran on always gets the game's hints.
            if (panel == null || _baseKey == null || _owner != hints)
            {
                HideOthers(null);
                if (CoreLog.Due("KeyHintPanels.Update", 5.0))
                {
                    ModLog.Every("KeyHintPanels.Update", 5, $"KeyHintPanels.Update: item {item ?? "<none>"} - game hints (panel={panel != null}, " +
                                 $"template={_baseKey != null})");
                }
                // Always true in this branch, the same condition just tested.
                return panel == null || _baseKey == null || _owner != hints;
            }

            // Rebuilds when there is no entry, the object was destroyed (Unity null), or the panel
            // is dirty.
            if (!Panels.TryGetValue(item, out var own) || own == null || panel.Dirty)
            {
                if (own != null)
                {
                    // Destroy takes effect at the end of the frame; the new panel replaces the
                    // entry at once.
                    UnityEngine.Object.Destroy(own);
                }
                own = Build(hints, item, panel);
                Panels[item] = own;
            }

            // A freshly built panel starts hidden and is switched in here.
            if (!own.activeSelf)
            {
                // Only done when the panel is off, so the game's hint groups are switched off once
                // per showing, not every frame.
                Activate(hints, item, panel, own);
            }

            if (CoreLog.Due("KeyHintPanels.Update:own", 5.0))
            {
                ModLog.Every("KeyHintPanels.Update:own", 5, $"KeyHintPanels.Update: own panel for '{item}' - game hints skipped");
            }
            // Right after Activate this is false; the game hints stay skipped for as long as the
            // panel stays active.
            return !own.activeSelf; // game hints skipped while ours shows
        }

        /// <summary>Only the shown item's panel is on screen - switching to an unmodded tool shows no stale panel.</summary>
        private static void HideOthers(GameObject keep)
        {
            if (CoreLog.Due("KeyHintPanels.HideOthers", 5.0))
            {
                ModLog.Every("KeyHintPanels.HideOthers", 5, "KeyHintPanels.HideOthers");
            }

            foreach (var panel in Panels.Values)
            {
                // The null check also skips panels that were destroyed.
                if (panel != null && panel != keep)
                {
                    panel.SetActive(false);
                }
            }
        }

        private static void Activate(KeyHints hints, string item, KyKeyHints.Panel panel, GameObject shown)
        {
            // Every game hint group goes off, so only the mod's panel is on screen.
            hints.m_buildHints.SetActive(false);
            hints.m_combatHints.SetActive(false);
            hints.m_inventoryHints.SetActive(false);
            hints.m_inventoryWithContainerHints.SetActive(false);
            hints.m_fishingHints.SetActive(false);
            HideOthers(shown);
            shown.SetActive(true);
            ModLog.Verbose($"KeyHintPanels: panel for '{item}' shown ({panel.Hints.Length} key(s), gamepad " + $"active {ZInput.IsGamepadActive()})");
        }

        /// <summary>The one shown panel, described for the log.</summary>
        internal static string Describe()
        {
            string Side(GameObject side)
            {
                ModLog.Every("KeyHintPanels.Side:212", 2, "KeyHintPanels.Side");
                return side == null ? "<none>" : string.Join(" | ", side.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text));
            }

            // HideOthers leaves at most one panel active, so the first active one is the shown
            // one.
            foreach (var pair in Panels)
            {
                if (pair.Value == null || !pair.Value.activeSelf)
                {
                    continue;
                }

                var input = pair.Value.GetComponent<UIInputHint>();
                // Counts only entries that still point at an object, against all entries.
                var valid = input == null ? 0 : input.m_inputLayoutSettings.Count(e => e != null && e.m_hintObject != null);
                var layouts = input == null ? 0 : input.m_inputLayoutSettings.Count;
                var text = "item " + pair.Key + "; keys: " + Side(input?.m_mouseKeyboardHint) + "; pad: " + Side(input?.m_gamepadHint) +
                           $"; layouts {valid}/{layouts} live";
                ModLog.Verbose("KeyHintPanels.Describe: " + text);
                return text;
            }

            ModLog.Verbose($"KeyHintPanels.Describe: no panel shown ({Panels.Count} built)");
            return "no panel shown";
        }

        /// <summary>The held tool's prefab name while key hints may show, else null.</summary>
        private static string ItemInHand(KeyHints hints)
        {
            var player = Player.m_localPlayer;
            // && binds tighter than ||, so the chat check is a single term; a null player
            // short-circuits before IsDead.
            var blocked = !HintsEnabled(hints) || player == null || player.IsDead() || Game.IsPaused() ||
                          Chat.instance != null && Chat.instance.IsChatDialogWindowVisible() || InventoryGui.IsVisible();
            // When blocked, player is never dereferenced, because a null player sets blocked.
            var weapon = blocked ? null : player.GetCurrentWeapon();
            // Panels are keyed by the drop prefab name; a weapon without one never gets a panel.
            var item = weapon == null || weapon.m_dropPrefab == null ? null : weapon.m_dropPrefab.name;
            if (CoreLog.Due("KeyHintPanels.ItemInHand", 5.0))
            {
                ModLog.Every("KeyHintPanels.ItemInHand", 5, $"KeyHintPanels.ItemInHand: blocked={blocked} -> {item ?? "<none>"}");
            }
            return item;
        }

        /// <summary>A copy of the build hints: only the text rows change, the layout/gamepad code keeps working untouched.</summary>
        private static GameObject Build(KeyHints hints, string item, KyKeyHints.Panel panel)
        {
            // Parented next to the game's own hint groups under the KeyHints object.
            var copy = UnityEngine.Object.Instantiate(hints.m_buildHints, hints.transform, false);
            copy.name = "FenriRo_KeyHints_" + item;
            var input = copy.GetComponent<UIInputHint>();
            var keys = input?.m_mouseKeyboardHint?.transform;
            var gamepad = input?.m_gamepadHint?.transform;
            var gamepadMouse = input?.m_gamepadMouseHint?.transform;

            // Layout entries pointing INTO the replaced rows would light up the game's glyphs on every input change -
            // they are dropped from the copy.
            var rows = new[] { keys, gamepad, gamepadMouse }.Where(x => x != null).ToArray();
            // Runs before the old rows are destroyed, because the IsChildOf match needs them still
            // in place.
            var dropped = DropDeadLayouts(input, rows);

            // Rows left over from the game's build hints.
            foreach (Transform side in rows)
            {
                // Destroy is deferred, so the child list is not changed while it is iterated; the
                // new rows added below are never hit.
                foreach (Transform child in side)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            var padRows = 0;
            foreach (var hint in panel.Hints)
            {
                if (keys != null)
                {
                    AddKeyRow(keys, hint);
                }

                if (gamepad != null && AddPadRow(gamepad, hint))
                {
                    padRows++;
                }

                if (gamepadMouse != null)
                {
                    // Rows on the gamepad-mouse side are not counted in padRows.
                    AddPadRow(gamepadMouse, hint);
                }
            }

            // Hidden until the item is held; Update switches it in.
            copy.SetActive(false);
            // Cleared here, so Update does not rebuild the panel again on the next frame.
            panel.Dirty = false;
            ModLog.Verbose($"KeyHintPanels.Build: panel for '{item}' with {panel.Hints.Length} row(s), {dropped} dead layout " +
                           $"entr(ies) dropped, {padRows} gamepad row(s): " +
                           string.Join(", ", panel.Hints.Select(h => KeyText(h) + "/" + PadGlyph(h) + "=" + h.Hint)));

            // Expected: one gamepad row per hint when there is a gamepad side and a template, else none.
            ModLog.Check("KeyHintPanels: gamepad rows built", padRows, gamepad != null && _basePad != null ? panel.Hints.Length : 0, 0, "rows");

            return copy;
        }

        /// <summary>
        /// Removes the copy's layout entries that are empty, lost their object or point into the replaced rows.
        /// </summary>
        private static int DropDeadLayouts(UIInputHint input, Transform[] sides)
        {
            if (input == null || input.m_inputLayoutSettings == null)
            {
                ModLog.Verbose("KeyHintPanels.DropDeadLayouts: no UIInputHint layout list - returns 0");
                return 0;
            }

            var before = input.m_inputLayoutSettings.Count;

            // IsChildOf also matches the side itself, so entries pointing straight at a side
            // object are dropped too.
            input.m_inputLayoutSettings.RemoveAll(e => e == null || e.m_hintObject == null || sides.Any(s => e.m_hintObject.transform.IsChildOf(s)));
            var dropped = before - input.m_inputLayoutSettings.Count;
            ModLog.Verbose($"KeyHintPanels.DropDeadLayouts: {before} layout entr(ies), {dropped} " +
                           $"dropped, {input.m_inputLayoutSettings.Count} kept");
            return dropped;
        }

        private static void AddKeyRow(Transform keys, KyKeyHint hint)
        {
            if (CoreLog.On)
            {
                ModLog.Every("KeyHintPanels.AddKeyRow", 2, $"KeyHintPanels.AddKeyRow(keys={keys}, hint={hint})");
            }
            var row = UnityEngine.Object.Instantiate(_baseKey, keys, false);
            // The name is the key setting's definition key when there is one, else the button
            // name.
            row.name = hint.Key != null ? hint.Key.Definition.Key : hint.Button;
            // The child paths follow the game's build row; if one is missing, SetText logs it and
            // the row keeps the template's text.
            SetText(row.transform.Find("key_bkg/Key"), KeyText(hint));
            SetText(row.transform.Find("Text"), Localized(hint.Hint));
            row.SetActive(true);
        }

        private static bool AddPadRow(Transform pad, KyKeyHint hint)
        {
            // Without a gamepad row template the panel shows NO gamepad row (logged).
            if (_basePad == null)
            {
                ModLog.Verbose($"KeyHintPanels.AddPadRow: no gamepad row template - '{hint.Hint}' has no gamepad row");
                // Always false here.
                return _basePad != null;
            }

            // The row's text gets the localized hint together with the gamepad glyph.
            var row = UnityEngine.Object.Instantiate(_basePad, pad, false);
            row.name = "FenriRo_Pad_" + hint.Hint;
            var text = row.GetComponentInChildren<TMP_Text>(true);
            if (text != null && Localization.instance != null)
            {
                // The copied text is removed from the localization's text cache before it gets new
                // content.
                Localization.instance.RemoveTextFromCache(text);
            }

            var set = SetText(text != null ? text.transform : null, KeyHintRules.PadRowText(Localized(hint.Hint), PadGlyph(hint)));
            row.SetActive(true);
            if (CoreLog.On)
            {
                ModLog.Every("KeyHintPanels.AddPadRow:193", 2, $"KeyHintPanels.AddPadRow: returns {set} (line 193)");
            }
            return set;
        }

        /// <summary>
        /// The gamepad row's own GLYPH: a combo's glyphs, else the bound key string of the hint's gamepad binding,
        /// else the keyboard key text.
        /// </summary>
        internal static string PadGlyph(KyKeyHint hint)
        {
            if (hint.PadCombo != null)
            {
                // A combo takes precedence over any binding or key text.
                var glyphs = hint.PadCombo.Glyphs();
                if (CoreLog.On)
                {
                    ModLog.Verbose($"KeyHintPanels.PadGlyph: '{hint.Hint}' combo {hint.PadCombo.Id} -> '{glyphs}'");
                }
                return glyphs;
            }

            // With a key setting, no button name is passed, so only GamepadButton can give a
            // binding.
            var id = KeyHintRules.PadBinding(hint.Key != null ? null : hint.Button, hint.GamepadButton);
            var glyph = id == null || Localization.instance == null ? "" : Localization.instance.GetBoundKeyString(id, true);
            if (string.IsNullOrEmpty(glyph))
            {
                glyph = KeyText(hint); // nothing bound - the keyboard key text
            }
            if (CoreLog.On)
            {
                ModLog.Verbose($"KeyHintPanels.PadGlyph: '{hint.Hint}' binding {id ?? "<none>"} -> '{glyph}'");
            }
            return glyph;
        }

        /// <summary>$-key through the game's own localization - stock rows carry these already; custom texts may too.</summary>
        private static string Localized(string text)
        {
            var t = text ?? "";
            // Only texts starting with "$" (ordinal) go through the localization; anything else is
            // shown as given.
            var result = t.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null ? Localization.instance.Localize(t) : t;
            if (CoreLog.On)
            {
                ModLog.Verbose($"KeyHintPanels.Localized: '{text}' -> '{result}'");
            }
            return result;
        }

        private static string KeyText(KyKeyHint hint)
        {
            // Order: the key setting's value, else the button's bound key string, else the button
            // name when there is no ZInput.
            var text = hint.Key != null ? hint.Key.Value.ToString() : ZInput.instance == null ? hint.Button : ZInput.instance.GetBoundKeyString(hint.Button, true);
            if (string.IsNullOrEmpty(text))
            {
                text = hint.Button; // nothing bound: the button name
            }

            // A bound key string can itself be a $-key and is localized like a hint text.
            if (text.StartsWith("$", StringComparison.Ordinal) && Localization.instance != null)
            {
                text = Localization.instance.Localize(text);
            }

            if (CoreLog.On)
            {
                ModLog.Verbose($"KeyHintPanels.KeyText: button '{hint.Button}', key setting={hint.Key != null} -> '{text}'");
            }
            return text;
        }

        private static bool SetText(Transform t, string text)
        {
            if (t == null)
            {
                ModLog.Verbose($"KeyHintPanels.SetText: no child for '{text}' (the build-hint row changed in a game update?)");
                // Always false here.
                return t != null;
            }

            // The game's own build-hint rows are TMP_Text; UnityEngine.UI.Text is used only where there is none.
            var tmp = t.GetComponent<TMP_Text>();
            if (tmp != null)
            {
                tmp.text = text;
            }

            // UI Text is looked up only when there is no TMP_Text on the same object.
            var ui = tmp == null ? t.GetComponent<Text>() : null;
            if (ui != null)
            {
                ui.text = text;
            }

            // False when the child has neither text component; AddPadRow passes this on as its
            // result.
            var set = tmp != null || ui != null;
            if (CoreLog.On)
            {
                ModLog.Verbose($"KeyHintPanels.SetText: '{t.name}' = '{text}' (set={set})");
            }
            return set;
        }
    }
}
