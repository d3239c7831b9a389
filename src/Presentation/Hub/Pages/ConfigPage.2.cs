using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;
using BepInEx.Configuration;
using FenriRo.Common;
using FenriRo.Features.Hub.Infrastructure;
using FenriRo.Ui;

namespace FenriRo.Presentation.Hub.Pages
{
    internal sealed class ConfigPage : IDisposable
    {
        private const long PollMs = 250L;
        private const int TextMax = 256;

        // Factor applied once to each explicit font size on the page (see ScaleFonts).
        private const float FontScale = 0.65f;

        // Slider: the gap before it, in percent of the row, and the smallest width it may
        // shrink to.
        private const float SliderGapPercent = 6f;
        private const float SliderMinWidth = 170f;
        private readonly ConfigFile _file;
        private readonly string[] _sections;
        private readonly VisualElement _root = new VisualElement { name = "fensaro-config-page" };
        /// <summary>
        /// Volatile because SettingChanged may be raised off the UI thread by a file watcher, while
        /// Poll reads and clears the flag on the UI scheduler.
        /// </summary>
        private volatile bool _dirty;
        private bool _writing;
        private IVisualElementScheduledItem _poll;
        private string _lockSignature = "";

        internal const string ScaledClass = "fensaro-font-scaled";

        internal ConfigPage(ConfigFile file, string[] sections = null)
        {
            _file = file;
            // null / empty = every setting in the file, which is every standalone mod.
            _sections = sections != null && sections.Length != 0 ? sections : null;
            _root.style.flexShrink = 0f;
            _file.SettingChanged += OnSettingChanged;
            Fill();
            _poll = _root.schedule.Execute(Poll).Every(PollMs);
            ModLog.Verbose("ConfigPage: built for " + (file == null ? "(no file)" : file.ConfigFilePath));
        }

        internal VisualElement Root { get { return _root; } }

        public void Dispose()
        {
            // Unsubscribing drops the file's reference to this page. Without it a closed page
            // would keep receiving changes.
            _file.SettingChanged -= OnSettingChanged;
            KeyCapture.Cancel("page closed");
            // Pausing stops Poll from calling Fill on a page that is no longer shown.
            if (_poll != null) { _poll.Pause(); }
            ModLog.Verbose("ConfigPage: disposed");
        }

        private void OnSettingChanged(object sender, SettingChangedEventArgs e)
        {
            // Write raises SettingChanged from inside the BoxedValue setter, so an edit made on
            // this page lands here with _writing still true and does not redraw the page the user
            // is typing in.
            if (_writing) { return; }
            _dirty = true; // a file watcher pushed a value in - redraw on the next poll
        }

        /// <summary>
        /// Which settings are read-only or hidden, as one string. Folded into the poll so that
        /// a change of either redraws the open page.
        /// </summary>
        private string LockSignature()
        {
            StringBuilder locked = new StringBuilder();
            foreach (ConfigDefinition d in _file.Keys)
            {
                if (!InSections(d.Section)) { continue; }
                IEnumerable<object> tags = Tags(_file[d]);
                // Two characters per shown setting in file-key order, e.g. "0s1h" is an editable
                // visible setting followed by a read-only hidden one. A setting added or removed
                // also changes the length.
                locked.Append(ConfigControlMap.IsReadOnly(tags) ? '1' : '0')
                      .Append(ConfigControlMap.IsHidden(tags) ? 'h' : 's');
            }
            return locked.ToString();
        }

        private void Poll()
        {
            // Polled every PollMs (250 ms) because a lock or hide change raises no SettingChanged.
            // Any difference from the signature taken at the last Fill forces a redraw.
            if (LockSignature() != _lockSignature) { _dirty = true; }
            if (!_dirty) { return; }
            _dirty = false;
            ModLog.Verbose("ConfigPage: a setting changed outside the page, redrawing");
            Fill();
        }

        private void Fill()
        {
            // A capture in progress writes into a rebind button that Clear is about to discard, so
            // it is ended first.
            KeyCapture.Cancel("page redrawn");
            // Taken before the rebuild so the next Poll compares against the state this draw
            // reflects.
            _lockSignature = LockSignature();
            _root.Clear();
            List<ConfigEntryBase> shown = new List<ConfigEntryBase>();
            foreach (ConfigDefinition d in _file.Keys)
            {
                ConfigEntryBase entry = _file[d];
                if (InSections(d.Section) && !ConfigControlMap.IsHidden(Tags(entry)))
                {
                    shown.Add(entry);
                }
            }
            // Grouped: a config file's entries arrive in dictionary order and are never sorted,
            // so a mod with several sections would print them interleaved.
            foreach (IGrouping<string, ConfigEntryBase> group in shown.GroupBy(e => e.Definition.Section))
            {
                _root.Add(UiControls.Heading(group.Key));
                foreach (ConfigEntryBase entry in group) { _root.Add(Control(entry)); }
            }
            // Also covers a file whose settings are all hidden or outside the given sections.
            if (shown.Count == 0) { _root.Add(UiControls.Note("This mod has no settings.")); }
            // Runs after Compact, so every compacted 22 px size ends up at 22 × 0.65 = 14.3 px.
            // Headings and notes are scaled from their own sizes.
            ScaleFonts(_root);
            ModLog.Verbose("ConfigPage: " + shown.Count + " setting(s) shown");
        }

        private bool InSections(string section) { return _sections == null || Array.IndexOf(_sections, section) >= 0; }

        /// <summary>
        /// The tags a setting is declared with, or null when it has no description.
        /// </summary>
        private static IEnumerable<object> Tags(ConfigEntryBase entry)
        {
            return entry.Description == null ? (IEnumerable<object>)null : entry.Description.Tags;
        }

        private VisualElement Control(ConfigEntryBase entry)
        {
            string key = entry.Definition.Key;
            VisualElement item = new VisualElement { style = { flexShrink = 0f } };
            IEnumerable<object> tags = Tags(entry);
            bool readOnly = ConfigControlMap.IsReadOnly(tags);

            // `ReadOnly` settings are the server's to set - shown only to see what the server decided.
            bool locked = readOnly || (ConfigControlMap.IsAdminOnly(tags) && !MayEditAdminOnly());

            VisualElement control = locked ? LockedValue(entry) : Make(entry, key);
            // A toggle keeps its own sizes and padding; every other control is compacted to fit
            // one row.
            if (control.name != "fensaro-toggle") { Compact(control); }
            // A toggle already carries its own name, so it is not put in a row.
            item.Add(control.name == "fensaro-toggle" ? control : Row(key, control));
            if (locked)
            {
                item.Add(UiControls.Note(readOnly
                                             ? "Set by the server: only an admin can change this."
                                             : "Admin only: only the host / an admin can change this."));
            }
            string help = entry.Description == null ? null : entry.Description.Description;
            if (!string.IsNullOrEmpty(help)) { item.Add(UiControls.Note(help)); }
            ModLog.Verbose("ConfigPage: control for " + entry.Definition.Section + " / " + key
                           + " (" + entry.SettingType.Name + ")" + (locked ? " locked" : ""));
            return item;
        }

        /// <summary>
        /// Label and control on one line. A slider or colour picker grows to fill what the row
        /// has left, down to <see cref="SliderMinWidth"/>, after a gap of
        /// <see cref="SliderGapPercent"/> percent; a text box may shrink down to 60 px; anything
        /// else keeps its width and is pushed to the right.
        /// </summary>
        private static VisualElement Row(string label, VisualElement control)
        {
            VisualElement row = new VisualElement
            {
                style =
                {
                    flexDirection = FlexDirection.Row,
                    alignItems = Align.Center,
                    // A row of a scrolling column keeps its own height.
                    flexShrink = 0f,
                    marginTop = 4f, marginBottom = 4f
                }
            };
            // The name shrinks and ends in an ellipsis when space runs short; the full name
            // stays a tooltip.
            Label name = UiKit.Label(label, 24, UiKit.NameColor, false);
            name.style.flexGrow = 0f;
            name.style.flexShrink = 1f;
            name.style.minWidth = 0f;
            name.style.whiteSpace = WhiteSpace.NoWrap;
            name.style.overflow = Overflow.Hidden;
            name.style.textOverflow = TextOverflow.Ellipsis;
            name.style.marginRight = 8f;
            name.tooltip = label;
            row.Add(name);

            // The layout is chosen by the element name that Sized, Slider and ColorEditor set. A
            // control with any other name keeps its width and is right-aligned.
            bool takesOwnWidth = control.name == "fensaro-slider" || control.name == "fensaro-color";
            bool grows = control.name == "fensaro-text";
            control.style.flexGrow = takesOwnWidth ? 1f : 0f;
            control.style.flexShrink = grows ? 1f : 0f;
            if (takesOwnWidth)
            {
                control.style.minWidth = SliderMinWidth;
            }
            else if (grows)
            {
                control.style.minWidth = 60f;
            }
            if (!takesOwnWidth)
            {
                control.style.alignSelf = Align.FlexStart;
                // An auto left margin takes up all free space and pushes the control to the right
                // edge.
                control.style.marginLeft = StyleKeyword.Auto;
            }
            else
            {
                // A percent margin is resolved against the row's width, so the gap grows with the
                // page.
                control.style.marginLeft = Length.Percent(SliderGapPercent);
            }
            row.Add(control);
            return row;
        }

        /// <summary>
        /// Sets a control's explicit font sizes to one size and trims the padding of its text
        /// boxes and buttons, so the one-line row sits on a text height.
        /// </summary>
        private static void Compact(VisualElement control)
        {
            control.Query<VisualElement>().ForEach(e =>
            {
                // Only sizes set inline count: keyword Undefined with a positive value. Sizes left
                // to the stylesheet are not touched.
                if (e.style.fontSize.keyword == StyleKeyword.Undefined && e.style.fontSize.value.value > 0f)
                {
                    e.style.fontSize = 22f;
                }
            });
            control.Query<TextField>().ForEach(f =>
            {
                VisualElement field = f.Q(className: TextField.inputUssClassName) ?? f;
                UiKit.Pad(field, 1f, 5f);
                field.style.fontSize = 22f;
                f.style.overflow = Overflow.Hidden;   // the wrapper's own clip
                field.style.overflow = Overflow.Hidden;
                field.style.minWidth = 0f;
                f.Query<TextElement>().ForEach(t =>
                {
                    t.style.overflow = Overflow.Hidden;
                    t.style.flexShrink = 1f;
                    t.style.minWidth = 0f;
                });
            });
            control.Query<Button>().ForEach(b => UiKit.Pad(b, 1f, 5f));
        }

        /// <summary>
        /// Scales each explicit font size under <paramref name="root"/> by
        /// <see cref="FontScale"/>, once: a scaled element is stamped with
        /// <see cref="ScaledClass"/> and skipped afterwards, so a redraw does not shrink it again.
        /// </summary>
        internal static void ScaleFonts(VisualElement root)
        {
            root.Query<VisualElement>().ForEach(e =>
            {
                if (e.ClassListContains(ScaledClass)) { return; }   // stamped once, never read again
                StyleLength fs = e.style.fontSize;
                if (fs.keyword == StyleKeyword.Undefined && fs.value.value > 0f)
                {
                    e.style.fontSize = fs.value.value * FontScale;
                    e.AddToClassList(ScaledClass);
                }
            });
        }

        // ---------------------------------------------------------------- typed editors

        /// <summary>
        /// Whether an admin-only setting may be edited here: with no network running, or on the
        /// server.
        /// </summary>
        private static bool MayEditAdminOnly()
        {
            // With no network instance the game is treated as offline, and admin-only settings are
            // editable.
            return ZNet.instance == null || ZNet.instance.IsServer();
        }

        /// <summary>A locked setting reads as its value, set in the theme's note grey.</summary>
        private static VisualElement LockedValue(ConfigEntryBase entry)
        {
            return UiControls.Note(entry.GetSerializedValue());
        }

        private VisualElement Make(ConfigEntryBase entry, string key)
        {
            Type type = entry.SettingType;
            double min, max;
            bool hasRange = Range(entry, out min, out max);
            IList<string> list = ListOf(entry);
            switch (ConfigControlMap.Classify(type, hasRange, list != null))
            {
                case ControlKind.Toggle: return Toggle(entry, key);
                case ControlKind.Slider: return Slider(entry, min, max);
                case ControlKind.Number:
                    // Numbers are shown and parsed through ConfigControlMap in the setting's own
                    // type.
                    return Sized(UiControls.TextField(ConfigControlMap.Format(type, entry.BoxedValue), TextMax,
                                 t => Write(entry, ConfigControlMap.Parse(type, t))), 160f, "fensaro-text");
                case ControlKind.Text:
                    return Sized(UiControls.TextField((string)entry.BoxedValue, TextMax, t => Write(entry, t)),
                                 360f, "fensaro-text");
                case ControlKind.Dropdown: return Dropdown(entry, list);
                case ControlKind.Color: return ColorEditor(entry);
                case ControlKind.Key: return RebindButton(entry, false);
                case ControlKind.Shortcut: return RebindButton(entry, true);
                default: return UiControls.Note(entry.GetSerializedValue());
            }
        }

        /// <summary>
        /// Gives a control a fixed width and the name <see cref="Row"/> tells its kind by.
        /// </summary>
        private static VisualElement Sized(VisualElement box, float width, string name)
        {
            box.name = name;
            box.style.width = width;
            return box;
        }

        private VisualElement Slider(ConfigEntryBase entry, double min, double max)
        {
            Type type = entry.SettingType;
            VisualElement slider = UiControls.Slider((float)min, (float)max,
                                                     Convert.ToSingle(entry.BoxedValue),
                                                     ConfigControlMap.SliderFormat(type),
                                                     v => Write(entry, ConfigControlMap.Clamp(type, v, min, max)));
            slider.name = "fensaro-slider";
            slider.style.minHeight = 24;
            TextField value = slider.Q<TextField>();
            // Keeps the slider's value box narrow, so the bar gets most of the row.
            if (value != null) { value.style.width = 46; }
            return slider;
        }

        private VisualElement Toggle(ConfigEntryBase entry, string key)
        {
            // `FenriRo.Ui.UiControls.Toggle` already returns a flat name-and-switch row.
            VisualElement row = UiControls.Toggle(key, (bool)entry.BoxedValue, on => Write(entry, on));
            row.name = "fensaro-toggle";
            // The switch goes first, the name after it.
            VisualElement name = row[0];
            VisualElement sw = row[1];
            // Inserting an existing child moves it, so the row becomes switch, name. name and sw
            // were read before the move.
            row.Insert(0, sw);
            sw.style.flexGrow = 1f;
            name.style.marginRight = 0f;
            name.style.marginLeft = 8f;
            row.style.paddingLeft = 0f;
            row.style.marginRight = 0f;
            return row;
        }

        private VisualElement Dropdown(ConfigEntryBase entry, IList<string> list)
        {
            Type type = entry.SettingType;
            // For an enum the choices are all of its names, whatever acceptable values are
            // declared.
            IList<string> names = type.IsEnum ? (IList<string>)Enum.GetNames(type) : list;
            string current = type.IsEnum ? Enum.GetName(type, entry.BoxedValue) : (string)entry.BoxedValue;
            // If the stored value is not among the names, the first name is shown. An empty list
            // shows "".
            return UiControls.Dropdown(names, current ?? names.FirstOrDefault() ?? "",
                                       s => s,
                                       chosen => Write(entry, type.IsEnum ? Enum.Parse(type, chosen) : chosen));
        }

        /// <summary>
        /// Rebinding a key: the button captures the next key pressed - with its modifiers for a
        /// <code>KeyboardShortcut</code> - and writes it to the setting.
        /// </summary>
        private VisualElement RebindButton(ConfigEntryBase entry, bool shortcut)
        {
            // A lambda rather than a string, so the label is re-read from the setting after a
            // capture finishes or is cancelled.
            Func<string> shown = () => shortcut ? ShortcutLabel((KeyboardShortcut)entry.BoxedValue)
                                                : KeyCaptureRules.KeyName((KeyCode)entry.BoxedValue);
            // Assigned null first so the click handler can refer to the button being created.
            Button button = null;
            button = UiControls.Button(shown(), () =>
            {
                button.text = "Press a key...  (Esc cancels)";
                KeyCapture.Begin(shortcut,
                    (main, modifiers) =>
                    {
                        // A plain key is stored as the bare KeyCode. A shortcut is stored with its
                        // captured modifiers.
                        Write(entry, shortcut ? (object)new KeyboardShortcut(main, modifiers.ToArray())
                                                  : main);
                        button.text = shown();
                    },
                    () => button.text = shown());
            }, false);
            // Styled to match every other binding button.
            button.name = "fensaro-key";
            return button;
        }

        private static string ShortcutLabel(KeyboardShortcut s)
        {
            return KeyCaptureRules.ShortcutText(s.MainKey, new List<KeyCode>(s.Modifiers));
        }

        private VisualElement ColorEditor(ConfigEntryBase entry)
        {
            Color current = (Color)entry.BoxedValue;
            Action<string> set;
            // The value as typed, #rrggbb; the leading `#` is optional.
            VisualElement picker = UiControls.ColorPicker("#" + ColorUtility.ToHtmlStringRGB(current),
                                                          t =>
                                                          {
                                                              if (string.IsNullOrEmpty(t)) { return; }
                                                              Color parsed;
                                                              // The parser only takes hex with a leading '#', so
                                                              // "ff8800" is tried as "#ff8800". Text that does not
                                                              // parse is ignored and the setting keeps its value.
                                                              if (ColorUtility.TryParseHtmlString(t.StartsWith("#") ? t : "#" + t, out parsed))
                                                              {
                                                                  Write(entry, parsed);
                                                              }
                                                          }, out set);
            picker.name = "fensaro-color";
            return picker;
        }

        private void Write(ConfigEntryBase entry, object value)
        {
            // Null is never written, and neither is a value equal to the current one, so unchanged
            // input raises no event and logs nothing.
            if (value == null || Equals(entry.BoxedValue, value)) { return; }
            _writing = true;
            // The finally clears the flag even if the setter throws, e.g. on a value of the wrong
            // type, so later outside changes still redraw.
            try { entry.BoxedValue = value; }   // fires SettingChanged; _writing stops the redraw
            finally { _writing = false; }
            ModLog.Verbose("ConfigPage: " + entry.Definition.Section + " / " + entry.Definition.Key
                           + " = " + entry.GetSerializedValue());
        }

        private static bool Range(ConfigEntryBase entry, out double min, out double max)
        {
            min = max = 0;
            AcceptableValueBase av = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (av == null) { return false; }
            // Properties are looked up by name because a range's type is generic over its value
            // type. Any acceptable-values type exposing both MinValue and MaxValue is treated as a
            // range.
            PropertyInfo minProp = av.GetType().GetProperty("MinValue");
            PropertyInfo maxProp = av.GetType().GetProperty("MaxValue");
            if (minProp == null || maxProp == null) { return false; }   // not a ranged value
            // Bounds are widened to double here. Slider narrows them to float for the control, and
            // Clamp gets the double bounds.
            min = Convert.ToDouble(minProp.GetValue(av, null));
            max = Convert.ToDouble(maxProp.GetValue(av, null));
            return true;
        }

        private static IList<string> ListOf(ConfigEntryBase entry)
        {
            AcceptableValueBase av = entry.Description == null ? null : entry.Description.AcceptableValues;
            if (av == null) { return null; }
            PropertyInfo list = av.GetType().GetProperty("AcceptableValues");
            // Only a string[] counts as a list. A list of any other element type gives null, and
            // the setting gets no dropdown.
            return list == null ? null : list.GetValue(av, null) as string[];
        }
    }
}
