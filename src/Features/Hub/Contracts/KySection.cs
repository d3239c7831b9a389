/*
 * Ordered list of rows under one titled section of a KyPage. Each builder method wraps its
 * arguments in one row type, appends it to _rows and returns the same section, so calls chain and
 * rows appear in call order. Arguments go to the row constructors unchecked here. Defaults such as
 * an empty label, the slider's maximum and format, or a text box's length limit are settled inside
 * those constructors.
 */
using System;
using System.Collections.Generic;
using FenriRo.Common;
using UnityEngine.UIElements;

namespace FenriRo.Features.Hub.Contracts
{
    public sealed class KySection
    {
        /// <summary>
        /// Exposed as IReadOnlyList through Rows; within this class, rows are added only by the
        /// builder methods below.
        /// </summary>
        private readonly List<KyRow> _rows = new List<KyRow>();

        /// <summary>
        /// Internal, so code outside the assembly gets sections from KyPage.Section; a null title
        /// becomes empty.
        /// </summary>
        internal KySection(string title)
        {
            ModLog.Every("KySection.KySection:18", 2d, "KySection.KySection");
            Title = title ?? "";
        }

        public string Title { get; private set; }

        public IReadOnlyList<KyRow> Rows { get { return _rows; } }

        /// <summary>
        /// maxValue defaults to an empty string, and KyValueRow turns a null value or maximum into
        /// an empty string too.
        /// </summary>
        public KySection Value(string label, string value, string maxValue = "")
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Value(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", value=" + global::FenriRo.Core.CoreLog.Shown(value) + ", maxValue=" + global::FenriRo.Core.CoreLog.Shown(maxValue) + ")");
            }
            _rows.Add(new KyValueRow(label, value, maxValue));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Value: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 27)");
            }
            return result;
        }

        /// <summary>
        /// Adds a two-value row with no label, built as KyColumnsRow.
        /// </summary>
        public KySection Columns(string value, string maxValue)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Columns(value=" + global::FenriRo.Core.CoreLog.Shown(value) + ", maxValue=" + global::FenriRo.Core.CoreLog.Shown(maxValue) + ")");
            }
            _rows.Add(new KyColumnsRow(value, maxValue));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Columns: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 35)");
            }
            return result;
        }

        /// <summary>
        /// The builder is only stored here, not run, and it is not null-checked at this point.
        /// </summary>
        public KySection Hosted(Func<VisualElement> build)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Hosted(build=" + global::FenriRo.Core.CoreLog.Shown(build) + ")");
            }
            _rows.Add(new KyHostedRow(build));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Hosted: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 46)");
            }
            return result;
        }

        /// <summary>
        /// Note, Toggle, Slider and Button log through keyed CoreLog.Due and ModLog.Every calls;
        /// the other methods log through ModLog.Verbose while CoreLog.On is set.
        /// </summary>
        public KySection Note(string text)
        {
            if (global::FenriRo.Core.CoreLog.Due("KySection.Note", 2d))
            {
                ModLog.Every("KySection.Note", 2d, "KySection.Note(text=" + global::FenriRo.Core.CoreLog.Shown(text) + ")");
            }
            _rows.Add(new KyNoteRow(text));
            var result = this;
            if (global::FenriRo.Core.CoreLog.Due("KySection.Note:54", 2d))
            {
                ModLog.Every("KySection.Note:54", 2d, "KySection.Note: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 54)");
            }
            return result;
        }

        /// <summary>
        /// The options, the preselected value and the callback go to KyChoiceRow as given.
        /// </summary>
        public KySection Choice(string label, IList<KyChoice> choices, string selected, Action<string> chosen)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Choice(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", choices=" + global::FenriRo.Core.CoreLog.Shown(choices) + ", selected=" + global::FenriRo.Core.CoreLog.Shown(selected) + ", chosen=" + global::FenriRo.Core.CoreLog.Shown(chosen) + ")");
            }
            _rows.Add(new KyChoiceRow(label, choices, selected, chosen));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Choice: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 62)");
            }
            return result;
        }

        /// <summary>
        /// headers become the row's Headers and rows become its Cells, with each inner list holding
        /// one row of cells. Null for either becomes an empty list.
        /// </summary>
        public KySection Table(IList<string> headers, IList<IList<KyCell>> rows)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Table(headers=" + global::FenriRo.Core.CoreLog.Shown(headers) + ", rows=" + global::FenriRo.Core.CoreLog.Shown(rows) + ")");
            }
            _rows.Add(new KyTableRow(headers, rows));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.Table: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 70)");
            }
            return result;
        }

        /// <summary>
        /// Stores the starting state and the callback; the callback is not invoked here.
        /// </summary>
        public KySection Toggle(string label, bool on, Action<bool> changed)
        {
            if (global::FenriRo.Core.CoreLog.Due("KySection.Toggle", 2d))
            {
                ModLog.Every("KySection.Toggle", 2d, "KySection.Toggle(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", on=" + global::FenriRo.Core.CoreLog.Shown(on) + ", changed=" + global::FenriRo.Core.CoreLog.Shown(changed) + ")");
            }
            _rows.Add(new KyToggleRow(label, on, changed));
            var result = this;
            if (global::FenriRo.Core.CoreLog.Due("KySection.Toggle:78", 2d))
            {
                ModLog.Every("KySection.Toggle:78", 2d, "KySection.Toggle: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 78)");
            }
            return result;
        }

        /// <summary>
        /// Values are kept as given, except that KySliderRow raises max to min when it is smaller
        /// and replaces an empty format with 0.##.
        /// </summary>
        public KySection Slider(string label, float min, float max, float value, string format, Action<float> changed)
        {
            if (global::FenriRo.Core.CoreLog.Due("KySection.Slider", 2d))
            {
                ModLog.Every("KySection.Slider", 2d, "KySection.Slider(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", min=" + global::FenriRo.Core.CoreLog.Shown(min) + ", max=" + global::FenriRo.Core.CoreLog.Shown(max) + ", value=" + global::FenriRo.Core.CoreLog.Shown(value) + ", format=" + global::FenriRo.Core.CoreLog.Shown(format) + ", changed=" + global::FenriRo.Core.CoreLog.Shown(changed) + ")");
            }
            _rows.Add(new KySliderRow(label, min, max, value, format, changed));
            var result = this;
            if (global::FenriRo.Core.CoreLog.Due("KySection.Slider:86", 2d))
            {
                ModLog.Every("KySection.Slider:86", 2d, "KySection.Slider: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 86)");
            }
            return result;
        }

        /// <summary>
        /// KyTextRow replaces a maxLength below 1 with 64 and a null value with an empty string.
        /// </summary>
        public KySection TextBox(string label, string value, int maxLength, Action<string> changed)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.TextBox(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", value=" + global::FenriRo.Core.CoreLog.Shown(value) + ", maxLength=" + global::FenriRo.Core.CoreLog.Shown(maxLength) + ", changed=" + global::FenriRo.Core.CoreLog.Shown(changed) + ")");
            }
            _rows.Add(new KyTextRow(label, value, maxLength, changed));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.TextBox: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 94)");
            }
            return result;
        }

        /// <summary>
        /// The title becomes the list row's label; a null items list becomes an empty list.
        /// </summary>
        public KySection List(string title, IList<string> items)
        {
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.List(title=" + global::FenriRo.Core.CoreLog.Shown(title) + ", items=" + global::FenriRo.Core.CoreLog.Shown(items) + ")");
            }
            _rows.Add(new KyListRow(title, items));
            var result = this;
            if (global::FenriRo.Core.CoreLog.On)
            {
                ModLog.Verbose("KySection.List: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 102)");
            }
            return result;
        }

        /// <summary>
        /// Stores the label and the click action; the action is not called here.
        /// </summary>
        public KySection Button(string label, Action clicked)
        {
            if (global::FenriRo.Core.CoreLog.Due("KySection.Button", 2d))
            {
                ModLog.Every("KySection.Button", 2d, "KySection.Button(label=" + global::FenriRo.Core.CoreLog.Shown(label) + ", clicked=" + global::FenriRo.Core.CoreLog.Shown(clicked) + ")");
            }
            _rows.Add(new KyButtonRow(label, clicked));
            var result = this;
            if (global::FenriRo.Core.CoreLog.Due("KySection.Button:110", 2d))
            {
                ModLog.Every("KySection.Button:110", 2d, "KySection.Button: returns " + global::FenriRo.Core.CoreLog.Shown(result) + " (line 110)");
            }
            return result;
        }
    }
}
