using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using UIElements = UnityEngine.UIElements;

namespace FenriRo.Ui
{
    // The Valheim UI toolkit, in FENSARO's demeanour. These build elements and nothing else. Each one
    // draws itself, tells you what it is, and tells you when it is used.
    public static class UiControls
    {
        // How hard a press dims the control. Deliberately visible, so a click reads as a click and
        // not as a colour shift
        private const float PressDim = 0.35f;

        // How long the dimmed state is held once a press ends. A tap shorter than a frame would
        // otherwise look as if nothing happened
        private const long PressFeedbackMs = 120L;

        // The height of one drop-down row, and the tallest the open list is allowed to grow
        // before it scrolls
        private const float ItemHeight = 40f;
        private const float ListMax    = 400f;

        // The ready-made colours behind the colour picker, as #RRGGBB
        private static readonly string[] Palette = {
            "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22",
            "#F1C40F", "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6",
            "#FF33FF", "#7F8C8D"
        };

        // A pressable button. It lights up while pointed at and dims while the pointer is held
        // down on it, so a decision is visibly acknowledged
        public static UIElements.Button Button(string text, Action onClick, bool primary = false)
        {
            // The click handler is wrapped by UiLog.Wrap before the button gets it.
            var b = new UIElements.Button(UiLog.Wrap(() =>
            {
                UiLog.Verbose("Ui: button '" + text + "' pressed");
                onClick?.Invoke();
            }))
            { text = text };

            var bg  = primary ? UiKit.GoldDim  : UiKit.PanelLight;
            var hot = primary ? UiKit.Gold     : UiKit.PanelHover;
            b.style.backgroundColor = bg;
            b.style.color           = primary ? UiKit.OnDark : UiKit.Text;
            b.style.fontSize        = 21;
            UiKit.Borders(b, 1, UiKit.Border); UiKit.Radius(b, 4); UiKit.Pad(b, 6, 14);
            b.style.flexShrink = 0;
            b.style.marginLeft = b.style.marginRight = 3;
            b.style.marginTop  = b.style.marginBottom = 3;
            UiKit.Fade(b, "background-color");

            bool hovered = false, pressed = false;
            Action show = () =>
            {
                // A press moves the hover colour 35% of the way to black.
                b.style.backgroundColor = pressed ? Color.Lerp(hot, Color.black, PressDim)
                                          : hovered ? hot : bg;
                UiKit.Borders(b, 1, hovered ? UiKit.TabColor : UiKit.Border);
            };
            b.RegisterCallback<PointerEnterEvent>(e => { hovered = true;  show(); });
            // Leaving clears pressed as well, so a press dragged off the button does not stay
            // dimmed.
            b.RegisterCallback<PointerLeaveEvent>(e => { hovered = false; pressed = false; show(); });
            b.RegisterCallback<PointerDownEvent>(e =>
            {
                pressed = true;
                show();
                UiLog.Verbose("Ui: button '" + text + "' down, dimmed "
                    + (PressDim * 100f).ToString("0") + "% for at least "
                    + PressFeedbackMs + " ms");
            });
            b.RegisterCallback<PointerUpEvent>(e =>
            {
                // Hold the dim for a minimum time, so the click is seen whatever the tap length
                b.schedule.Execute(() => { pressed = false; show(); })
                          .StartingIn(PressFeedbackMs);
            });
            return b;
        }

        // A button drawn as an input box, with a border that lights up while pointed at
        public static UIElements.Button Field(string text, Action onClick)
        {
            var b = new UIElements.Button(UiLog.Wrap(() =>
            {
                UiLog.Verbose("Ui: field '" + text + "' opened");
                onClick?.Invoke();
            }))
            { text = text };
            b.style.backgroundColor = UiKit.Track;
            b.style.color           = UiKit.ValueColor;
            b.style.fontSize        = 22;
            UiKit.Borders(b, 1, UiKit.Border);
            UiKit.Radius(b, 4);
            UiKit.Pad(b, 5, 10);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.flexShrink = 0;
            b.style.marginLeft = b.style.marginRight = 0f;
            UiKit.Fade(b, "border-top-color", "border-bottom-color",
                          "border-left-color", "border-right-color");
            b.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(b, 1, UiKit.Gold));
            b.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(b, 1, UiKit.Border));
            return b;
        }

        public static VisualElement Heading(string text)
        {
            var v = new VisualElement { style = { flexShrink = 0, marginTop = 16, marginBottom = 6 } };
            var l = UiKit.Label(text, 24, UiKit.TabColor, bold: true);
            l.style.letterSpacing = 1.5f;
            v.Add(l);
            var r = new VisualElement();
            r.style.height = 1; r.style.backgroundColor = UiKit.Border;
            r.style.marginTop = 4;
            v.Add(r);
            return v;
        }

        public static Label Note(string text)
        {
            var l = UiKit.Label(text, 18, UiKit.TextDim);
            l.style.whiteSpace = WhiteSpace.Normal;
            l.style.flexShrink = 0;
            l.style.marginTop = 2; l.style.marginBottom = 2;
            return l;
        }

        public static VisualElement Row(string label, VisualElement control)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems    = Align.Center,
                    flexShrink    = 0,
                    marginTop     = 4,
                    marginBottom  = 4
                }
            };
            var l = UiKit.Label(label, 24, UiKit.NameColor);
            l.style.width = 170; l.style.flexShrink = 0;
            row.Add(l);
            // Row makes the control take the space left after the 170-wide label. Any flexGrow set
            // on the control beforehand is overwritten.
            control.style.flexGrow   = 1;
            control.style.flexShrink = 1;
            row.Add(control);
            return row;
        }

        // Places controls side by side, wrapping to a new line when they do not fit
        public static VisualElement Line(params VisualElement[] items)
        {
            var v = new VisualElement();
            v.style.flexDirection = FlexDirection.Row;
            v.style.flexWrap      = Wrap.Wrap;
            v.style.alignItems    = Align.Center;
            v.style.flexShrink    = 0;
            foreach (var i in items) v.Add(i);
            return v;
        }

        public static TextField TextField(string value, int maxLength, Action<string> changed)
        {
            changed = UiLog.Wrap(changed);
            var f = new TextField();
            // A null value is shown as an empty box.
            f.value     = value ?? "";
            f.maxLength = maxLength;
            f.style.marginLeft = f.style.marginRight = 0f;
            f.style.marginTop = f.style.marginBottom = 0f;
            f.style.flexShrink = 0;
            StyleInput(f, 22);
            f.RegisterValueChangedCallback(e => changed?.Invoke(e.newValue));
            return f;
        }

        // Gives a TextField the input-box look, on its inner input element where there is one,
        // with a border that lights up while it has focus
        private static void StyleInput(TextField f, int size)
        {
            // The inner input element is styled when it exists. Otherwise the TextField itself is
            // styled.
            var input = f.Q(null, UIElements.TextField.inputUssClassName) ?? (VisualElement)f;
            input.style.backgroundColor = UiKit.Track;
            input.style.color           = UiKit.ValueColor;
            input.style.fontSize        = size;
            UiKit.Borders(input, 1, UiKit.Border);
            UiKit.Radius(input, 4);
            UiKit.Pad(input, 5, 8);
            input.style.unityTextAlign  = TextAnchor.MiddleLeft;
            f.RegisterCallback<FocusInEvent>(e => UiKit.Borders(input, 1, UiKit.Gold));
            f.RegisterCallback<FocusOutEvent>(e => UiKit.Borders(input, 1, UiKit.Border));
        }

        // Wraps a handler so it runs under the owner that was current when the control was built
        private static EventCallback<T> Owned<T>(EventCallback<T> handler) where T : EventBase<T>, new()
        {
            // The owner is read when the control is built, not when the event fires. Later events
            // are then logged under the screen that made the control.
            string owner = UiLog.Owner;
            return e => UiLog.Within(owner, () => { handler(e); return true; });
        }

        public static VisualElement Toggle(string text, bool on, Action<bool> changed)
        {
            changed = UiLog.Wrap(changed);

            // Left to right: the switch, then its name. The whole row is the target, so either
            // can be clicked and the knob still animates across the track
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems    = Align.Center;
            row.style.flexShrink    = 0;
            UiKit.Pad(row, 5, 8); UiKit.Radius(row, 4);
            row.style.marginRight = 6;
            UiKit.Fade(row, "background-color");

            var sw = new VisualElement();
            // The track and knob ignore the pointer, so a press on them lands on the row and
            // toggles like a press on the name.
            sw.pickingMode = PickingMode.Ignore;
            sw.style.width = 44; sw.style.height = 22;
            sw.style.flexShrink = 0;
            sw.style.marginRight = 8;
            UiKit.Radius(sw, 11); UiKit.Borders(sw, 1, UiKit.Border);
            UiKit.Fade(sw, "background-color");

            var knob = new VisualElement();
            knob.pickingMode = PickingMode.Ignore;
            knob.style.position = Position.Absolute; knob.style.top = 2;
            knob.style.width = 16; knob.style.height = 16;
            UiKit.Radius(knob, 8);
            UiKit.Fade(knob, "left", "background-color");
            sw.Add(knob);

            row.Add(sw);
            row.Add(UiKit.Label(text, 24, UiKit.NameColor));

            bool state = on;
            void Show()
            {
                sw.style.backgroundColor = state ? UiKit.GoldDim : UiKit.Track;
                // The switch is 44 wide with a 1-wide border on each side, which leaves 42 inside.
                // A 16-wide knob with a 2 gap on the right therefore sits at 42 - 16 - 2 = 24.
                // When off it sits at 2.
                knob.style.left = state ? 24 : 2;
                knob.style.backgroundColor = state ? UiKit.Gold : UiKit.TextDim;
            }
            row.RegisterCallback<PointerEnterEvent>(e => row.style.backgroundColor = UiKit.PanelLight);
            row.RegisterCallback<PointerLeaveEvent>(e => row.style.backgroundColor = Color.clear);
            row.RegisterCallback<PointerDownEvent>(Owned<PointerDownEvent>(e =>
            {
                // Right and middle presses leave the switch as it is.
                if (e.button != (int)MouseButton.LeftMouse) return;
                state = !state; Show();
                UiLog.Verbose("Ui: switch '" + text + "' " + (state ? "on" : "off"));
                changed?.Invoke(state);
            }));
            Show();
            return row;
        }

        // A value between min and max, drawn as a bar with a handle you drag, and a text box that
        // does the same job to anyone who would rather type. Dragging calls back as it moves, so
        // the value changes while the handle is still being dragged
        public static VisualElement Slider(float min, float max, float value, string format,
                                           Action<float> changed)
        {
            changed = UiLog.Wrap(changed);
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems    = Align.Center;
            row.style.flexShrink    = 0;
            row.style.minHeight     = 34;

            var hit = new VisualElement();
            hit.style.flexGrow = 1;
            hit.style.height = 24; hit.style.justifyContent = Justify.Center;
            hit.style.marginRight = 10;

            var track = new VisualElement();
            track.pickingMode = PickingMode.Ignore;
            track.style.height = 6;
            UiKit.Radius(track, 3); track.style.backgroundColor = UiKit.Track;
            UiKit.Borders(track, 1, UiKit.Border);
            hit.Add(track);

            var fill = new VisualElement();
            fill.pickingMode = PickingMode.Ignore;
            fill.style.position = Position.Absolute;
            fill.style.left = 0; fill.style.top = 0; fill.style.bottom = 0;
            fill.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(fill, 3);
            track.Add(fill);

            var handle = new VisualElement();
            handle.pickingMode = PickingMode.Ignore;
            handle.style.position = Position.Absolute;
            handle.style.top = 4;
            handle.style.width = 16; handle.style.height = 16;
            // The handle is 16 wide, so the -8 margin centres it on its percentage position
            // instead of starting it there.
            handle.style.marginLeft = -8;
            UiKit.Radius(handle, 8);
            handle.style.backgroundColor = UiKit.Gold;
            UiKit.Borders(handle, 1, UiKit.OnDark);
            hit.Add(handle);

            row.Add(hit);

            var input = new TextField { maxLength = 8 };
            input.style.width = 80;
            input.style.flexShrink = 0;
            input.style.marginLeft = input.style.marginRight = 0f;
            input.style.marginTop = input.style.marginBottom = 0f;
            StyleInput(input, 19);
            row.Add(input);

            float v = Mathf.Clamp(value, min, max);
            bool editing = false;
            void Show()
            {
                // The max > min test keeps a zero-width range from being divided by. Then the
                // handle sits at the left. For min 0, max 255 and v 51, t is 0.2, which puts both
                // fill and handle at 20%.
                float t = max > min ? Mathf.InverseLerp(min, max, v) : 0f;
                fill.style.width = Length.Percent(t * 100f);
                handle.style.left = Length.Percent(t * 100f);
                // While the box has focus, the text the user is typing is not overwritten by a
                // reformatted value.
                if (!editing) input.SetValueWithoutNotify(v.ToString(format));
            }
            void Set(float nv, string how)
            {
                // Every path goes through here, so the caller only ever sees values inside
                // min..max. The caller is also told even when the clamped value has not changed.
                v = Mathf.Clamp(nv, min, max); Show(); changed?.Invoke(v);
            }
            void DragTo(float x)
            {
                // Position along the track, in the element's own space, clamped by Set anyway
                float w = hit.resolvedStyle.width;
                // Before layout the width is 0 or unresolved. The drag is dropped here rather than
                // dividing by it.
                if (w <= 1f) return;
                // For a drag 30 along a 120-wide bar with a range of 0..255, x / w is 0.25, which
                // gives 63.75.
                Set(Mathf.Lerp(min, max, Mathf.Clamp01(x / w)), "drag");
            }
            void Commit()
            {
                // A comma is read as a decimal point under the invariant culture, so "1,5" and
                // "1.5" both give 1.5. A blank or unreadable entry falls to the else branch.
                if (float.TryParse((input.value ?? "").Trim().Replace(',', '.'),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float t))
                {
                    Set(t, "typed");
                    UiLog.Verbose("Ui: slider typed " + v.ToString(format));
                }
                else
                {
                    UiLog.Verbose("Ui: slider input '" + input.value + "' is not a number, kept "
                        + v.ToString(format));
                    // Show puts the last good value back into the box in place of the rejected
                    // text.
                    Show();
                }
            }

            // The drag stays with this slider while the button is down, whatever the pointer does
            hit.RegisterCallback<PointerDownEvent>(e =>
            {
                // Capturing the pointer keeps move and up events coming here even after the
                // pointer leaves the bar.
                hit.CapturePointer(e.pointerId);
                DragTo(e.localPosition.x);
                // Stopping the event here keeps the press from also reaching an element
                // underneath, such as a Toggle-style row.
                e.StopPropagation();
            });
            hit.RegisterCallback<PointerMoveEvent>(e =>
            {
                // Only a drag that started with a press on this bar moves the value. A pointer
                // simply passing over is ignored.
                if (hit.HasPointerCapture(e.pointerId)) DragTo(e.localPosition.x);
            });
            hit.RegisterCallback<PointerUpEvent>(Owned<PointerUpEvent>(e =>
            {
                // An up event without capture belongs to a press that began elsewhere. It is
                // neither released nor logged.
                if (!hit.HasPointerCapture(e.pointerId)) return;
                hit.ReleasePointer(e.pointerId);
                UiLog.Verbose("Ui: slider set to " + v.ToString(format));
            }));

            // Reformatting while the box is being typed in would put a trailing zero under the
            // caret, so the shown value is left alone until the box is left
            input.RegisterCallback<FocusInEvent>(e => editing = true);
            input.RegisterCallback<FocusOutEvent>(Owned<FocusOutEvent>(e => { editing = false; Commit(); }));
            input.RegisterCallback<KeyDownEvent>(Owned<KeyDownEvent>(e =>
            {
                if (e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return;
                // Enter is kept from travelling further, then it commits. Blur then fires
                // FocusOut, which commits a second time with the same value.
                e.StopPropagation();
                editing = false; Commit(); input.Blur();
            }));

            Show();
            return row;
        }

        // A button that opens its choices as a panel of its own, floating above the page. The
        // choices cannot come out of the box, because the box is clipped. Clicking away, or
        // choosing, takes the panel down
        public static UIElements.Button Dropdown(IList<string> options, string current,
            Func<string, string> label, Action<string> chosen)
        {
            chosen = UiLog.Wrap(chosen);
            UIElements.Button b = null;
            string cur = current;
            VisualElement openList = null;
            b = Field(label(current) + "  ▾", () =>
            {
                // The panel has nowhere to attach without a root, so the press is ignored and
                // nothing is shown.
                var root = UiKit.Root;
                if (root == null) return;

                // A shade behind the list takes a click anywhere else and simply goes away. The
                // panel is not modal, so it also has to be taken down when its own field goes,
                // which a shade dismissal never sees
                var shade = new VisualElement { name = "fensaro-dropdown" };
                shade.style.position = Position.Absolute;
                shade.style.left = 0; shade.style.top = 0; shade.style.right = 0; shade.style.bottom = 0;
                shade.style.backgroundColor = new Color(0f, 0f, 0f, 0.35f);
                var list = new VisualElement();

                // Under the field when the panel below has the room, above it otherwise
                var f = b.worldBound;
                // The height is capped at ListMax, and the extra 12 gives the panel's padding and
                // border some room. With no options, h is 12.
                float h = Mathf.Min(ListMax, options.Count * ItemHeight + 12f);
                // The list opens below the field unless its bottom would pass the root's height;
                // then it sits above, with its top never above 0. With ListMax 400, ItemHeight 40
                // and 5 options, h is 5 * 40 + 12 = 212; with 20 options, 812 is cut to 400 and
                // the rest scrolls.
                float top = f.yMax + h > root.layout.height ? Mathf.Max(0f, f.yMin - h) : f.yMax + 2f;
                list.style.position = Position.Absolute;
                list.style.left = f.xMin; list.style.top = top;
                // The list is at least 260 wide, so a narrow field still gives readable options.
                list.style.width = Mathf.Max(f.width, 260f);
                list.style.height = h;
                // Alpha is forced to 1 so the page behind cannot show through the list, whatever
                // alpha the panel colour has.
                list.style.backgroundColor = new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f);
                UiKit.Borders(list, 1, UiKit.Gold); UiKit.Radius(list, 6); UiKit.Pad(list, 4, 4);

                // The FENSARO scrollbar, so options that do not fit scroll inside the panel
                var scroll = new UiScroll("drop-down");
                list.Add(scroll.Root);

                foreach (var opt in options)
                {
                    var o = opt;
                    var item = UiKit.Label(label(o), 22, o == cur ? UiKit.ValueColor : UiKit.Text);
                    item.pickingMode = PickingMode.Position;
                    item.style.height = 36; item.style.unityTextAlign = TextAnchor.MiddleLeft;
                    item.style.flexShrink = 0;
                    UiKit.Pad(item, 0, 10); UiKit.Radius(item, 4);
                    UiKit.Fade(item, "background-color");
                    item.RegisterCallback<PointerEnterEvent>(e => item.style.backgroundColor = UiKit.PanelHover);
                    item.RegisterCallback<PointerLeaveEvent>(e => item.style.backgroundColor = Color.clear);
                    item.RegisterCallback<PointerDownEvent>(Owned<PointerDownEvent>(e =>
                    {
                        if (e.button != (int)MouseButton.LeftMouse) return;
                        // cur is updated here so the next opening marks this option and scrolls to
                        // it. The field text keeps the same "  ▾" suffix it was built with.
                        cur = o; b.text = label(o) + "  ▾";
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down chose '" + o + "'");
                        chosen?.Invoke(o);
                    }));
                    scroll.Content.Add(item);
                }
                shade.RegisterCallback<PointerDownEvent>(Owned<PointerDownEvent>(e =>
                {
                    // Presses on the list and its items also reach the shade as they travel up.
                    // Only a press on the shade itself closes the panel without a choice.
                    if (e.target == shade)
                    {
                        shade.RemoveFromHierarchy();
                        UiLog.Verbose("Ui: drop-down closed without a choice");
                    }
                }));
                shade.Add(list);
                root.Add(shade);
                openList = shade;

                // Open on the choice already in force, rather than at the top of the pile
                int c = options.IndexOf(cur);
                // The list scrolls so the current choice sits as the fourth row. For index 7 it
                // scrolls (7 - 3) * 40 = 160. For indexes 0 to 3, or -1 when cur is not among the
                // options, it stays at the top.
                if (c > 3) scroll.ScrollTo((c - 3) * ItemHeight);

                UiLog.Verbose("Ui: drop-down opened with " + options.Count
                    + " option(s), current '" + cur + "'");
            });
            // The shade is attached to UiKit.Root, not to the field. If this is left out, a panel
            // stays open after its field is removed from the page. openList is cleared first, so a
            // second detach does nothing.
            b.RegisterCallback<DetachFromPanelEvent>(Owned<DetachFromPanelEvent>(e =>
            {
                var open = openList; openList = null;
                // parent is null once the shade has already been taken down by a choice or a click
                // away.
                if (open != null && open.parent != null)
                {
                    open.RemoveFromHierarchy();
                    UiLog.Verbose("Ui: drop-down closed because its field left the panel");
                }
            }));
            return b;
        }

        // Starts from a #RRGGBB colour and calls back with the new one whenever it changes.
        // Returns the function that puts a #RRGGBB value into the picker, so a colour chosen
        // elsewhere can be shown
        public static VisualElement ColorPicker(string hex, Action<string> changed,
                                                out Action<string> set)
        {
            changed = UiLog.Wrap(changed);
            var root = new VisualElement();
            root.style.flexShrink = 0;
            // A hex it does not understand starts from white rather than from whatever the
            // last colour opened was
            if (!ColorUtility.TryParseHtmlString(hex ?? "#FFFFFF", out Color c)) c = Color.white;

            // The colour in force, so the choice can be seen before it is used
            var preview = new VisualElement();
            preview.style.height = 26;
            UiKit.Radius(preview, 4); UiKit.Borders(preview, 1, UiKit.Border);
            root.Add(preview);

            // The ready-made colours, then the sliders that mix any of the rest. All of it
            // wraps onto more than one line, because the panel is only so wide
            var wells = new VisualElement();
            wells.style.flexDirection = FlexDirection.Row;
            wells.style.flexWrap      = Wrap.Wrap;
            wells.style.flexShrink    = 0;
            wells.style.marginTop     = 8; wells.style.marginBottom = 4;
            root.Add(wells);

            var sliders = new VisualElement();
            sliders.style.flexShrink = 0;
            root.Add(sliders);

            TextField field = null;
            void Show(bool fromField)
            {
                string h = "#" + ColorUtility.ToHtmlStringRGB(c);
                preview.style.backgroundColor = c;
                // A change that came from the sliders or a swatch updates the hex box without
                // raising its own change event.
                if (!fromField && field != null) field.SetValueWithoutNotify(h);
                // The caller is told on every change, including each step of a slider drag.
                changed?.Invoke(h);
            }
            void RebuildSliders()
            {
                sliders.Clear();
                sliders.Add(Row("Red",   Slider(0, 255, c.r * 255, "0",
                    v => { c.r = v / 255f; Show(false); })));
                sliders.Add(Row("Green", Slider(0, 255, c.g * 255, "0",
                    v => { c.g = v / 255f; Show(false); })));
                sliders.Add(Row("Blue",  Slider(0, 255, c.b * 255, "0",
                    v => { c.b = v / 255f; Show(false); })));
            }
            field = TextField("#" + ColorUtility.ToHtmlStringRGB(c), 7, v =>
            {
                // Only six hex digits, with or without a leading '#', are taken. Shorter or
                // partial entries are ignored while they are being typed, and the caller is not
                // told about them.
                if (v.TrimStart('#').Length != 6 ||
                    !ColorUtility.TryParseHtmlString(v.StartsWith("#") ? v : "#" + v, out Color t))
                {
                    return;
                }

                // A value that is already the colour in force leaves the sliders where they are
                if (ColorUtility.ToHtmlStringRGB(t) == ColorUtility.ToHtmlStringRGB(c))
                {
                    UiLog.Verbose("Ui: colour hex " + v + " = current colour, sliders kept");
                    return;
                }
                // The sliders are rebuilt to take the new colour rather than being set. Passing
                // true to Show keeps it from writing the field back over what is being typed.
                c = t; RebuildSliders(); Show(true);
                UiLog.Verbose("Ui: colour typed " + v + ", sliders set");
            });
            field.style.width = 130; field.style.flexGrow = 0;
            var fieldRow = Row("Hex", field);
            // Row has just set flexGrow to 1, so it is set back to 0 to keep the hex box at 130
            // wide.
            field.style.flexGrow = 0;
            root.Add(fieldRow);

            void MakeWells()
            {
                foreach (var h in Palette)
                {
                    // The Palette entries are fixed #RRGGBB strings, so the parse result is not
                    // checked.
                    ColorUtility.TryParseHtmlString(h, out var pc);
                    var swatch = new VisualElement();
                    swatch.style.width = 28; swatch.style.height = 28;
                    swatch.style.marginRight = 6; swatch.style.marginTop = 4;
                    swatch.style.backgroundColor = pc;
                    UiKit.Radius(swatch, 4); UiKit.Borders(swatch, 1, UiKit.Border);
                    swatch.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(swatch, 2, UiKit.Gold));
                    swatch.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(swatch, 1, UiKit.Border));
                    swatch.RegisterCallback<PointerDownEvent>(Owned<PointerDownEvent>(e =>
                    {
                        // A swatch replaces the whole colour and rebuilds the sliders, then tells
                        // the caller.
                        c = pc; RebuildSliders(); Show(false);
                    }));
                    wells.Add(swatch);
                }
            }
            MakeWells();
            RebuildSliders();
            // The first drawing sets the preview directly. The caller is not told about the
            // starting colour.
            preview.style.backgroundColor = c;

            // The put-back function, so a colour chosen elsewhere can be shown
            set = h =>
            {
                if (ColorUtility.TryParseHtmlString(h, out Color t))
                {
                    // Setting from outside updates the sliders, the box and the preview without
                    // calling changed, so the caller is not told about its own value. An
                    // unreadable value leaves everything as it was.
                    c = t; RebuildSliders(); field.SetValueWithoutNotify(h);
                    preview.style.backgroundColor = c;
                }
            };
            return root;
        }
    }
}
