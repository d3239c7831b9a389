/*
 * Builds the shared UI Toolkit widgets: buttons, value fields, headings, notes, labelled rows,
 * wrapping lines, text fields, switches, drop-down lists, sliders and a colour picker. Each one
 * comes back as a styled element with its hover feedback and callbacks already attached. Caller
 * handlers pass through UiLog.Wrap, and pointer handlers pass through Owned, which records
 * UiLog.Owner when the widget is built and runs each event inside UiLog.Within for that owner.
 * Interactive parts are also registered with UiPad.Mark, which gives a gamepad an activate action,
 * a nudge action for sliders, and a description. Each widget keeps its state (a switch's on/off, a
 * slider's value, a list's current option) in local variables captured by its callbacks, and the
 * colour picker and drop-down are built from the simpler widgets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Ui
{
    /// Named widgets on top of the panel kit, so every mod gets the same
    /// look and the same behaviour. They draw with UI Toolkit. Handlers run
    /// through UiLog, so a crashed handler is logged against the mod that owns it
    /// instead of being silenced
    public static class UiControls
    {
        // How far a pressed button darkens toward black
        const float PressDim = 0.35f;

        // How long a press keeps its effect after the button has been released, so a
        // quick tap is still visible before the control returns to rest
        const long PressFeedbackMs = 120;

        // Height reserved per item of a drop-down list, and the tallest the list gets
        const float ItemHeight = 40f;
        /// <summary>
        /// With 3 options the list is 3 × 40 + 12 = 132 high. From 10 options on (10 × 40 + 12 =
        /// 412) it is capped at 400 and the rest scrolls.
        /// </summary>
        const float ListMax = 400f;

        // Preset swatches of the colour picker
        readonly static string[] Palette = { "#FFFFFF", "#000000", "#E8D5A9", "#FFB85C", "#C0392B", "#E67E22",
            "#F1C40F", "#2ECC71", "#1ABC9C", "#00FFFF", "#3498DB", "#9B59B6", "#FF33FF", "#7F8C8D" };

        // One input for reading a colour as #RRGGBB and for choosing one: preset
        // swatches, three sliders and a typed hex. The returned setter shows a new
        // colour without reporting it.
        public static VisualElement ColorPicker(string hex, Action<string> changed, out Action<string> set)
        {
            // Wrapping once before any closure captures it means swatches, sliders and the hex
            // field all report through the same wrapped delegate.
            changed = UiLog.Wrap(changed);
            VisualElement box = new VisualElement();
            box.style.flexShrink = 0f;
            // A null or unparsable start value falls back to white, so c always holds a usable
            // colour; every closure below reads and writes this one variable.
            Color c = ParsedOrWhite(hex ?? "#FFFFFF");

            VisualElement preview = new VisualElement();
            preview.style.height = 26f;
            UiKit.Radius(preview, 4f);
            UiKit.Borders(preview, 1f, UiKit.Border);
            box.Add(preview);

            VisualElement swatches = new VisualElement();
            swatches.style.flexDirection = FlexDirection.Row;
            swatches.style.flexWrap = Wrap.Wrap;
            swatches.style.flexShrink = 0f;
            swatches.style.marginTop = 8f;
            swatches.style.marginBottom = 4f;
            box.Add(swatches);

            VisualElement sliders = new VisualElement();
            sliders.style.flexShrink = 0f;
            box.Add(sliders);

            // Declared before Apply so that closure can refer to it. It is assigned further down,
            // and MirrorHex skips it while it is still null.
            TextField field = null;

            // Shows c on the preview, mirrors its hex into the field unless the change was typed
            // there, and reports it to the caller.
            void Apply(bool fromField)
            {
                if (UiLog.On)
                    UiLog.Verbose("UiControls.Apply(fromField=" + UiLog.Shown(fromField) + ")");
                // ToHtmlStringRGB gives six uppercase hex digits without '#' and drops alpha. Pure
                // red gives "FF0000", so the reported value is "#FF0000".
                string h = "#" + ColorUtility.ToHtmlStringRGB(c);
                preview.style.backgroundColor = c;
                MirrorHex(field, fromField, h);
                changed?.Invoke(h);
            }

            // The three sliders are replaced rather than moved, because Slider hands back no
            // setter. This runs only when c changes from outside the sliders; a slider's own
            // callback just calls Apply, so the slider being dragged is not thrown away.
            void RebuildSliders()
            {
                if (UiLog.On)
                    UiLog.Verbose("UiControls.RebuildSliders()");
                sliders.Clear();
                // Sliders work in 0..255 with format "0". Dragging to 128 sets c.r = 128 / 255 ≈
                // 0.502, which ToHtmlStringRGB writes back as "80". A gamepad nudge moves them by
                // PadStep(0, 255, "0") = 13.
                sliders.Add(Row("Red", Slider(0f, 255f, c.r * 255f, "0", v => { c.r = v / 255f; Apply(false); })));
                sliders.Add(Row("Green", Slider(0f, 255f, c.g * 255f, "0", v => { c.g = v / 255f; Apply(false); })));
                sliders.Add(Row("Blue", Slider(0f, 255f, c.b * 255f, "0", v => { c.b = v / 255f; Apply(false); })));
            }

            // Picking a swatch overwrites all of c, rebuilds the sliders so their handles match,
            // then reports the new colour.
            foreach (string p in Palette)
            {
                swatches.Add(Swatch(p, pc =>
                {
                    c = pc;
                    RebuildSliders();
                    Apply(false);
                }));
            }

            // A length of 7 fits '#' plus six digits. Partial input such as "#FF0" fails
            // HexChanged and is ignored, so the sliders are not rebuilt on every keystroke.
            // Apply(true) leaves the text being typed alone.
            field = TextField("#" + ColorUtility.ToHtmlStringRGB(c), 7, v =>
            {
                if (HexChanged(v, c, out Color parsed))
                {
                    c = parsed;
                    RebuildSliders();
                    Apply(true);
                    UiLog.Verbose("Ui: colour typed " + v + ", sliders set");
                }
            });
            field.style.width = 130f;
            VisualElement hexRow = Row("Hex", field);
            // Row has just set the control's flexGrow to 1. Resetting it afterwards keeps the hex
            // box at its 130 width.
            field.style.flexGrow = 0f;
            box.Add(hexRow);

            // The first draw sets sliders and preview directly instead of calling Apply, so
            // building the picker reports no change.
            RebuildSliders();
            preview.style.backgroundColor = c;

            // The setter accepts any string TryParseHtmlString takes, not only six digits, and
            // writes h into the field as given. It updates sliders and preview without calling
            // changed. An unparsable string leaves the current colour in place.
            set = h =>
            {
                if (ColorUtility.TryParseHtmlString(h, out Color parsed))
                {
                    c = parsed;
                    RebuildSliders();
                    field.SetValueWithoutNotify(h);
                    preview.style.backgroundColor = c;
                }
            };

            if (UiLog.On)
                UiLog.Verbose("UiControls.ColorPicker: returns " + UiLog.Shown(box) + " (line 371)");
            return box;
        }

        static Color ParsedOrWhite(string hex)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.ParsedOrWhite(" + hex + ")");
            // Any string TryParseHtmlString rejects, including an empty one, becomes white.
            if (!ColorUtility.TryParseHtmlString(hex, out Color parsed))
                return Color.white;
            return parsed;
        }

        // The hex field is only rewritten when the change did not come from it, so
        // typing is never interrupted
        static void MirrorHex(TextField field, bool fromField, string h)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.MirrorHex(" + h + ")");
            if (!fromField && field != null)
                field.SetValueWithoutNotify(h);
        }

        static bool HexChanged(string v, Color current, out Color p)
        {
            // The comparison uses hex strings, not float fields, so colours that round to the same
            // #RRGGBB count as equal. Typing "#80FF00" while c is (0.502, 1, 0) returns false and
            // keeps the sliders.
            bool isNew = HexColor(v, out p) && ColorUtility.ToHtmlStringRGB(p) != ColorUtility.ToHtmlStringRGB(current);
            UiLog.Verbose("Ui: colour hex " + v + " " + (isNew ? "is a new colour" : "is not usable or the current colour, sliders kept"));
            return isNew;
        }

        // A value is valid when it is six hex digits and parses. TryParseHtmlString
        // itself also accepts other lengths, such as eight digits read as RRGGBBAA
        static bool HexColor(string v, out Color p)
        {
            p = Color.white;
            if (UiLog.On)
                UiLog.Verbose("UiControls.HexColor(" + v + ")");
            // Both "FF8800" and "#FF8800" pass the length test. A missing '#' is added because
            // TryParseHtmlString reads hex digits only after one.
            if (v.TrimStart('#').Length == 6)
                return ColorUtility.TryParseHtmlString(v.StartsWith("#") ? v : "#" + v, out p);
            return false;
        }

        /// <summary>
        /// Builds one palette square. The pointer path and the gamepad path both call pick, and
        /// both are charged to the owner recorded when the swatch was built.
        /// </summary>
        static VisualElement Swatch(string p, Action<Color> pick)
        {
            // The parse result is not checked. The colour comes from the fixed Palette, and pc is
            // used for both fill and pick.
            ColorUtility.TryParseHtmlString(p, out Color pc);
            VisualElement s = new VisualElement();
            s.style.width = 28f;
            s.style.height = 28f;
            s.style.marginRight = 6f;
            s.style.marginTop = 4f;
            s.style.backgroundColor = pc;
            UiKit.Radius(s, 4f);
            UiKit.Borders(s, 1f, UiKit.Border);
            s.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(s, 2f, UiKit.Gold));
            s.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(s, 1f, UiKit.Border));
            // Any pointer button picks here, unlike the switch and list rows, which react only to
            // button 0.
            s.RegisterCallback(Owned<PointerDownEvent>(e => pick(pc)));
            string swatchOwner = UiLog.Owner;
            UiPad.Mark(s, () =>
            {
                UiLog.Within(swatchOwner, () =>
                {
                    pick(pc);
                    UiLog.Verbose("UiControls.Swatch returns");
                    return p;
                });
            }, null, () => "Colour " + p);
            if (UiLog.On)
                UiLog.Verbose("UiControls.Swatch(" + p + ")");
            return s;
        }

        public static Button Button(string text, Action onClick, bool primary = false)
        {
            // The one wrapped click serves both the mouse click and the gamepad activation
            // registered below, so both paths log and are guarded the same way.
            Action click = UiLog.Wrap(() =>
            {
                UiLog.Verbose("Ui: button '" + text + "' pressed");
                onClick?.Invoke();
            });
            Button b = new Button(click) { text = text };
            UiPad.Mark(b, click, null, () => "Button '" + b.text + "'");

            // Primary buttons rest on GoldDim and brighten to Gold when hovered; others go from
            // PanelLight to PanelHover.
            Color bg = primary ? UiKit.GoldDim : UiKit.PanelLight;
            Color hot = primary ? UiKit.Gold : UiKit.PanelHover;
            b.style.backgroundColor = bg;
            b.style.color = primary ? UiKit.OnDark : UiKit.Text;
            b.style.fontSize = 21f;
            UiKit.Borders(b, 1f, UiKit.Border);
            UiKit.Radius(b, 4f);
            UiKit.Pad(b, 6f, 14f);
            b.style.flexShrink = 0f;
            b.style.marginLeft = 3f;
            b.style.marginRight = 3f;
            b.style.marginTop = 3f;
            b.style.marginBottom = 3f;
            UiKit.Fade(b, "background-color");

            bool hovered = false;
            bool pressed = false;
            // Recomputes the look from the two flags. Pressed always wins and darkens the hot
            // colour by 35%, whether or not the pointer is over the button.
            Action show = () =>
            {
                Color rest = hovered ? hot : bg;
                // Lerp(hot, black, 0.35) keeps 65% of each channel. A hot channel of 1.0 shows as
                // 0.65 while pressed.
                b.style.backgroundColor = pressed ? Color.Lerp(hot, Color.black, PressDim) : rest;
                UiKit.Borders(b, 1f, hovered ? UiKit.TabColor : UiKit.Border);
            };
            b.RegisterCallback<PointerEnterEvent>(e =>
            {
                hovered = true;
                show();
            });
            b.RegisterCallback<PointerLeaveEvent>(e =>
            {
                hovered = false;
                // Leaving also clears pressed at once, so a press dragged off the button does not
                // stay dimmed.
                pressed = false;
                show();
            });
            b.RegisterCallback<PointerDownEvent>(e =>
            {
                pressed = true;
                show();
                UiLog.Verbose(string.Format("Ui: button '{0}' down, dimmed {1}% for at least {2} ",
                    text, (PressDim * 100f).ToString("0"), PressFeedbackMs) + "ms");
            });
            b.RegisterCallback<PointerUpEvent>(e =>
            {
                // The dim is lifted 120 ms after release through the element's scheduler, so even
                // a very quick tap shows dimmed for that long.
                b.schedule.Execute(() =>
                {
                    pressed = false;
                    show();
                }).StartingIn(PressFeedbackMs);
            });

            if (UiLog.On)
                UiLog.Verbose("UiControls.Button: returns " + UiLog.Shown(b) + " (line 43)");
            return b;
        }

        /// <summary>
        /// A button styled as a left-aligned value box whose border turns gold on hover. Dropdown
        /// uses it as the field that opens its list.
        /// </summary>
        public static Button Field(string text, Action onClick)
        {
            Action click = UiLog.Wrap(() =>
            {
                UiLog.Verbose("Ui: field '" + text + "' opened");
                onClick?.Invoke();
            });
            Button b = new Button(click) { text = text };
            UiPad.Mark(b, click, null, () => "Field '" + b.text + "'");

            b.style.backgroundColor = UiKit.Track;
            b.style.color = UiKit.ValueColor;
            b.style.fontSize = 22f;
            UiKit.Borders(b, 1f, UiKit.Border);
            UiKit.Radius(b, 4f);
            UiKit.Pad(b, 5f, 10f);
            b.style.unityTextAlign = TextAnchor.MiddleLeft;
            b.style.flexShrink = 0f;
            b.style.marginLeft = 0f;
            b.style.marginRight = 0f;
            UiKit.Fade(b, "border-top-color", "border-bottom-color", "border-left-color", "border-right-color");
            b.RegisterCallback<PointerEnterEvent>(e => UiKit.Borders(b, 1f, UiKit.Gold));
            b.RegisterCallback<PointerLeaveEvent>(e => UiKit.Borders(b, 1f, UiKit.Border));

            if (UiLog.On)
                UiLog.Verbose("UiControls.Field: returns " + UiLog.Shown(b) + " (line 57)");
            return b;
        }

        public static VisualElement Heading(string text)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.Heading(text=" + UiLog.Shown(text) + ")");
            // A section title: a spaced label in TabColor above a 1px rule in the border colour.
            VisualElement box = new VisualElement { style = { flexShrink = 0f, marginTop = 16f, marginBottom = 6f } };
            Label label = UiKit.Label(text, 24f, UiKit.TabColor, true);
            label.style.letterSpacing = 1.5f;
            box.Add(label);
            VisualElement rule = new VisualElement();
            rule.style.height = 1f;
            rule.style.backgroundColor = UiKit.Border;
            rule.style.marginTop = 4f;
            box.Add(rule);
            if (UiLog.On)
                UiLog.Verbose("UiControls.Heading: returns " + UiLog.Shown(box) + " (line 71)");
            return box;
        }

        public static Label Note(string text)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.Note(text=" + UiLog.Shown(text) + ")");
            Label label = UiKit.Label(text, 18f, UiKit.TextDim, false);
            // Normal white-space lets long notes wrap instead of running off the panel.
            label.style.whiteSpace = WhiteSpace.Normal;
            label.style.flexShrink = 0f;
            label.style.marginTop = 2f;
            label.style.marginBottom = 2f;
            if (UiLog.On)
                UiLog.Verbose("UiControls.Note: returns " + UiLog.Shown(label) + " (line 80)");
            return label;
        }

        /// <summary>
        /// Gives every row a fixed 170-wide name column, so controls in stacked rows line up. The
        /// control's flexGrow and flexShrink are overwritten, so a caller wanting a fixed width
        /// must reset them after this call, as ColorPicker does.
        /// </summary>
        public static VisualElement Row(string label, VisualElement control)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.Row(label=" + UiLog.Shown(label) + ", control=" + UiLog.Shown(control) + ")");
            VisualElement row = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0f, marginTop = 4f, marginBottom = 4f }
            };
            Label name = UiKit.Label(label, 24f, UiKit.NameColor, false);
            name.style.width = 170f;
            name.style.flexShrink = 0f;
            row.Add(name);
            control.style.flexGrow = 1f;
            control.style.flexShrink = 1f;
            row.Add(control);
            if (UiLog.On)
                UiLog.Verbose("UiControls.Row: returns " + UiLog.Shown(row) + " (line 94)");
            return row;
        }

        public static VisualElement Line(params VisualElement[] items)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.Line()");
            VisualElement line = new VisualElement();
            line.style.flexDirection = FlexDirection.Row;
            // Items that do not fit on one line wrap onto the next instead of shrinking.
            line.style.flexWrap = Wrap.Wrap;
            line.style.alignItems = Align.Center;
            line.style.flexShrink = 0f;
            foreach (VisualElement item in items)
                line.Add(item);
            if (UiLog.On)
                UiLog.Verbose("UiControls.Line: returns " + UiLog.Shown(line) + " (line 104)");
            return line;
        }

        public static TextField TextField(string value, int maxLength, Action<string> changed)
        {
            changed = UiLog.Wrap(changed);
            // A null value starts the field empty. maxLength caps what can be typed.
            TextField f = new TextField { value = value ?? "", maxLength = maxLength };
            f.style.marginLeft = 0f;
            f.style.marginRight = 0f;
            f.style.marginTop = 0f;
            f.style.marginBottom = 0f;
            f.style.flexShrink = 0f;
            StyleInput(f, 22);
            // This fires for every change of the value, including each keystroke. Code that sets
            // the text itself uses SetValueWithoutNotify to avoid it.
            f.RegisterValueChangedCallback(e => changed?.Invoke(e.newValue));
            // Gamepad activation only moves focus into the field; typing then goes through the
            // value callback.
            UiPad.Mark(f, () => f.Focus(), null, () => "TextField '" + f.value + "'");
            if (UiLog.On)
                UiLog.Verbose("UiControls.TextField: returns " + UiLog.Shown(f) + " (line 116)");
            return f;
        }

        static void StyleInput(TextField f, int size)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.StyleInput(f=" + UiLog.Shown(f) + ", size=" + UiLog.Shown(size) + ")");
            // The visible box is the inner child carrying the input USS class. If it is not found,
            // the field itself is styled instead.
            VisualElement input = f.Q(null, UnityEngine.UIElements.TextField.inputUssClassName) ?? f;
            input.style.backgroundColor = UiKit.Track;
            input.style.color = UiKit.ValueColor;
            input.style.fontSize = size;
            UiKit.Borders(input, 1f, UiKit.Border);
            UiKit.Radius(input, 4f);
            UiKit.Pad(input, 5f, 8f);
            input.style.unityTextAlign = TextAnchor.MiddleLeft;
            // The focus events are taken on the whole field, and the inner box's border turns gold
            // while it has focus.
            f.RegisterCallback<FocusInEvent>(e => UiKit.Borders(input, 1f, UiKit.Gold));
            f.RegisterCallback<FocusOutEvent>(e => UiKit.Borders(input, 1f, UiKit.Border));
        }

        // Runs an event handler charged to the mod that registered it
        static EventCallback<T> Owned<T>(EventCallback<T> handler) where T : EventBase<T>, new()
        {
            // The owner is read when the widget is built, not when the event fires, so later
            // events are still charged to the mod that created the widget.
            string owner = UiLog.Owner;
            return e =>
            {
                UiLog.Within(owner, () =>
                {
                    handler(e);
                    UiLog.Verbose("UiControls.Owned returns");
                    return true;
                });
            };
        }

        // A switch: a track holding a round knob. Reads at a glance, which a word
        // like "on" in a button does not.
        public static VisualElement Toggle(string text, bool on, Action<bool> changed)
        {
            changed = UiLog.Wrap(changed);
            bool state = on;

            VisualElement row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.flexShrink = 0f;
            UiKit.Pad(row, 5f, 8f);
            UiKit.Radius(row, 4f);
            row.style.marginRight = 6f;
            UiKit.Fade(row, "background-color");

            VisualElement sw = new VisualElement();
            sw.pickingMode = PickingMode.Ignore;
            sw.style.width = 44f;
            sw.style.height = 22f;
            sw.style.flexShrink = 0f;
            sw.style.marginRight = 8f;
            UiKit.Radius(sw, 11f);
            UiKit.Borders(sw, 1f, UiKit.Border);
            UiKit.Fade(sw, "background-color");

            VisualElement knob = new VisualElement();
            knob.pickingMode = PickingMode.Ignore;
            knob.style.position = Position.Absolute;
            knob.style.top = 2f;
            knob.style.width = 16f;
            knob.style.height = 16f;
            UiKit.Radius(knob, 8f);
            UiKit.Fade(knob, "left", "background-color");
            sw.Add(knob);
            row.Add(sw);
            row.Add(UiKit.Label(text, 24f, UiKit.NameColor, false));

            void Show()
            {
                UiLog.Verbose("UiControls.Show");
                ToggleLook(sw, knob, state);
            }

            // The state is flipped and redrawn before it is reported, so the handler sees the
            // switch already showing its new value.
            void Flip()
            {
                state = !state;
                Show();
                UiLog.Verbose("Ui: switch '" + text + "' " + (state ? "on" : "off"));
                changed?.Invoke(state);
            }

            row.RegisterCallback<PointerEnterEvent>(e => row.style.backgroundColor = UiKit.PanelLight);
            row.RegisterCallback<PointerLeaveEvent>(e => row.style.backgroundColor = Color.clear);
            row.RegisterCallback(Owned<PointerDownEvent>(e =>
            {
                // Only the primary button flips the switch.
                if (e.button == 0)
                    Flip();
            }));
            string owner = UiLog.Owner;
            // Gamepad activation flips the same way as a click, charged to the owner recorded when
            // the switch was built.
            UiPad.Mark(row, () =>
            {
                UiLog.Within(owner, () =>
                {
                    Flip();
                    UiLog.Verbose("UiControls.Toggle returns");
                    return state;
                });
            }, null, () => "Toggle '" + text + "' " + (state ? "on" : "off"));
            // Draws the starting state without reporting it.
            Show();

            if (UiLog.On)
                UiLog.Verbose("UiControls.Toggle: returns " + UiLog.Shown(row) + " (line 177)");
            return row;
        }

        static void ToggleLook(VisualElement sw, VisualElement knob, bool state)
        {
            if (UiLog.On)
                UiLog.Verbose(string.Format("UiControls.ToggleLook(state={0})", state));
            sw.style.backgroundColor = state ? UiKit.GoldDim : UiKit.Track;
            // With 1px borders the track's inner width is 42. A 16-wide knob at 2 (off) or 24 (on)
            // keeps a 2px gap on either side, and Fade animates the slide.
            knob.style.left = state ? 24f : 2f;
            knob.style.backgroundColor = state ? UiKit.Gold : UiKit.TextDim;
        }

        // A pick list: an input whose value is one of a set of options, with the
        // choices visible instead of typed. The field shows the value through label;
        // clicking it opens the list next to it and choosing a row reports the option.
        // A click outside the list closes it without choosing, and the list closes
        // when its field leaves the panel.
        public static Button Dropdown(IList<string> options, string current, Func<string, string> label, Action<string> chosen)
        {
            // cur follows the last choice, so reopening marks and scrolls to it. The first label
            // comes from current even when it is not among options.
            chosen = UiLog.Wrap(chosen);
            // b is declared before Field so the click closure can pass it to OpenDrop for
            // positioning and rename it after a choice.
            Button b = null;
            string cur = current;
            VisualElement openList = null;
            b = Field(label(current) + "  ▾", () =>
            {
                VisualElement root = UiKit.Root;
                // With no UI root the click opens nothing.
                if (root != null)
                {
                    // openList keeps only the most recently opened overlay; that is the one the
                    // detach handler removes.
                    openList = OpenDrop(root, b, options, cur, label, opt =>
                    {
                        cur = opt;
                        b.text = label(opt) + "  ▾";
                        UiLog.Verbose("Ui: drop-down chose '" + opt + "'");
                        chosen?.Invoke(opt);
                    });
                }
            });
            b.RegisterCallback(Owned<DetachFromPanelEvent>(e =>
            {
                // openList is cleared before closing, so a second detach finds nothing to remove.
                VisualElement left = openList;
                openList = null;
                CloseDrop(left);
            }));
            if (UiLog.On)
                UiLog.Verbose("UiControls.Dropdown: returns " + UiLog.Shown(b) + " (line 305)");
            return b;
        }

        static void CloseDrop(VisualElement left)
        {
            if (UiLog.On)
                UiLog.Verbose(string.Format("UiControls.CloseDrop(open={0})", left != null));
            // An overlay already closed by a choice or an outside click has no parent and is left
            // alone.
            if (left != null && left.parent != null)
            {
                left.RemoveFromHierarchy();
                UiLog.Verbose("Ui: drop-down closed because its field left the panel");
            }
        }

        static VisualElement OpenDrop(VisualElement root, Button b, IList<string> options, string cur, Func<string, string> label, Action<string> pick)
        {
            // A full-size layer over the root, tinted 35% black. It takes every press outside the
            // list box and holds the box itself.
            VisualElement shade = new VisualElement { name = "fensaro-dropdown" };
            shade.style.position = Position.Absolute;
            shade.style.left = 0f;
            shade.style.top = 0f;
            shade.style.right = 0f;
            shade.style.bottom = 0f;
            shade.style.backgroundColor = new Color(0f, 0f, 0f, PressDim);

            VisualElement box = DropBox(root, b.worldBound, options.Count);
            UiScroll scroll = new UiScroll("drop-down");
            box.Add(scroll.Root);
            foreach (string option in options)
            {
                // The overlay is removed before pick runs, so the list is already gone when the
                // field's label changes and the handler is called.
                scroll.Content.Add(DropItem(option, cur, label, opt =>
                {
                    shade.RemoveFromHierarchy();
                    pick(opt);
                }));
            }
            shade.RegisterCallback(Owned<PointerDownEvent>(e =>
            {
                // Presses on the box or its rows bubble up with a different target. Only a press
                // on the shade itself closes the list without a choice.
                if (e.target == shade)
                {
                    shade.RemoveFromHierarchy();
                    UiLog.Verbose("Ui: drop-down closed without a choice");
                }
            }));
            shade.Add(box);
            root.Add(shade);

            // The first four options need no scroll, and neither does a current value missing from
            // options (−1). For index 7 the list scrolls by (7 − 3) × 40 = 160.
            int index = options.IndexOf(cur);
            if (index > 3)
                scroll.ScrollTo((index - 3) * ItemHeight);
            UiLog.Verbose(string.Format("Ui: drop-down opened with {0} option(s), current '{1}'", options.Count, cur));
            return shade;
        }

        // Opens below the field, or above it when there is no room below
        static VisualElement DropBox(VisualElement root, Rect wb, int count)
        {
            VisualElement box = new VisualElement();
            // Below the field the box would end at wb.yMax + height. If that passes the root's
            // height, it goes above the field, clamped at 0. Example: field 460–500, root 700
            // high, 10 options: 500 + 400 > 700, so top = 460 − 400 = 60.
            float height = Mathf.Min(ListMax, count * ItemHeight + 12f);
            float top = wb.yMax + height > root.layout.height ? Mathf.Max(0f, wb.yMin - height) : wb.yMax + 2f;
            box.style.position = Position.Absolute;
            box.style.left = wb.xMin;
            box.style.top = top;
            // The list is at least 260 wide, even under a narrow field.
            box.style.width = Mathf.Max(wb.width, 260f);
            box.style.height = height;
            // The panel colour is reused with alpha forced to 1, so the list is opaque even over
            // the tinted shade.
            box.style.backgroundColor = new Color(UiKit.Panel.r, UiKit.Panel.g, UiKit.Panel.b, 1f);
            UiKit.Borders(box, 1f, UiKit.Gold);
            UiKit.Radius(box, 6f);
            UiKit.Pad(box, 4f, 4f);
            UiLog.Verbose("UiControls.DropBox: height " + height.ToString("0") + ", top " + top.ToString("0"));
            return box;
        }

        static VisualElement DropItem(string opt, string cur, Func<string, string> label, Action<string> choose)
        {
            // The current option is drawn in the value colour so it stands out among the rows.
            Label item = UiKit.Label(label(opt), 22f, opt == cur ? UiKit.ValueColor : UiKit.Text, false);
            // Position picking lets the label receive presses and hover itself.
            item.pickingMode = PickingMode.Position;
            item.style.height = 36f;
            item.style.unityTextAlign = TextAnchor.MiddleLeft;
            item.style.flexShrink = 0f;
            UiKit.Pad(item, 0f, 10f);
            UiKit.Radius(item, 4f);
            UiKit.Fade(item, "background-color");
            item.RegisterCallback<PointerEnterEvent>(e => item.style.backgroundColor = UiKit.PanelHover);
            item.RegisterCallback<PointerLeaveEvent>(e => item.style.backgroundColor = Color.clear);
            // Only the primary button chooses. The gamepad path below chooses the same option
            // under the owner recorded at build time.
            item.RegisterCallback(Owned<PointerDownEvent>(e =>
            {
                if (e.button == 0)
                    choose(opt);
            }));
            string itemOwner = UiLog.Owner;
            UiPad.Mark(item, () =>
            {
                UiLog.Within(itemOwner, () =>
                {
                    choose(opt);
                    UiLog.Verbose("UiControls.Dropdown.DropItem returns");
                    return opt;
                });
            }, null, () => "Option '" + label(opt) + "'" + (opt == cur ? " (current)" : ""));
            if (UiLog.On)
                UiLog.Verbose("UiControls.DropItem(" + opt + ")");
            return item;
        }

        // A track with a handle to drag, and a box beside it to type the value into
        public static VisualElement Slider(float min, float max, float value, string format, Action<float> changed)
        {
            changed = UiLog.Wrap(changed);
            VisualElement box = new VisualElement
            {
                style = { flexDirection = FlexDirection.Row, alignItems = Align.Center, flexShrink = 0f, minHeight = 34f }
            };

            VisualElement hit = new VisualElement();
            hit.style.flexGrow = 1f;
            hit.style.height = 24f;
            hit.style.justifyContent = Justify.Center;
            hit.style.marginRight = 10f;

            VisualElement track = new VisualElement();
            track.pickingMode = PickingMode.Ignore;
            track.style.height = 6f;
            UiKit.Radius(track, 3f);
            track.style.backgroundColor = UiKit.Track;
            UiKit.Borders(track, 1f, UiKit.Border);
            hit.Add(track);

            VisualElement fill = new VisualElement();
            fill.pickingMode = PickingMode.Ignore;
            fill.style.position = Position.Absolute;
            fill.style.left = 0f;
            fill.style.top = 0f;
            fill.style.bottom = 0f;
            fill.style.backgroundColor = UiKit.GoldDim;
            UiKit.Radius(fill, 3f);
            track.Add(fill);

            VisualElement handle = new VisualElement();
            handle.pickingMode = PickingMode.Ignore;
            handle.style.position = Position.Absolute;
            handle.style.top = 4f;
            handle.style.width = 16f;
            handle.style.height = 16f;
            // The negative margin of half the handle's width centres it on its percentage
            // position.
            handle.style.marginLeft = -8f;
            UiKit.Radius(handle, 8f);
            handle.style.backgroundColor = UiKit.Gold;
            UiKit.Borders(handle, 1f, UiKit.OnDark);
            hit.Add(handle);
            box.Add(hit);

            TextField input = new TextField { maxLength = 8 };
            input.style.width = 80f;
            input.style.flexShrink = 0f;
            input.style.marginLeft = 0f;
            input.style.marginRight = 0f;
            input.style.marginTop = 0f;
            input.style.marginBottom = 0f;
            StyleInput(input, 19);
            box.Add(input);

            // The start value is clamped but not reported. A start of 300 on a 0..255 slider shows
            // 255.
            float v = Mathf.Clamp(value, min, max);
            bool editing = false;

            void Show()
            {
                UiLog.Verbose("UiControls.Show");
                // While the box has focus, null is passed for the text so typing is not replaced;
                // fill and handle still move.
                SliderLook(fill, handle, input, min, max, v, editing ? null : v.ToString(format));
            }

            void Set(float nv)
            {
                UiLog.Verbose("UiControls.Set");
                // Set always clamps and reports, even when the value does not change.
                v = Mathf.Clamp(nv, min, max);
                Show();
                changed?.Invoke(v);
            }

            void FromX(float x)
            {
                UiLog.Verbose("UiControls.FromX");
                // x is local to the hit strip. Before layout the width is 0, and positions are
                // ignored until it exceeds 1. Example: width 200, x 50, range 0..255 gives 63.75.
                float width = hit.resolvedStyle.width;
                if (width > 1f)
                    Set(Mathf.Lerp(min, max, Mathf.Clamp01(x / width)));
            }

            void Commit()
            {
                UiLog.Verbose("UiControls.Commit");
                CommitTyped(input, () => v, format, Set, Show);
            }

            hit.RegisterCallback<PointerDownEvent>(e =>
            {
                // Capturing keeps move events coming to the strip while the drag leaves it.
                // Stopping propagation keeps the press from reaching parents.
                hit.CapturePointer(e.pointerId);
                FromX(e.localPosition.x);
                e.StopPropagation();
            });
            hit.RegisterCallback<PointerMoveEvent>(e =>
            {
                if (hit.HasPointerCapture(e.pointerId))
                    FromX(e.localPosition.x);
            });
            hit.RegisterCallback(Owned<PointerUpEvent>(e => ReleaseHit(hit, e.pointerId, v.ToString(format))));
            input.RegisterCallback<FocusInEvent>(e => editing = true);
            // Leaving the box ends editing and commits what was typed.
            input.RegisterCallback(Owned<FocusOutEvent>(e =>
            {
                editing = false;
                Commit();
            }));
            input.RegisterCallback(Owned<KeyDownEvent>(e =>
            {
                // Enter commits at once and drops focus, and the event is stopped so it goes no
                // further.
                if (IsEnter(e.keyCode))
                {
                    e.StopPropagation();
                    editing = false;
                    Commit();
                    input.Blur();
                }
            }));

            float step = PadStep(min, max, format);
            string padOwner = UiLog.Owner;
            // Activation focuses the number box. A nudge d moves the value by d steps and reports
            // it under the owner recorded at build time.
            UiPad.Mark(box, () => input.Focus(), d =>
            {
                UiLog.Within(padOwner, () =>
                {
                    Set(v + d * step);
                    UiLog.Verbose("Ui: slider set to " + v.ToString(format) + " (gamepad)");
                    return v;
                });
            }, () => "Slider " + v.ToString(format));
            Show();

            if (UiLog.On)
                UiLog.Verbose("UiControls.Slider: returns " + UiLog.Shown(box) + " (line 238)");
            return box;
        }

        /// Return and the keypad's Enter both confirm a typed slider value
        static bool IsEnter(KeyCode k)
        {
            UiLog.Verbose("UiControls.IsEnter returns");
            return k == KeyCode.Return || k == KeyCode.KeypadEnter;
        }

        static void SliderLook(VisualElement fill, VisualElement handle, TextField input, float min, float max, float v, string text)
        {
            if (UiLog.On)
                UiLog.Verbose("UiControls.SliderLook()");
            // A range where max is not above min is drawn at the start. Otherwise 64 on 0..256
            // gives t = 0.25, so fill and handle sit at 25%.
            float t = max > min ? Mathf.InverseLerp(min, max, v) : 0f;
            fill.style.width = Length.Percent(t * 100f);
            handle.style.left = Length.Percent(t * 100f);
            if (text != null)
                input.SetValueWithoutNotify(text);
        }

        // A typed value is read with either a point or a comma as decimal mark; one
        // that is not a number puts the current value back
        static void CommitTyped(TextField input, Func<float> now, string format, Action<float> set, Action show)
        {
            // The text is trimmed and commas become points before an invariant parse, so "1,5" and
            // "1.5" both read as 1.5. set clamps the result to the slider's range.
            if (float.TryParse((input.value ?? "").Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float typed))
            {
                set(typed);
                UiLog.Verbose("Ui: slider typed " + now().ToString(format));
                return;
            }
            // Text such as "abc" is not applied; show puts the current value back into the box.
            UiLog.Verbose("Ui: slider input '" + input.value + "' is not a number, kept " + now().ToString(format));
            show();
        }

        static void ReleaseHit(VisualElement hit, int pointerId, string shown)
        {
            // Only a release from the pointer that started the drag ends it.
            if (hit.HasPointerCapture(pointerId))
            {
                hit.ReleasePointer(pointerId);
                UiLog.Verbose("Ui: slider set to " + shown);
                return;
            }
            UiLog.Verbose("Ui: slider release without capture ignored");
        }

        /// The step a gamepad nudge moves a slider: a twentieth of its range, and at
        /// least one whole unit when the value is shown without decimals
        internal static float PadStep(float min, float max, string format)
        {
            // Examples: 0..1 with "0.00" gives 0.05. 0..255 with "0" gives 12.75, rounded to 13.
            // 0..10 with "0" gives 0.5, which Mathf.Round turns to 0, then raised to 1.
            float twentieth = Mathf.Abs(max - min) / 20f;
            bool whole = format == "0" || format == "F0" || format == "N0";
            // An empty range would give a zero step, so 1 is used instead.
            float fine = twentieth > 0f ? twentieth : 1f;
            float step = whole ? Mathf.Max(1f, Mathf.Round(twentieth)) : fine;
            if (UiLog.On)
                UiLog.Verbose(string.Format("UiControls.PadStep(min={0}, max={1}, format={2}): returns {3}", min, max, format, step));
            return step;
        }
    }
}
