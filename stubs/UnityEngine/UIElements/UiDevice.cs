// Host-facing mouse and keyboard for this UI Toolkit stand-in (not part of Unity); not the real engine.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>What the host uses to see and drive the UI: the roots, what is shown, clicks, typing, keys.</summary>
    public static class UiDevice
    {
        /// <summary>The rootVisualElement of every live, enabled UIDocument, in creation order.</summary>
        public static IEnumerable<VisualElement> Roots => UIDocument.All.Where(d => d != null && d.On).Select(d => d.rootVisualElement).ToList();

        /// <summary>In a root's tree, with neither it nor an ancestor set to display None or hidden.</summary>
        public static bool Shown(VisualElement e)
        {
            VisualElement top = null;
            for (VisualElement p = e; p != null; p = p.parent)
            {
                if (p.style.display.value == DisplayStyle.None || p.style.visibility.value == Visibility.Hidden)
                {
                    return false;
                }
                top = p;
            }
            return Roots.Contains(top);
        }

        /// <summary>The text of a TextElement (Label, Button ...), the value of a text field, else null.</summary>
        public static string TextOf(VisualElement e) => e is TextElement t ? t.text : (e as TextField)?.value;

        /// <summary>A left click as a pointer makes it: the element, or its nearest ancestor that takes the pointer,
        /// gets PointerDown, the focus (or the focus goes), PointerUp (to the pointer's capturer if any) and
        /// ClickEvent. False when nothing takes the pointer or it is disabled.</summary>
        public static bool Click(VisualElement e)
        {
            while (e != null && e.pickingMode == PickingMode.Ignore)
            {
                e = e.parent;
            }
            if (e == null || !e.enabledInHierarchy)
            {
                return false;
            }
            Rect r = e.worldBound;
            var at = new Vector3(r.x + r.width / 2f, r.y + r.height / 2f, 0f);
            e.Send(new PointerDownEvent { position = at });
            VisualElement f = e;
            while (f != null && !f.focusable)
            {
                f = f.parent;
            }
            if (f != null)
            {
                f.Focus();
            }
            else
            {
                e.focusController?.focusedElement?.Blur();
            }
            (VisualElement.CaptureOf(0) ?? e).Send(new PointerUpEvent { position = at });
            e.Send(new ClickEvent { position = at });
            return true;
        }

        /// <summary>Types into the focused text field one character at a time (a ChangeEvent each), up to its
        /// maxLength. False when no editable text field has the focus.</summary>
        public static bool Type(string text)
        {
            if (Focused() is not TextField field || field.isReadOnly || !field.enabledInHierarchy)
            {
                return false;
            }
            foreach (char c in text)
            {
                if (field.maxLength < 0 || field.value.Length < field.maxLength)
                {
                    field.value += c;
                }
            }
            return true;
        }

        /// <summary>KeyDownEvent to the focused element; false when none has the focus.</summary>
        public static bool Key(KeyCode key)
        {
            if (Focused() is not VisualElement e)
            {
                return false;
            }
            e.Send(new KeyDownEvent { keyCode = key });
            return true;
        }

        private static Focusable Focused() => Roots.Select(r => r.focusController?.focusedElement).FirstOrDefault(f => f != null);
    }
}
