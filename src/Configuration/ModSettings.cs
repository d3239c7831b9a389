namespace FenriRo.Configuration
{
    using BepInEx.Configuration;
    using FenriRo.Common;
    using UnityEngine;

    /// <summary>
    /// The FenriRo config file: the values that mods share,
    /// with descriptions and the comma fix. The hub reads
    /// HubKey on every key check, so changing it applies at once.
    /// </summary>
    internal static class ModSettings
    {
        /// <summary>The key opening or closing the KY hub, the one screen of every mod.</summary>
        public static ConfigEntry<KeyCode> HubKey;

        /// <summary>The gamepad combo opening or closing the KY hub, read on every check like HubKey (controller input untested).</summary>
        public static ConfigEntry<string> HubPadCombo;

        /// <summary>
        /// These are the accepted HubPadCombo texts. BepInEx's AcceptableValueList swaps a value
        /// outside the list for its first entry, which is also the default. "None" turns the combo
        /// off.
        /// </summary>
        internal static readonly string[] PadCombos = new[]
        {
            "JoyLTrigger+JoyLBumper+JoyBack", "JoyLTrigger+JoyLBumper+JoyButtonY",
            "JoyLStick+JoyRStick", "None"
        };

        /// <summary>How the KY-Items and Materials pages show the prefabs; the in-hub [List]/[Grid] button switches it too.</summary>
        internal static ConfigEntry<ItemsView> KyItemsView;

        /// <summary>Whether the mods write callback lines to the log.</summary>
        public static ConfigEntry<bool> DebugLog;

        /// <summary>Binds the entries above; true when they are all bound.</summary>
        public static bool Bind(ConfigFile c)
        {
            // Taken before the Bind calls below, which can write the file, and handed to
            // ApplyCommaFix only after every entry is bound.
            string[] oldDescriptions = ConfigTools.Capture(c);
            HubKey = c.Bind(
                "General",
                "HubKey",
                KeyCode.F6,
                "Opens / closes the KY hub, the one menu of every FensaroDev mod. Pick any key from the list; None = the hub has no key. Takes effect at once.");
            // The default text must stay an entry of PadCombos, or the acceptable-value list will
            // not take it.
            HubPadCombo = c.Bind(
                "General",
                "Hub Gamepad Combo",
                "JoyLTrigger+JoyLBumper+JoyBack",
                new ConfigDescription(
                    "Opens / closes the KY hub on a gamepad: hold the first buttons and press the last one (default: hold LT + LB and press Select / Back). In the hub: D-pad or left stick moves, A picks, left / right change sliders, B goes back, LB / RB switch tabs, LT / RT switch mods, the right stick scrolls. None = no gamepad combo. Controller support has not been tested with a real controller.",
                    new AcceptableValueList<string>(PadCombos)));
            KyItemsView = c.Bind(
                "General",
                "KY-Items View",
                ItemsView.List,
                "How the KY-Items and Materials pages of the hub show the prefabs: List (small icon, name and id per line) or Grid (four big icons per row with the name and the prefab name under each). The button at the top right of those pages switches it too.");
            DebugLog = c.Bind(
                "DebugLog",
                "Enable",
                false,
                "Writes detailed lines about everything the mod does to the BepInEx log (for bug reports). Leave off while playing normally.");
            // Keep these two calls after the last Bind; a new entry belongs above them.
            ConfigTools.ApplyCommaFix(c, oldDescriptions);
            ConfigTools.DropRemoved(c);
            // Subscribed only once the entry exists. The hub reads HubKey.Value on every check, so
            // this handler only logs the change.
            HubKey.SettingChanged += (s, e) =>
                ModLog.Info(string.Format("Config: HubKey = {0} (read on every key check, so the change applies at once)", HubKey.Value));
            ModLog.Verbose(string.Format(
                "Config: bound (hub key {0}, debug log {1})", HubKey.Value, DebugLog.Value));
            HubPadCombo.SettingChanged += (s, e) =>
                ModLog.Info("Config: Hub Gamepad Combo = " + HubPadCombo.Value + " (read on every check, applies at once)");
            // True only when all four entries are bound. The Tunable values are not part of this
            // check.
            return HubKey != null && HubPadCombo != null && KyItemsView != null && DebugLog != null;
        }

        /// <summary>A dev-only example tunable (0-10).</summary>
        public static readonly Tunable<float> ExampleSpeed = new Tunable<float>(
            "Example",
            "ExampleSpeed",
            1f,
            0f,
            10f,
            "Example dev-only value (0-10, with a range as PROJECT_RULES 11 asks): replace or remove. Read it with ModSettings.ExampleSpeed.Value.");

        /// <summary>
        /// At the defaults a dump holds 120 s at one sample per second, so 120 samples per tracked
        /// object. The limits allow from 3 samples (30 s at 10 s) up to 2400 (600 s at 0.25 s).
        /// </summary>
        public static readonly Tunable<float> FlightSampleSeconds = new Tunable<float>("Diagnostics", "FlightSampleSeconds", 1f, 0.25f, 10f, "Flight recorder: seconds between two samples of every tracked object and of the environment (0.25-10 s). A change starts a fresh recording.");
        public static readonly Tunable<int> FlightWindowSeconds = new Tunable<int>("Diagnostics", "FlightWindowSeconds", 120, 30, 600, "Flight recorder: how many seconds of history a dump holds (30-600 s). A change starts a fresh recording.");
        /// <summary>
        /// Caps writing within a single game start. The two keep limits below act at game start on
        /// the dumps already on disk.
        /// </summary>
        public static readonly Tunable<int> FlightMaxDumps = new Tunable<int>("Diagnostics", "FlightMaxDumps", 30, 1, 200, "Flight recorder: the most dump files written per game start (1-200), so a repeating problem never fills the disk.");
        public static readonly Tunable<int> FlightKeepDays = new Tunable<int>("Diagnostics", "FlightKeepDays", 3, 1, 30, "Flight recorder: dumps older than this many days are removed at game start (1-30 days).");
        public static readonly Tunable<int> FlightKeepFiles = new Tunable<int>("Diagnostics", "FlightKeepFiles", 100, 10, 1000, "Flight recorder: at most this many dump files are kept; the oldest go first, at game start (10-1000 files).");
    }
}
