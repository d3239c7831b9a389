using System;
using System.Collections.Generic;

namespace FenriRo.Features.Hub.Contracts
{
    /// <summary>
    /// One cell of a <see cref="KyTableRow"/>: flowing text or rich text, a button, or a dropdown.
    /// </summary>
    public sealed class KyCell
    {
        /// <summary>
        /// A cell is exactly one of these; the shown properties that do not belong to its kind keep
        /// their defaults.
        /// </summary>
        internal enum Kinds { Text, Button, Drop }

        internal Kinds Kind;

        /// <summary>True when <see cref="Text"/> is Unity rich text (tags like &lt;color&gt; and &lt;b&gt; are honoured).</summary>
        public bool IsRich { get; private set; }

        /// <summary>The label, or for a button the text on it.</summary>
        public string Text { get; private set; }

        /// <summary>Called when a button is pressed. Null on every other kind of cell.</summary>
        public Action Clicked { get; private set; }

        /// <summary>The question asked before <see cref="Clicked"/>; empty when there is none.</summary>
        public string ConfirmText { get; private set; }

        /// <summary>The text of the button that goes on with the action.</summary>
        public string YesText { get; private set; }

        /// <summary>The text of the button that cancels the action.</summary>
        public string NoText { get; private set; }

        /// <summary>The options of a dropdown. Null on every other kind of cell.</summary>
        public IList<KyChoice> Choices { get; private set; }

        /// <summary>The value currently shown by a dropdown.</summary>
        public string Selected { get; private set; }

        /// <summary>Called with the chosen value when the player picks one. Null on every other kind of cell.</summary>
        public Action<string> Chosen { get; private set; }

        /// <summary>
        /// Private so cells come only from the factory methods, which set the kind.
        /// </summary>
        private KyCell()
        {
            // Every string starts empty so readers never meet null, even on properties the cell's
            // kind does not use.
            Text = "";
            ConfirmText = "";
            YesText = "";
            NoText = "";
            Selected = "";
        }

        /// <summary>Flowing text.</summary>
        public static KyCell Label(string text) => new KyCell { Kind = Kinds.Text, Text = text ?? "" };

        /// <summary>
        /// Flowing text written as Unity rich text, so tags such as <c>&lt;color&gt;</c>,
        /// <c>&lt;b&gt;</c> and <c>&lt;i&gt;</c> are honoured.
        /// </summary>
        public static KyCell Rich(string text) => new KyCell { Kind = Kinds.Text, Text = text ?? "", IsRich = true };

        /// <summary>A button that calls <paramref name="clicked"/> when pressed.</summary>
        public static KyCell Button(string label, Action clicked) => new KyCell { Kind = Kinds.Button, Text = label ?? "", Clicked = clicked };

        /// <summary>A dropdown of <paramref name="choices"/> showing <paramref name="selected"/>.</summary>
        public static KyCell Drop(IList<KyChoice> choices, string selected, Action<string> chosen) => new KyCell { Kind = Kinds.Drop, Choices = choices ?? new List<KyChoice>(), Selected = selected ?? "", Chosen = chosen };

        /// <summary>
        /// Ask before acting: <paramref name="question"/> is shown with the buttons
        /// <paramref name="yes"/> and <paramref name="no"/> before <see cref="Clicked"/> is called.
        /// </summary>
        public KyCell Confirm(string question, string yes, string no)
        {
            // Returns the same cell so it can be chained after Button; calling it again replaces
            // the earlier texts.
            ConfirmText = question ?? "";
            YesText = yes ?? "";
            NoText = no ?? "";
            return this;
        }
    }

    /// <summary>
    /// A table: column titles and rows of <see cref="KyCell"/>s.
    /// </summary>
    public sealed class KyTableRow : KyRow
    {
        /// <summary>The column titles. Never null.</summary>
        public IList<string> Headers { get; private set; }

        /// <summary>The rows of cells.</summary>
        public IList<IList<KyCell>> Cells { get; private set; }

        /// <summary>
        /// Tables have no label of their own, so the base gets an empty one.
        /// </summary>
        internal KyTableRow(IList<string> headers, IList<IList<KyCell>> cells) : base("")
        {
            // Null headers or rows become empty lists, so a table is never null inside.
            Headers = headers ?? new List<string>();
            Cells = cells ?? new List<IList<KyCell>>();
        }
    }

    /// <summary>
    /// A row showing a value against its maximum.
    /// </summary>
    public sealed class KyColumnsRow : KyRow
    {
        /// <summary>The value that fills the column.</summary>
        public string Value { get; private set; }

        /// <summary>The value that is the top of the column.</summary>
        public string MaxValue { get; private set; }

        internal KyColumnsRow(string value, string maxValue) : base("")
        {
            Value = value ?? "";
            MaxValue = maxValue ?? "";
        }
    }

    /// <summary>
    /// A row that draws whatever the mod puts in it.
    /// </summary>
    public sealed class KyHostedRow : KyRow
    {
        /// <summary>Creates the element the mod wants in the row.</summary>
        public Func<UnityEngine.UIElements.VisualElement> Build { get; private set; }

        internal KyHostedRow(Func<UnityEngine.UIElements.VisualElement> build) : base("")
        {
            Build = build;
        }
    }

    /// <summary>
    /// A switch that is either on or off.
    /// </summary>
    public sealed class KyToggleRow : KyRow
    {
        /// <summary>The value the toggle shows right now.</summary>
        public bool On { get; private set; }

        /// <summary>Called with the new value when the player flips the toggle.</summary>
        public Action<bool> Changed { get; private set; }

        internal KyToggleRow(string label, bool on, Action<bool> changed) : base(label)
        {
            On = on;
            Changed = changed;
        }
    }

    /// <summary>
    /// A number between two bounds, shown with a read-out of the value formatted with
    /// <see cref="Format"/>.
    /// </summary>
    public sealed class KySliderRow : KyRow
    {
        /// <summary>The smallest value the slider can reach.</summary>
        public float Min { get; private set; }

        /// <summary>The largest value the slider can reach; never below <see cref="Min"/>.</summary>
        public float Max { get; private set; }

        /// <summary>The value the slider shows right now.</summary>
        public float Value { get; private set; }

        /// <summary>How the read-out beside the slider is formatted; <c>"0.##"</c> when not given.</summary>
        public string Format { get; private set; }

        /// <summary>Called with the new value when the player changes the slider.</summary>
        public Action<float> Changed { get; private set; }

        internal KySliderRow(string label, float min, float max, float value, string format, Action<float> changed) : base(label)
        {
            Min = min;
            // A max below min is raised to min, so a range given the wrong way round becomes a
            // single value; for example min 5, max 2 gives 5 to 5. Value is not clamped to the
            // range.
            Max = max < min ? min : max;
            Value = value;
            // Both null and empty fall back to the default format.
            Format = string.IsNullOrEmpty(format) ? "0.##" : format;
            Changed = changed;
        }
    }

    /// <summary>
    /// Editable text.
    /// </summary>
    public sealed class KyTextRow : KyRow
    {
        /// <summary>The text the field shows right now.</summary>
        public string Value { get; private set; }

        /// <summary>
        /// The longest a value may be. Always positive; a caller's 0 or less falls back to 64.
        /// </summary>
        public int MaxLength { get; private set; }

        /// <summary>Called with the new text when the player changes it.</summary>
        public Action<string> Changed { get; private set; }

        internal KyTextRow(string label, string value, int maxLength, Action<string> changed) : base(label)
        {
            Value = value ?? "";
            // Zero or a negative length falls back to 64; for example -3 gives 64.
            MaxLength = maxLength < 1 ? 64 : maxLength;
            Changed = changed;
        }
    }

    /// <summary>
    /// Lines of text under a title.
    /// </summary>
    public sealed class KyListRow : KyRow
    {
        /// <summary>The lines, in the order they are shown. Never null.</summary>
        public IList<string> Items { get; private set; }

        internal KyListRow(string title, IList<string> items) : base(title)
        {
            Items = items ?? new List<string>();
        }
    }

    /// <summary>
    /// Opens and closes mod windows.
    /// </summary>
    /// <remarks>
    /// A handle is returned from <see cref="Open(string, string, UnityEngine.UIElements.VisualElement, Action)"/>
    /// so the window can be closed again.
    /// </remarks>
    public static class KyUi
    {
        /// <summary>The UI root window overlays are attached to.</summary>
        public static UnityEngine.UIElements.VisualElement Root => Ui.UiKit.Root;

        /// <summary>True while a mod window is open.</summary>
        public static bool AnyOpen => Features.Hub.Infrastructure.KyWindows.Stack.AnyOpen;

        /// <summary>
        /// Opens <paramref name="window"/>, an element the mod built for this window.
        /// </summary>
        /// <param name="modGuid">The caller's mod GUID - every window is attributed to its mod.</param>
        /// <param name="id">A window id unique within the mod.</param>
        /// <param name="window">The element to show.</param>
        /// <param name="onClosed">Called when the window closes.</param>
        public static KyWindow Open(string modGuid, string id, UnityEngine.UIElements.VisualElement window, Action onClosed = null)
        {
            // A null window is passed on as given; what Add does with it decides the outcome.
            return Infrastructure.KyWindows.Add(modGuid, id, window, onClosed);
        }

        /// <summary>
        /// Opens a window a mod built for itself. The builder is called at once, as that mod,
        /// so what it does is attributed to the mod; a builder that throws opens nothing.
        /// </summary>
        public static KyWindow Open(string modGuid, string id, Func<UnityEngine.UIElements.VisualElement> build, Action onClosed = null)
        {
            // Returns null without opening anything, so callers must check the handle.
            if (build == null) { Common.ModLog.Warn("KyUi.Open: refused (guid '" + modGuid + "', id '" + id + "', no window builder)"); return null; }
            UnityEngine.UIElements.VisualElement built;
            // The builder runs inside the mod's context, so anything it logs or does is attributed
            // to that mod and not to FenriRo.
            try { built = Ui.UiLog.Within(modGuid, build); }
            catch (Exception e) { Common.ModLog.Warn("KyUi.Open: the window builder of '" + modGuid + "' / '" + id + "' threw " + e.GetType().Name + ": " + e.Message); return null; }
            // A builder may return null, and that null is still passed to Add.
            Common.ModLog.Verbose("KyUi.Open: built '" + id + "' of '" + modGuid + "' as that mod (window " + (built == null ? "null" : "given") + ")");
            // The builder has already run by this point, so a refusal by Add does not undo
            // anything it did.
            return Infrastructure.KyWindows.Add(modGuid, id, built, onClosed);
        }

        /// <summary>Closes a window the mod opened. Returns false when it is not open.</summary>
        public static bool Close(string modGuid, string id)
        {
            return Infrastructure.KyWindows.Remove(Domain.KyWindowId.Make(modGuid, id), "Close");
        }

        /// <summary>True while the mod's window with this id is open.</summary>
        public static bool IsOpen(string modGuid, string id)
        {
            string full = Domain.KyWindowId.Make(modGuid, id);
            // A guid and id that make no full id count as not open.
            return full != null && Infrastructure.KyWindows.Stack.IsOpen(full);
        }
    }

    /// <summary>
    /// A window a mod opened, kept so it can be closed again.
    /// </summary>
    public sealed class KyWindow
    {
        /// <summary>
        /// FullId is passed in already made, so this constructor never recombines the guid and id.
        /// </summary>
        internal KyWindow(string modGuid, string id, string fullId, UnityEngine.UIElements.VisualElement element, Action onClosed)
        {
            ModGuid = modGuid;
            Id = id;
            FullId = fullId;
            Element = element;
            OnClosed = onClosed;
        }

        /// <summary>The GUID of the mod the window belongs to, as the caller gave it.</summary>
        public string ModGuid { get; private set; }

        /// <summary>The window id, without the mod guid.</summary>
        public string Id { get; private set; }

        /// <summary>The unique window id, made of the mod guid and the window id.</summary>
        internal string FullId { get; private set; }

        /// <summary>The content shown in the window.</summary>
        internal UnityEngine.UIElements.VisualElement Element { get; private set; }

        /// <summary>The close callback the caller registered, or null.</summary>
        internal Action OnClosed { get; private set; }

        /// <summary>Closes the window.</summary>
        public void Close()
        {
            Infrastructure.KyWindows.Remove(FullId, "KyWindow.Close");
        }

        /// <summary>Raises the window to the front.</summary>
        public void BringToFront()
        {
            Infrastructure.KyWindows.Front(FullId);
        }
    }
}
