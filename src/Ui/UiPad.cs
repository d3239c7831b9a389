using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    ///     What the pad does, per element. The actions are kept apart from the element in a
    ///     ConditionalWeakTable, so entries die with the element.
    /// </summary>
    public static class UiPad
    {
        /// <summary>The USS class that marks an element as yielding to the pad.</summary>
        public const string PadClass = "fensaro-pad";

        /// <summary>
        /// The table holds its keys weakly, and each value lives only as long as its key element.
        /// Keys match by reference.
        /// </summary>
        private static readonly ConditionalWeakTable<VisualElement, Actions> Table =
            new ConditionalWeakTable<VisualElement, Actions>();

        private sealed class Actions
        {
            public Action<int> OnAdjust;
            public Func<string> OnDescribe;
            public Action OnSubmit;
        }

        /// <summary>
        ///     Mark an element as yielding to the pad: adds <see cref="PadClass"/> and stores
        ///     its actions in the table, replacing any earlier ones. <paramref name="submit"/>
        ///     runs on A, <paramref name="adjust"/> on left/right, <paramref name="describe"/>
        ///     names the element in log lines. Returns the element.
        /// </summary>
        public static T Mark<T>(T element, Action submit, Action<int> adjust = null,
            Func<string> describe = null)
            where T : VisualElement
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Mark(element={element}, submit={submit}, adjust={adjust}, describe={describe})");
            // A null element is returned as is, and nothing is stored.
            if (element == null) { if (UiLog.On) UiLog.Verbose($"Actions.Mark: returns {element} (line 38)"); return element; }
            element.AddToClassList(PadClass);
            // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is removed
            // first. Remove on a missing key does nothing.
            Table.Remove(element);
            Table.Add(element, new Actions { OnSubmit = submit, OnAdjust = adjust, OnDescribe = describe });
            { if (UiLog.On) UiLog.Verbose($"Actions.Mark: returns {element} (line 42)"); return element; }
        }

        /// <summary>
        ///     True when the element takes left/right: an OnAdjust is wired.
        /// </summary>
        public static bool CanAdjust(VisualElement element)
        {
            UiLog.Verbose("UiPad.CanAdjust returns");
            // Unmarked elements are never adjustable, even built-in controls.
            return element != null && Table.TryGetValue(element, out var a) && a.OnAdjust != null;
        }

        /// <summary>
        ///     A on an element: the marked submit action when there is one; otherwise a
        ///     Button gets a NavigationSubmitEvent and a TextField gets focus. Returns
        ///     whether anything happened.
        /// </summary>
        public static bool Submit(VisualElement element)
        {
            bool result = false;
            if (element == null) { if (UiLog.On) UiLog.Verbose($"Actions.Submit: returns {result} (line 52)"); return result; }
            // A marked submit takes precedence over built-in behaviour. A marked Button with a
            // null submit still falls back to the event below.
            if (Table.TryGetValue(element, out var a) && a.OnSubmit != null)
            {
                a.OnSubmit();
                result = true;
            }
            else if (element is Button b)
            {
                // The pooled event goes back to the pool on dispose. Its target is set so it is
                // dispatched to this button.
                using (var e = NavigationSubmitEvent.GetPooled()) { e.target = b; b.SendEvent(e); }
                result = true;
            }
            else if (element is TextField field)
            {
                field.Focus();
                // Counts as done only while the field is attached to a panel that has a focus
                // controller.
                result = field.focusController != null;
            }

            UiLog.Verbose("UiPad: A on " + Describe(element) + " - " + (result ? "done" : "nothing to do"));
            return result;
        }

        /// <summary>
        ///     Left/right on an element: -1 for left, +1 for right, passed to the marked
        ///     adjust action. Returns whether the element was adjustable.
        /// </summary>
        public static bool Adjust(VisualElement element, int dir)
        {
            // Marked elements with no adjust action count as not adjustable.
            bool moved = element != null && Table.TryGetValue(element, out var a) && a.OnAdjust != null;
            // Direction is normalised: any negative value gives -1, and zero or positive gives +1.
            // For example, dir -5 gives -1 and dir 0 gives +1.
            if (moved && Table.TryGetValue(element, out var adjust)) adjust.OnAdjust(dir < 0 ? -1 : 1);
            UiLog.Verbose("UiPad: " + (dir < 0 ? "left" : "right") + " on " + Describe(element) + " - " +
                           (moved ? "adjusted" : "not adjustable"));
            return moved;
        }

        /// <summary>
        ///     A name for the element in log lines: the marked describe action, else the
        ///     type name with the element's text, a text field's value, or its name.
        /// </summary>
        public static string Describe(VisualElement element)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Describe(element={element})");
            // A null element is described as "nothing" rather than throwing.
            if (element == null) { if (UiLog.On) UiLog.Verbose($"Actions.Describe: returns \"nothing\" (line 81) - inputs (element={element})"); return "nothing"; }
            if (Table.TryGetValue(element, out var a) && a.OnDescribe != null) { string marked = a.OnDescribe(); if (UiLog.On) UiLog.Verbose($"Actions.Describe: returns {marked} (line 82)"); return marked; }
            // A TextField shows its current value; other elements show their name.
            string name = element is TextField f ? f.value : element.name;
            // TextElements such as Label and Button show their text. For example, a Button with
            // text "OK" gives "Button 'OK'".
            string text = element is TextElement t ? t.text : name;
            string description = element.GetType().Name + " '" + text + "'"; if (UiLog.On) UiLog.Verbose($"Actions.Describe: returns {description} (line 84)"); return description;
        }

        /// <summary>
        ///     Every shown element in a scope that yields to the pad: the marked ones, plus
        ///     buttons that are not inside a marked element.
        /// </summary>
        public static List<VisualElement> Targets(VisualElement scope)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Targets(scope={scope})");
            var result = new List<VisualElement>();
            if (scope == null) { if (UiLog.On) UiLog.Verbose($"Actions.Targets: returns {result} (line 92)"); return result; }
            // Results follow the order in which the query walks the tree.
            scope.Query<VisualElement>().ForEach(e =>
            {
                // A marked element counts whatever its type. A Button inside a marked element is
                // skipped, so a marked row with its own buttons is a single target.
                if ((e.ClassListContains(PadClass) || e is Button && !Inside(e)) && Shown(e)) result.Add(e);
            });
            if (UiLog.On) UiLog.Verbose($"Actions.Targets: returns {result} (line 97)"); return result;
        }

        /// <summary>
        ///     True when an ancestor carries <see cref="PadClass"/>.
        /// </summary>
        private static bool Inside(VisualElement e)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Inside(e={e})");
            // The walk starts at the parent, so the element's own class does not count here.
            for (var p = e.parent; p != null; p = p.parent)
                if (p.ClassListContains(PadClass)) { if (UiLog.On) UiLog.Verbose($"Actions.Inside: returns true (line 104) - inputs (e={e})"); return true; }

            if (UiLog.On) UiLog.Verbose($"Actions.Inside: returns false (line 105) - inputs (e={e})"); return false;
        }

        /// <summary>
        ///     Shown the way a player sees it: attached to a panel, enabled, at least one
        ///     pixel in size, and neither the element nor any ancestor hidden.
        /// </summary>
        public static bool Shown(VisualElement e)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Shown(e={e})");
            if (NotUsable(e)) { if (UiLog.On) UiLog.Verbose($"Actions.Shown: returns false (line 112) - inputs (e={e})"); return false; }
            // An element that has not been laid out yet has a NaN width and counts as not shown.
            if (TooSmall(e.worldBound)) { if (UiLog.On) UiLog.Verbose($"Actions.Shown: returns false (line 114) - inputs (e={e})"); return false; }
            // The walk starts at the element itself, so its own style counts as well as every
            // ancestor's, up to the root.
            for (var p = e; p != null; p = p.parent)
                if (Hidden(p)) { if (UiLog.On) UiLog.Verbose($"Actions.Shown: returns false (line 116) - inputs (e={e})"); return false; }
            if (UiLog.On) UiLog.Verbose($"Actions.Shown: returns true (line 117) - inputs (e={e})"); return true;
        }

        private static bool NotUsable(VisualElement e)
        {
            UiLog.Verbose("UiPad.NotUsable returns");
            // enabledInHierarchy is false when any ancestor is disabled.
            return e == null || e.panel == null || !e.enabledInHierarchy;
        }

        private static bool TooSmall(Rect r)
        {
            UiLog.Verbose("UiPad.TooSmall returns");
            return float.IsNaN(r.width) || r.width < 1f || r.height < 1f;
        }

        private static bool Hidden(VisualElement p)
        {
            UiLog.Verbose("UiPad.Hidden");
            // Near-transparent elements count as hidden, for example one faded to 0.03 opacity.
            return p.resolvedStyle.display == DisplayStyle.None ||
                   p.resolvedStyle.visibility == Visibility.Hidden ||
                   p.resolvedStyle.opacity < 0.05f;
        }

        /// <summary>
        ///     The focus ring's gold border: one element, moved to whatever the user stands on.
        /// </summary>
        private static VisualElement _ring;

        /// <summary>
        ///     Show the ring around <paramref name="target"/> (or hide it with null) on the
        ///     UI root, brought to the front. Returns whether it is showing.
        /// </summary>
        public static bool Ring(VisualElement target)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Ring(target={target})");
            var parent = UiKit.Root;
            // Without a root the ring is left as it is and false is returned.
            if (parent == null) { var showing = parent != null; if (UiLog.On) UiLog.Verbose($"Actions.Ring: returns {showing} (line 125)"); return showing; }
            // The ring is rebuilt whenever it is not a child of the current root, so it always
            // lives on the root in use.
            if (_ring == null || _ring.parent != parent)
            {
                // Ignoring picking lets pointer events reach the control under the ring.
                _ring = new VisualElement { name = "fensaro-pad-ring", pickingMode = PickingMode.Ignore };
                _ring.style.position = Position.Absolute;
                UiKit.Borders(_ring, 2f, UiKit.Gold);
                UiKit.Radius(_ring, 5f);
                parent.Add(_ring);
            }

            bool visible = target != null && Shown(target);
            _ring.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            if (!visible) { if (UiLog.On) UiLog.Verbose($"Actions.Ring: returns {visible} (line 136)"); return visible; }
            // The ring is absolutely positioned in the root, so the target's world bounds are
            // converted into root coordinates.
            var r = parent.WorldToLocal(target.worldBound);
            // The ring extends 3 px past each side. For example, a target at (100,50) sized 80x20
            // gives a ring at (97,47) sized 86x26, and with a 2 px border that leaves a 1 px gap.
            _ring.style.left = r.x - 3f;
            _ring.style.top = r.y - 3f;
            _ring.style.width = r.width + 6f;
            _ring.style.height = r.height + 6f;
            // This keeps the ring drawn above elements added to the root after it.
            _ring.BringToFront();
            { if (UiLog.On) UiLog.Verbose($"Actions.Ring: returns {visible} (line 140)"); return visible; }
        }

        /// <summary>
        ///     Bring an element into view inside its nearest UiScroll ancestor. Returns
        ///     whether one was found.
        /// </summary>
        public static bool Reveal(VisualElement target)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Reveal(target={target})");
            UiScroll scroll = null;
            // A UiScroll is recognised by its Root's userData. The walk stops at the first match,
            // which is the nearest one, and the target itself is not checked.
            for (var p = target?.parent; p != null && scroll == null; p = p.parent)
                scroll = p.userData as UiScroll;
            if (scroll != null) scroll.Reveal(target);
            bool found = scroll != null;
            if (UiLog.On) UiLog.Verbose($"Actions.Reveal: returns {found} (line 150)");
            return found;
        }

        /// <summary>
        ///     Scroll by <paramref name="pixels"/>: the nearest UiScroll above the target
        ///     first, the scope's own scroll as fallback.
        /// </summary>
        public static bool Scroll(VisualElement scope, VisualElement target, float pixels)
        {
            if (UiLog.On) UiLog.Verbose($"Actions.Scroll(scope={scope}, target={target}, pixels={pixels})");
            UiScroll scroll = null;
            for (var p = target?.parent; p != null && scroll == null; p = p.parent)
                scroll = p.userData as UiScroll;
            if (scroll == null && scope != null)
                scroll = scope.Q("fensaro-scroll")?.userData as UiScroll;

            // With no scroll found, nothing moves and false is returned.
            scroll?.ScrollBy(pixels);
            bool found = scroll != null;
            if (UiLog.On) UiLog.Verbose($"Actions.Scroll: returns {found} (line 161)");
            return found;
        }
    }
}
