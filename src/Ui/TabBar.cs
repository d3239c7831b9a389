/*
 * Builds a row of buttons, one per name, and tracks which one is selected. A click calls Select,
 * which repaints every button through Show and fires the change callback only when the selection
 * really moves. Pointer enter and leave repaint just the hovered button. Paint reads the shared
 * _selected field, so the active look stays fixed whatever the hover state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// <summary>
    /// One horizontal row of tabs: each button selects its page, and the active one is picked out in
    /// gold with a gold underline; the rest are dim until hovered. Every change of tab is logged.
    /// </summary>
    internal sealed class TabBar
    {
        /// <summary>
        /// Applied to both the left and right sides of the row.
        /// </summary>
        private const float RailMargin = 18f;
        private readonly List<Button> _buttons = new List<Button>();
        private readonly Action<int> _changed;
        /// <summary>
        /// Stays -1 only until the constructor's Show call sets a real index.
        /// </summary>
        private int _selected = -1;
        internal VisualElement Root { get; private set; }
        internal int Selected { get { return _selected; } }

        internal TabBar(IList<string> names, int selected, Action<int> changed)
        {
            _changed = changed;
            Root = new VisualElement { name = "fensaro-tabs" };
            Root.style.flexDirection = FlexDirection.Row;
            Root.style.flexShrink = 0f;
            Root.style.marginLeft = RailMargin;
            Root.style.marginRight = RailMargin;
            Root.style.marginTop = 8f;
            Root.style.borderBottomWidth = 1f;
            Root.style.borderBottomColor = UiKit.Border;

            for (int i = 0; i < names.Count; i++)
            {
                // A per-iteration copy: the lambda would otherwise capture the loop variable i,
                // whose value is names.Count once the loop ends.
                int index = i;
                Button button = new Button(delegate { Select(index); }) { text = names[i] };
                button.style.fontSize = 21f;
                button.style.flexShrink = 0f;
                button.style.marginLeft = 0;
                button.style.marginRight = 4f;
                button.style.marginTop = new StyleLength(0f);
                button.style.marginBottom = new StyleLength(0f);
                UiKit.Pad(button, 8f, 22f);
                button.style.borderTopWidth = 0f;
                button.style.borderLeftWidth = 0f;
                button.style.borderRightWidth = 0f;
                button.style.borderBottomWidth = 3f;
                UiKit.Radius(button, 0f);
                UiKit.Fade(button, "background-color", "color");
                // Only this button is repainted; Paint keeps the active tab's look whether the
                // pointer is over it or not.
                button.RegisterCallback<PointerEnterEvent>(delegate { Paint(index, true); });
                button.RegisterCallback<PointerLeaveEvent>(delegate { Paint(index, false); });
                _buttons.Add(button);
                Root.Add(button);
            }

            // The initial choice goes through Show, not Select, so the change callback does not
            // fire during construction. The index is clamped: with 3 names, a request of 5 becomes
            // 2 and -1 becomes 0; with no names it becomes 0.
            Show(Mathf.Clamp(selected, 0, Math.Max(0, names.Count - 1)));
            UiLog.Verbose("TabBar: built with " + names.Count + " tab(s) [" + string.Join(", ", names)
                         + "], selected " + _selected);
        }

        /// <summary>
        /// Selects a tab and, if it was not already selected, fires the change callback. Returns whether
        /// the selection is now <paramref name="index"/>; an out-of-range index is refused (and logged).
        /// </summary>
        internal bool Select(int index)
        {
            if (index < 0 || index >= _buttons.Count)
            {
                UiLog.Verbose("TabBar: tab " + index + " does not exist (" + _buttons.Count
                             + " tabs), selection stays " + _selected);
                // An out-of-range index is refused: neither _selected nor the buttons change.
                return _selected == index;
            }
            // Re-selecting the current tab does nothing: no repaint, no callback.
            if (index != _selected)
            {
                UiLog.Verbose("TabBar: tab " + _selected + " -> " + index + " ('"
                             + _buttons[index].text + "')");
                // Show runs before the callback, so the callback already sees the new Selected
                // value.
                Show(index);
                if (_changed != null)
                {
                    _changed(index);
                }
            }
            return _selected == index;
        }

        private void Show(int index)
        {
            _selected = index;
            // Repaints every button with hover off, which also removes the gold from the tab that
            // was active before.
            for (int i = 0; i < _buttons.Count; i++)
            {
                Paint(i, false);
            }
        }

        private void Paint(int index, bool hover)
        {
            VisualElement button = _buttons[index];
            bool active = index == _selected;
            button.style.backgroundColor = active ? UiKit.PanelLight
                : (hover ? UiKit.PanelHover : UnityEngine.Color.clear);
            button.style.color = active ? UiKit.Gold : (hover ? UiKit.Text : UiKit.TextDim);
            button.style.borderBottomColor = active ? UiKit.Gold : UnityEngine.Color.clear;
        }
    }
}
