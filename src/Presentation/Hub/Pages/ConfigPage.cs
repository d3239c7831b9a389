/*
 * Builds a settings panel for one BepInEx ConfigFile and keeps it in step with the file. Fill
 * walks the file's keys and keeps the entries in the chosen sections that are not tagged hidden.
 * It groups them under section headings and gives each one a row whose editor Make chooses. Edits
 * go back through Write, which marks the entry being written so OnSettingChanged can tell the
 * page's own writes from outside changes. Outside changes set _dirty, and a Poll scheduled every
 * PollMs redraws through Fill when that flag or the lock signature says so.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Core;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Ui;
using UnityEngine;
using UnityEngine.UIElements;

namespace FenriRo.Presentation.Hub.Pages
{
    /// <summary>One page of the hub, drawn from one BepInEx config file. The caller
    /// supplies the <see cref="ConfigFile"/> and an optional section restriction.
    /// Writing a control assigns <c>BoxedValue</c>, which BepInEx persists; changes made
    /// elsewhere mark the page dirty and a low-rate poll redraws it.
    /// Read-only entries and, for clients, admin-only entries render as locked notes.</summary>
    internal sealed class ConfigPage : System.IDisposable
    {
        /// <summary>
        /// Interval in milliseconds passed to Every for the Poll schedule, so outside changes
        /// appear on a later tick and not at once.
        /// </summary>
        private const long PollMs = 250;
        /// <summary>
        /// Maximum length given to each text field built here, for both Number and Text entries.
        /// </summary>
        private const int TextMax = 256;
        /// <summary>
        /// Multiplier ScaleFonts applies to inline font sizes, so a 34px size becomes 22.1px.
        /// </summary>
        private const float FontScale = 0.65f;

        // slider geometry: a gap of SliderGapPercent between the label and the control, and
        // the slider never shrinks past SliderMinWidth
        private const float SliderGapPercent = 6f;
        /// <summary>
        /// Row applies this floor to both slider and colour controls, the two kinds it treats as
        /// wide.
        /// </summary>
        private const float SliderMinWidth = 170f;

        /// <summary>Marks an element whose font size was already scaled by
        /// FontScale, so a later pass does not shrink the same element a second time.</summary>
        internal const string ScaledClass = "fensaro-font-scaled";

        private readonly ConfigFile _file;
        /// <summary>
        /// Handle of the repeating Poll schedule, which Dispose pauses so a closed page stops
        /// checking and redrawing.
        /// </summary>
        private readonly IVisualElementScheduledItem _poll;
        /// <summary>
        /// Null means every section is shown; the constructor turns an empty array into null, so
        /// null and empty both mean no restriction.
        /// </summary>
        private readonly string[] _sections;
        /// <summary>
        /// OnSettingChanged sets this, and so does Poll when the lock signature moved; Poll clears
        /// it just before calling Fill.
        /// </summary>
        private volatile bool _dirty;
        /// <summary>
        /// True only while Write assigns BoxedValue, so a SettingChanged raised during that
        /// assignment can be recognised as coming from this page.
        /// </summary>
        private bool _writing;
        /// <summary>
        /// The entry Write is assigning, compared by reference with e.ChangedSetting in
        /// OnSettingChanged.
        /// </summary>
        private ConfigEntryBase _writingEntry;

        /// <summary>Builds the editor that fits the entry's type and acceptable values.</summary>
        private UnityEngine.UIElements.VisualElement Make(ConfigEntryBase entry, string key)
        {
            System.Type type = entry.SettingType;
            double min, max;
            // Range fills min and max only when the acceptable values expose MinValue and
            // MaxValue; otherwise both stay 0 and hasRange is false.
            bool hasRange = Range(entry, out min, out max);
            // Non-null only when the acceptable values expose a string[] named AcceptableValues,
            // and Classify is told only whether it exists.
            IList<string> list = ListOf(entry);
            VisualElement control;
            switch (ConfigControlMap.Classify(type, hasRange, list != null))
            {
                case ControlKind.Toggle:
                    control = Toggle(entry, key);
                    break;
                case ControlKind.Slider:
                    control = Slider(entry, min, max);
                    break;
                case ControlKind.Number:
                    // Number entries edit formatted text; if Parse yields null, Write ignores it
                    // and the stored value stays as it was.
                    control = Sized(Follow(entry,
                        UiControls.TextField(ConfigControlMap.Format(type, entry.BoxedValue), TextMax,
                            t => Write(entry, ConfigControlMap.Parse(type, t))),
                        () => ConfigControlMap.Format(type, entry.BoxedValue)), 160f, "fensaro-text");
                    break;
                case ControlKind.Text:
                    // The string casts here and in the follower hold only if Classify picks Text
                    // for string settings; Follow registers a refresher for this field.
                    control = Sized(Follow(entry,
                        UiControls.TextField((string)entry.BoxedValue, TextMax, t => Write(entry, t)),
                        () => (string)entry.BoxedValue), 360f, "fensaro-text");
                    break;
                case ControlKind.Dropdown:
                    control = Dropdown(entry, list);
                    break;
                case ControlKind.Color:
                    control = ColorEditor(entry);
                    break;
                case ControlKind.Key:
                    control = RebindButton(entry, false);
                    break;
                case ControlKind.Shortcut:
                    control = RebindButton(entry, true);
                    break;
                default:
                    // Types with no editor show their serialized value as a plain note that cannot
                    // be edited.
                    control = UiControls.Note(entry.GetSerializedValue());
                    break;
            }
            return control;
        }

        private UnityEngine.UIElements.TextField Follow(
            ConfigEntryBase entry, UnityEngine.UIElements.TextField field,
            System.Func<string> shown)
        {
            // Each entry has one follower, and a later Follow for the same entry replaces it. A
            // null shown() becomes an empty box, and SetValueWithoutNotify stops the refresh from
            // firing the field's callback and writing the value back.
            _followers[entry] = () => field.SetValueWithoutNotify(shown() ?? "");
            return field;
        }

        /// <summary>A box with a fixed width in pixels.</summary>
        private static UnityEngine.UIElements.VisualElement Sized(
            UnityEngine.UIElements.VisualElement box, float width, string name)
        {
            // The name is also a kind tag: Row reads fensaro-text to let this box shrink, down to
            // a 60px floor.
            box.name = name;
            box.style.width = width;
            return box;
        }

        /// <summary>Slider with the shared live number box, which gets a fixed width.</summary>
        private UnityEngine.UIElements.VisualElement Slider(
            ConfigEntryBase entry, double min, double max)
        {
            System.Type type = entry.SettingType;
            // The slider works in float. Each value it reports goes through ConfigControlMap.Clamp
            // with the setting type and the double bounds before Write stores it.
            VisualElement slider = UiControls.Slider((float)min, (float)max,
                System.Convert.ToSingle(entry.BoxedValue), ConfigControlMap.SliderFormat(type),
                v => Write(entry, ConfigControlMap.Clamp(type, v, min, max)));
            slider.name = "fensaro-slider";
            slider.style.minHeight = 24f;
            // The first TextField inside the slider, when there is one, is treated as its number
            // box and narrowed to 46px.
            TextField numberBox = slider.Q<TextField>();
            if (numberBox != null)
            {
                numberBox.style.width = 46f;
            }
            return slider;
        }

        private UnityEngine.UIElements.VisualElement Toggle(ConfigEntryBase entry, string key)
        {
            VisualElement toggle = UiControls.Toggle(key, (bool)entry.BoxedValue, on => Write(entry, on));
            toggle.name = "fensaro-toggle";
            // Takes child 0 as the check box and child 1 as the label; Insert(0, label) moves the
            // label first, so the box ends up at the right.
            VisualElement box = toggle[0];
            VisualElement label = toggle[1];
            toggle.Insert(0, label);
            // The label takes the spare width, which pushes the box right; toggles are not wrapped
            // in Row, so this is their whole layout.
            label.style.flexGrow = 1f;
            box.style.marginRight = 0f;
            box.style.marginLeft = 8f;
            toggle.style.paddingLeft = 0f;
            toggle.style.marginRight = 0f;
            return toggle;
        }

        private UnityEngine.UIElements.VisualElement Dropdown(
            ConfigEntryBase entry, System.Collections.Generic.IList<string> list)
        {
            System.Type type = entry.SettingType;
            // Enums offer their member names, and other entries use the acceptable-value list; a
            // chosen name is turned back into an enum value with Enum.Parse before Write.
            IList<string> choices = type.IsEnum ? System.Enum.GetNames(type) : list;
            string current = type.IsEnum
                ? System.Enum.GetName(type, entry.BoxedValue)
                : (string)entry.BoxedValue;
            // GetName returns null for a value that is not a defined member. In that case the
            // first choice is shown, or an empty string when there are no choices.
            return UiControls.Dropdown(choices, current ?? choices.FirstOrDefault() ?? "",
                s => s,
                chosen => Write(entry, type.IsEnum ? System.Enum.Parse(type, chosen) : chosen));
        }

        /// <summary>Shows the current key or shortcut; clicking asks the KeyCapture
        /// manager to take the next keystroke. shortcut = true for KeyboardShortcut
        /// entries, false for plain KeyCodes.</summary>
        private UnityEngine.UIElements.VisualElement RebindButton(ConfigEntryBase entry, bool shortcut)
        {
            System.Func<string> shown = () => shortcut
                ? ShortcutLabel((KeyboardShortcut)entry.BoxedValue)
                : KeyCaptureRules.KeyName((KeyCode)entry.BoxedValue);
            // Declared before it is assigned so the click callback can change the text of its own
            // button.
            Button button = null;
            button = UiControls.Button(shown(), () =>
            {
                button.text = "Press a key...  (Esc cancels)";
                KeyCapture.Begin(shortcut,
                    (KeyCode main, List<KeyCode> mods) =>
                    {
                        // A shortcut stores the captured main key with the modifiers as an array,
                        // and a plain key entry stores only main.
                        Write(entry, shortcut ? (object)new KeyboardShortcut(main, mods.ToArray()) : main);
                        button.text = shown();
                    },
                    () => { button.text = shown(); });
            }, false);
            button.name = "fensaro-key";
            return button;
        }

        private static string ShortcutLabel(KeyboardShortcut s)
        {
            // Modifiers is copied into a new list because ShortcutText takes a List<KeyCode>.
            return KeyCaptureRules.ShortcutText(s.MainKey, new List<KeyCode>(s.Modifiers));
        }

        private UnityEngine.UIElements.VisualElement ColorEditor(ConfigEntryBase entry)
        {
            Color current = (Color)entry.BoxedValue;
            System.Action<string> setColour;
            // The picker starts from the six-digit #RRGGBB form of the stored colour. A string
            // that fails TryParseHtmlString is ignored, and a parsed Color goes through Write.
            VisualElement picker = UiControls.ColorPicker("#" + ColorUtility.ToHtmlStringRGB(current), html =>
            {
                Color picked;
                if (ColorUtility.TryParseHtmlString(html, out picked))
                {
                    Write(entry, picked);
                }
            }, out setColour);
            picker.name = "fensaro-color";
            return picker;
        }

        private void Write(ConfigEntryBase entry, object value)
        {
            // Null values, and values Equal to the stored one, are dropped, so an unchanged
            // control or a null parse neither writes nor logs.
            if (value == null || Equals(entry.BoxedValue, value))
            {
                return;
            }
            // The flags bracket only the assignment so OnSettingChanged can skip this entry's own
            // event. The finally clears them even if the setter throws; otherwise later events
            // would still be treated as arriving during a write.
            _writing = true;
            _writingEntry = entry;
            try
            {
                entry.BoxedValue = value;
            }
            finally
            {
                _writing = false;
                _writingEntry = null;
            }
            ModLog.Verbose("ConfigPage: " + entry.Definition.Section + " / " + entry.Definition.Key + " = " + entry.GetSerializedValue());
        }

        /// <summary>A range acceptable-values instance carries its own min/max,
        /// whatever the setting type, so slider detection needs no per-setting constants.</summary>
        private static bool Range(ConfigEntryBase entry, out double min, out double max)
        {
            min = max = 0d;
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return false;
            }
            // The properties are read by reflection, so a range of any value type qualifies; for
            // example, an int range of 0 to 100 yields min 0.0 and max 100.0.
            var minProperty = acceptable.GetType().GetProperty("MinValue");
            var maxProperty = acceptable.GetType().GetProperty("MaxValue");
            if (minProperty == null || maxProperty == null)
            {
                return false;
            }
            min = System.Convert.ToDouble(minProperty.GetValue(acceptable, null));
            max = System.Convert.ToDouble(maxProperty.GetValue(acceptable, null));
            return true;
        }

        /// <summary>The acceptable-value list behind a string value, read by property name.</summary>
        private static System.Collections.Generic.IList<string> ListOf(ConfigEntryBase entry)
        {
            AcceptableValueBase acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (acceptable == null)
            {
                return null;
            }
            var listProperty = acceptable.GetType().GetProperty("AcceptableValues");
            // The as-cast gives null for a list of non-string values such as int[], so only string
            // arrays become dropdown choices.
            return listProperty == null ? null : listProperty.GetValue(acceptable, null) as string[];
        }

        /// <summary>The value followers keyed by entry and the last lock signature.</summary>
        private readonly System.Collections.Generic.
            Dictionary<ConfigEntryBase, System.Action> _followers =
                new System.Collections.Generic.
                    Dictionary<ConfigEntryBase, System.Action>();
        /// <summary>
        /// The signature Fill took last, which Poll compares against on each tick; Fill sets it in
        /// the constructor before the first Poll.
        /// </summary>
        private string _lockSignature = "";

        /// <summary>The root element to mount.</summary>
        internal UnityEngine.UIElements.VisualElement Root { get; } = new UnityEngine.UIElements.VisualElement { name = "fensaro-config-page" };
        internal ConfigPage(ConfigFile file, string[] sections = null)
        {
            _file = file;
            _sections = sections is { Length: > 0 } ? sections : null;
            Root.style.flexShrink = 0;
            // The handler is attached before the first Fill, and the poll is scheduled on Root
            // after it, so the page is drawn at construction and checked on each tick after that.
            _file.SettingChanged += OnSettingChanged;
            Fill();
            _poll = Root.schedule.Execute(Poll).Every(PollMs);
            ModLog.Verbose("ConfigPage: built for " + (file == null ? "(no file)" : file.ConfigFilePath));
        }

        public void Dispose()
        {
            _file.SettingChanged -= OnSettingChanged;
            // Any pending key capture is cancelled so its callbacks no longer write to this page's
            // entries once it closes.
            KeyCapture.Cancel("page closed");
            _poll?.Pause();
            ModLog.Verbose("ConfigPage: disposed");
        }

        /// <summary>Our own write of an entry is skipped (the control already shows it).
        /// Other entries changed during our write are pushed through their follower if
        /// one exists; anything else marks the page dirty and the poll redraws.</summary>
        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose("ConfigPage.OnSettingChanged(sender=" + CoreLog.Shown(sender) + ", e=" + CoreLog.Shown(e) + ")");
            }
            // Example: toggling entry A sets _writing with _writingEntry A, so A's event returns
            // here. An event for B during that write runs B's follower, or sets _dirty when B has
            // none, as toggles and sliders have none.
            if (_writing && e.ChangedSetting == _writingEntry)
            {
                return;
            }
            if (_writing)
            {
                System.Action follower;
                if (_followers.TryGetValue(e.ChangedSetting, out follower))
                {
                    follower();
                }
                else
                {
                    _dirty = true;
                }
                return;
            }
            // A change made outside any page write only sets the flag, and redrawing waits for the
            // next Poll.
            _dirty = true;
        }

        /// <summary>Structural signature of the shown entries: changes only when one
        /// crosses the read-only or hidden boundary, which is when a redraw is warranted.</summary>
        private string LockSignature()
        {
            var signature = new System.Text.StringBuilder();
            // Appends one pair per key in the shown sections, in _file.Keys order: '1' or '0' for
            // read-only and 'h' or 's' for hidden. For example, two keys whose second becomes
            // hidden go from 0s0s to 0s0h. Admin-only status is not part of the signature.
            foreach (ConfigDefinition definition in _file.Keys)
            {
                if (InSections(definition.Section))
                {
                    IEnumerable<object> tags = Tags(_file[definition]);
                    signature.Append(ConfigControlMap.IsReadOnly(tags) ? '1' : '0')
                        .Append(ConfigControlMap.IsHidden(tags) ? 'h' : 's');
                }
            }
            return signature.ToString();
        }

        /// <summary>Redraws the page when it was marked dirty or a lock changed.</summary>
        private void Poll()
        {
            // A moved signature and a change event both feed the one flag, so a tick redraws at
            // most once.
            if (LockSignature() != _lockSignature)
            {
                _dirty = true;
            }
            if (!_dirty)
            {
                return;
            }
            // The flag is cleared before Fill, so a change raised during the redraw sets it again
            // and the next tick picks it up.
            _dirty = false;
            ModLog.Verbose("ConfigPage: a setting changed outside the page, redrawing");
            Fill();
        }

        /// <summary>Wipes and redraws the whole page from the live config.</summary>
        private void Fill()
        {
            // Capture is cancelled first because the button that started it is about to be removed
            // by Root.Clear.
            KeyCapture.Cancel("page redrawn");
            // The signature is taken before drawing, so Poll later compares against the state this
            // draw reflects.
            _lockSignature = LockSignature();
            Root.Clear();
            // The followers point at fields that are about to be removed; Make registers fresh
            // ones as the rows are rebuilt.
            _followers.Clear();
            var shown = new List<ConfigEntryBase>();
            foreach (ConfigDefinition definition in _file.Keys)
            {
                ConfigEntryBase entry = _file[definition];
                if (InSections(definition.Section) && !ConfigControlMap.IsHidden(Tags(entry)))
                {
                    shown.Add(entry);
                }
            }
            // GroupBy keeps the order in which sections first appear, so headings follow the
            // file's key order.
            foreach (IGrouping<string, ConfigEntryBase> group in shown.GroupBy(e => e.Definition.Section))
            {
                Root.Add(UiControls.Heading(group.Key));
                foreach (ConfigEntryBase entry in group)
                {
                    Root.Add(Control(entry));
                }
            }
            // Also reached when every entry is hidden or lies outside _sections.
            if (shown.Count == 0)
            {
                Root.Add(UiControls.Note("This mod has no settings."));
            }
            // Compact has already set many sizes to 22, and scaling turns those into 22 × 0.65 =
            // 14.3.
            ScaleFonts(Root);
            ModLog.Verbose(string.Format("ConfigPage: {0} setting(s) shown", shown.Count));
        }

        private bool InSections(string section)
        {
            return _sections == null || System.Array.IndexOf(_sections, section) >= 0;
        }

        private static System.Collections.Generic.IEnumerable<object> Tags(ConfigEntryBase entry)
        {
            return entry.Description == null ? null : entry.Description.Tags;
        }

        private UnityEngine.UIElements.VisualElement Control(ConfigEntryBase entry)
        {
            string key = entry.Definition.Key;
            var box = new VisualElement();
            box.style.flexShrink = 0f;
            IEnumerable<object> tags = Tags(entry);
            bool readOnly = ConfigControlMap.IsReadOnly(tags);
            // && binds tighter than ||, so an entry is locked when it is read-only, or when it is
            // admin-only and MayEditAdminOnly is false.
            bool locked = readOnly || ConfigControlMap.IsAdminOnly(tags) && !MayEditAdminOnly();
            VisualElement control = locked ? LockedValue(entry) : Make(entry, key);
            // Toggles carry their own label and layout, so they skip both Compact and Row.
            if (control.name != "fensaro-toggle")
            {
                Compact(control);
            }
            box.Add(control.name == "fensaro-toggle" ? control : Row(key, control));
            if (locked)
            {
                // Read-only is checked first, so an entry tagged both read-only and admin-only
                // shows the server note.
                box.Add(UiControls.Note(readOnly
                    ? "Set by the server: only an admin can change this."
                    : "Admin only: only the host / an admin can change this."));
            }
            string description = entry.Description == null ? null : entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
            {
                box.Add(UiControls.Note(description));
            }
            ModLog.Verbose("ConfigPage: control for " + entry.Definition.Section + " / " + key + " (" + entry.SettingType.Name + ")" + (locked ? " locked" : ""));
            return box;
        }

        private static bool MayEditAdminOnly()
        {
            // Editing is allowed when ZNet.instance is null; otherwise only when IsServer()
            // returns true.
            return ZNet.instance == null || ZNet.instance.IsServer();
        }

        private static UnityEngine.UIElements.VisualElement LockedValue(ConfigEntryBase entry)
        {
            return UiControls.Note(entry.GetSerializedValue());
        }

        private static UnityEngine.UIElements.VisualElement Row(
            string label, UnityEngine.UIElements.VisualElement control)
        {
            var row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    flexShrink = 0f,
                    marginTop = 4f,
                    marginBottom = 4f
                }
            };
            // The name may shrink and end in an ellipsis but never wraps, and its tooltip keeps
            // the full key readable.
            Label name = UiKit.Label(label, 24f, UiKit.NameColor, false);
            name.style.flexGrow = 0f;
            name.style.flexShrink = 1f;
            name.style.minWidth = 0f;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            name.style.marginRight = 8f;
            name.tooltip = label;
            row.Add(name);
            // Wide controls (slider, colour) grow to fill the row after a 6% left gap, with a
            // 170px floor. Other controls keep their width and are pushed right by an auto left
            // margin, and only text boxes may shrink, down to 60px.
            bool wide = control.name == "fensaro-slider" || control.name == "fensaro-color";
            bool text = control.name == "fensaro-text";
            control.style.flexGrow = wide ? 1f : 0f;
            control.style.flexShrink = text ? 1f : 0f;
            if (wide)
            {
                control.style.minWidth = SliderMinWidth;
            }
            else if (text)
            {
                control.style.minWidth = 60f;
            }
            if (!wide)
            {
                control.style.alignSelf = Align.FlexStart;
                control.style.marginLeft = StyleKeyword.Auto;
            }
            else
            {
                control.style.marginLeft = Length.Percent(SliderGapPercent);
            }
            row.Add(control);
            return row;
        }

        /// <summary>Shrinks a control's inline font sizes, pads its text boxes and buttons,
        /// and lets text fields clip their contents instead of growing.</summary>
        private static void Compact(VisualElement control)
        {
            control.Query<VisualElement>().ForEach(e =>
            {
                // Keyword Undefined with a positive value means an explicit inline size, so only
                // such elements are reset to 22; elements without an inline size keep theirs.
                if (e.style.fontSize.keyword == StyleKeyword.Undefined && e.style.fontSize.value.value > 0f)
                {
                    e.style.fontSize = 22f;
                }
            });
            control.Query<TextField>().ForEach(field =>
            {
                // Falls back to the field itself when no child carries the input class.
                VisualElement input = field.Q(null, TextField.inputUssClassName) ?? field;
                UiKit.Pad(input, 1f, 5f);
                input.style.fontSize = 22f;
                field.style.overflow = Overflow.Hidden;
                input.style.overflow = Overflow.Hidden;
                input.style.minWidth = 0f;
                // Each text element in the field clips its content and may shrink to zero width,
                // so long values do not widen the row.
                field.Query<TextElement>().ForEach(t =>
                {
                    t.style.overflow = Overflow.Hidden;
                    t.style.flexShrink = 1f;
                    t.style.minWidth = 0f;
                });
            });
            control.Query<Button>().ForEach(button => UiKit.Pad(button, 1f, 5f));
        }

        /// <summary>Scales the fonts, clears inline font settings so the elements inherit the
        /// panel's font, and gives text without an own colour the theme's name or value colour.</summary>
        internal static void EnforceText(UnityEngine.UIElements.VisualElement root)
        {
            if (CoreLog.On)
            {
                ModLog.Verbose("ConfigPage.EnforceText(root=" + CoreLog.Shown(root) + ")");
            }
            if (root == null)
            {
                return;
            }
            // Fonts are scaled first; elements already marked with ScaledClass are skipped there.
            ScaleFonts(root);
            root.Query<VisualElement>().ForEach(e =>
            {
                // Only inline fonts that hold a value are reset to Null, which lets the element
                // inherit the panel's font; keyword settings are left as they are.
                if (e.style.unityFontDefinition.keyword == StyleKeyword.Undefined)
                {
                    e.style.unityFontDefinition = StyleKeyword.Null;
                }
                if (e.style.unityFont.keyword == StyleKeyword.Undefined)
                {
                    e.style.unityFont = StyleKeyword.Null;
                }
                StyleColor colour = e.style.color;
                // Recolours text elements and text fields whose inline colour holds a value,
                // unless they are colour chips or ThemeColours counts the colour as its own.
                if ((e is TextElement || e is TextField)
                    && colour.keyword == StyleKeyword.Undefined
                    && !e.ClassListContains("fensaro-colour-chip")
                    && !ThemeColours.IsOwn(colour.value))
                {
                    // Text in or under a text field gets the value colour, and all other text gets
                    // the name colour.
                    e.style.color = InsideInput(e) ? UiKit.ValueColor : UiKit.NameColor;
                }
            });
        }

        /// <summary>True when the element is a text field or lies inside one.</summary>
        private static bool InsideInput(UnityEngine.UIElements.VisualElement e)
        {
            // The walk starts at the element itself, so a TextField counts as inside one.
            for (VisualElement current = e; current != null; current = current.parent)
            {
                if (current is TextField)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Shrinks every inline font size to FontScale, once per element.</summary>
        internal static void ScaleFonts(UnityEngine.UIElements.VisualElement root)
        {
            root.Query<VisualElement>().ForEach(e =>
            {
                // The class marks elements already scaled, so repeated passes over the same tree,
                // from Fill and from EnforceText, leave their sizes alone.
                if (e.ClassListContains(ScaledClass))
                {
                    return;
                }
                StyleLength size = e.style.fontSize;
                if (size.keyword == StyleKeyword.Undefined && size.value.value > 0f)
                {
                    // For example, an inline 22 becomes 14.3. Elements without an inline size are
                    // not marked, so if one gets a size later, a later pass scales it.
                    e.style.fontSize = size.value.value * FontScale;
                    e.AddToClassList(ScaledClass);
                }
            });
        }
    }
}
