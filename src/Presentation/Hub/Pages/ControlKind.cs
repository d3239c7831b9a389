namespace FenriRo.Presentation.Hub.Pages
{
    /// <summary>The editing control a config entry gets (<see cref="ConfigControlMap.Classify"/>).</summary>
    internal enum ControlKind
    {
        /// <summary>No control fits: shown as a plain note.</summary>
        Unsupported,
        Toggle,
        Slider,
        Number,
        Text,
        Dropdown,
        Color,
        Key,
        Shortcut
    }
}
