namespace FenriRo.Bootstrap
{
    using BepInEx;
    using FenriRo.Common;
    using FenriRo.Configuration;
    using FenriRo.Core;
    using FenriRo.Features.Diagnostics.Infrastructure;
    using FenriRo.Features.Hub.Infrastructure;
    using FenriRo.Integrations.Harmony;
    using FenriRo.Integrations.Valheim;
    using FenriRo.Presentation.Hub;
    using FenriRo.Ui;

    /// <summary>
    /// The entry point BepInEx loads: it makes the calls that nothing else makes (logging,
    /// config, patches, the installer) and drives the per-frame checks. Features are wired by
    /// <see cref="ModInstaller"/>, never here.
    /// </summary>
    [BepInPlugin(Guid, "FenriRo", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "com.kydldev.FenriRo";
        internal const string Version = "1.0.0";

        private HarmonyLib.Harmony _harmony;
        private ModInstaller _installer;

        /// <summary>The loaded plug-in; its Config is FenriRo's own config file.</summary>
        public static Plugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // The switch reads the entry live, so it is off until ModSettings.Bind has run.
            ModLog.Init(Logger, "FenriRo", DebugOn);
            ModSettings.Bind(Config);
            CoreLog.Sink = line => ModLog.Verbose(line);
            CoreLog.DebugOn = DebugOn;
            UiLog.DebugOn = DebugOn;
            Loc.Register(UiText.En);
            Loc.GameSink = GameText.AddIfLoaded;
            UiLogSinks.Install();
            ErrorWatch.Install();
            _harmony = new HarmonyLib.Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            BuildCategoryPatchInfo.Install(_harmony);
            UiInputLock.Install(Guid);
            _installer = new ModInstaller();
            _installer.Install();
            ModLog.Info("Plugin: FenriRo " + Version + " started");
        }

        private void Update()
        {
            // The key capture runs first: the frame it ends still blocks the hub key and Escape.
            KeyCapture.Tick();
            HubHost.Tick();
            HubPad.Tick();
            KyWindows.Tick();
            FlightHost.Tick();
        }

        private void OnDestroy()
        {
            _installer?.Uninstall();
            ErrorWatch.Uninstall();
            _harmony?.UnpatchAll(Guid);
            ModLog.Info("Plugin: FenriRo stopped");
        }

        private static bool DebugOn()
        {
            return ModSettings.DebugLog != null && ModSettings.DebugLog.Value;
        }
    }
}
