using System.Collections.Generic;

namespace FenriRo.Ui;

/// <summary>
/// One detail row: the label, the value and an optional maximum. An empty MaxValue means
/// there is no maximum part.
/// </summary>
internal sealed class DetailRow
{
    internal readonly string Label;
    internal readonly string Value;
    internal readonly string MaxValue;

    /// <summary>
    /// Null is turned into empty in the constructor, so this never throws.
    /// </summary>
    internal bool HasMax => MaxValue.Length > 0;

    internal DetailRow(string label, string value, string maxValue = "")
    {
        Label = label ?? "";
        Value = value ?? "";
        MaxValue = maxValue ?? "";
    }

    public override string ToString()
    {
        // Formats as "Label = Value", with " -> MaxValue" only when a maximum is set.
        return $"{Label} = {Value}{(HasMax ? $" -> {MaxValue}" : "")}";
    }
}

/// <summary>
/// A titled group of rows.
/// </summary>
internal sealed class DetailGroup
{
    internal readonly string Title;
    /// <summary>
    /// Rows keep insertion order; duplicate labels are kept as separate rows.
    /// </summary>
    internal readonly List<DetailRow> Rows = new List<DetailRow>();

    internal DetailGroup(string title)
    {
        Title = title ?? "";
    }

    internal DetailRow Add(string label, string value, string maxValue = "")
    {
        var row = new DetailRow(label, value, maxValue);
        Rows.Add(row);
        return row;
    }

    public override string ToString()
    {
        return $"{Title} ({Rows.Count} rows)";
    }
}
