using System.Collections.Generic;

namespace FenriRo.Features.Hub.Contracts
{
    // A page's substance, kept free of the game so it is testable: sections of
    // rows. A builder fills it; KyPageView draws it. State lets one page
    // serve several views.
    public sealed class KyPage
    {
        public List<KySection> Sections { get; private set; }
        /// <summary>
        /// Starts as an empty string, not null.
        /// </summary>
        public string State = "";

        public KyPage() { Sections = new List<KySection>(); }

        // Opens a section; rows are added to it, in order.
        public KySection Section(string title)
        {
            KySection section = new KySection(title);
            Sections.Add(section);
            return section;
        }
    }

    // One titled group of rows. The builder's code decides wording and which
    // rows a section carries - the vocabulary only draws.
    public sealed class KySection
    {
        public string Title { get; private set; }
        public List<KyRow> Rows { get; private set; }

        /// <summary>
        /// A null title becomes "", so views never see null.
        /// </summary>
        internal KySection(string title) { Title = title ?? ""; Rows = new List<KyRow>(); }

        // A label and its value (or the value-over-max-value pair the cap rows use).
        public KySection Value(string label, string value, string maxValue = "")
        {
            // An empty maxValue, the default, draws a plain value.
            Rows.Add(new KyValueRow(label, value, maxValue));
            return this;
        }

        // Two values side by side without a text label.
        public KySection Columns(string value, string maxValue)
        {
            Rows.Add(new KyColumnsRow(value, maxValue));
            return this;
        }

        // An element the builder makes itself.
        public KySection Hosted(System.Func<UnityEngine.UIElements.VisualElement> build)
        {
            Rows.Add(new KyHostedRow(build));
            return this;
        }

        // A plain text line that fills the row.
        public KySection Note(string text)
        {
            Rows.Add(new KyNoteRow(text));
            return this;
        }

        // A click selection over a fixed set of short labels - the builder keeps
        // the selection and rebuilds with the pick highlighted.
        public KySection Choice(string label, System.Collections.Generic.IList<KyChoice> choices,
                                string selected, System.Action<string> chosen)
        {
            Rows.Add(new KyChoiceRow(label, choices, selected, chosen));
            return this;
        }

        // A grid: one header line for `headers`, then the rows of typed cells.
        public KySection Table(System.Collections.Generic.IList<string> headers,
                               System.Collections.Generic.IList<System.Collections.Generic.IList<KyCell>> rows)
        {
            Rows.Add(new KyTableRow(headers, rows));
            return this;
        }

        // A switch. The mod keeps `on` in its own state; `changed` is
        // the mod's own setter.
        public KySection Toggle(string label, bool on, System.Action<bool> changed)
        {
            Rows.Add(new KyToggleRow(label, on, changed));
            return this;
        }

        // A number picker.
        public KySection Slider(string label, float min, float max, float value,
                                string format, System.Action<float> changed)
        {
            Rows.Add(new KySliderRow(label, min, max, value, format, changed));
            return this;
        }

        // An editable one-line text field.
        public KySection TextBox(string label, string value, int maxLength, System.Action<string> changed)
        {
            Rows.Add(new KyTextRow(label, value, maxLength, changed));
            return this;
        }

        // A titled list of plain lines.
        public KySection List(string title, System.Collections.Generic.IList<string> items)
        {
            Rows.Add(new KyListRow(title, items));
            return this;
        }

        // An action button.
        public KySection Button(string label, System.Action clicked)
        {
            Rows.Add(new KyButtonRow(label, clicked));
            return this;
        }
    }

    // The row vocabulary for hub pages.

    public abstract class KyRow
    {
        public string Label { get; private set; }
        /// <summary>
        /// Every row label is "" rather than null.
        /// </summary>
        internal KyRow(string label) { Label = label ?? ""; }
    }

    public sealed class KyValueRow : KyRow
    {
        public string Value { get; private set; }
        public string MaxValue { get; private set; }       // "" = the plain value / column
        internal KyValueRow(string label, string value, string maxValue) : base(label) { Value = value ?? ""; MaxValue = maxValue ?? ""; }
    }

    // Running text: a line that fills the row.
    public sealed class KyNoteRow : KyRow
    {
        /// <summary>
        /// A note's text is carried in Label.
        /// </summary>
        internal KyNoteRow(string text) : base(text) { }
    }

    public sealed class KyChoice
    {
        public string Id { get; private set; }
        public string Text { get; private set; }
        public KyChoice(string id, string text) { Id = id ?? ""; Text = text ?? ""; }
    }

    public sealed class KyChoiceRow : KyRow
    {
        public System.Collections.Generic.IList<KyChoice> Choices { get; private set; }
        public string Selected { get; private set; }
        public System.Action<string> Chosen { get; private set; }
        internal KyChoiceRow(string label, System.Collections.Generic.IList<KyChoice> choices, string selected, System.Action<string> chosen)
            : base(label) { Choices = choices ?? new System.Collections.Generic.List<KyChoice>(); Selected = selected ?? ""; Chosen = chosen; }
    }

    public sealed class KyButtonRow : KyRow
    {
        public System.Action Clicked { get; private set; }
        internal KyButtonRow(string label, System.Action clicked) : base(label) { Clicked = clicked; }
    }
}
