using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using ServerSync;
using UnityEngine;
using LanleRel.ChestKit;
using LanleRel.ChestKit.Controls;
using LanleRel.TempestRite.Common;
using LanleRel.TempestRite.Domain;
using LanleRel.TempestRite.Settings;

// Root lifecycle of TempestRite. Creates the BepInEx plugin, installs the configuration
// and controls support, applies the Harmony patches and wires the frame-driven checks.
namespace LanleRel.TempestRite
{
    /// <summary>
    /// The version given here must stay equal to CurrentVersion and MinimumRequiredVersion below,
    /// or clients and server will disagree about compatibility.
    /// </summary>
    [BepInPlugin("LanleRel.TempestRite", "TempestRite", "1.0.2")]
    [BepInDependency(Patches.AzuHoverStatsPatches.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        // Checks the configuration file for outside changes on this interval, in seconds.
        private const float ConfigCheckInterval = 2f;

        internal static readonly ManualLogSource ModLogger = BepInEx.Logging.Logger.CreateLogSource("TempestRite");

        /// <summary>
        /// Empty means no version mismatch has been reported for the current connection.
        /// </summary>
        internal static string ConnectionError = string.Empty;

        /// <summary>
        /// IsLocked makes the server's values win over local edits for every entry marked as
        /// synced; the minimum version equals the current one, so a client on any other version is
        /// refused.
        /// </summary>
        internal static readonly ConfigSync ServerConfigSync = new ConfigSync("LanleRel.TempestRite")
        {
            DisplayName = "TempestRite",
            CurrentVersion = "1.0.2",
            MinimumRequiredVersion = "1.0.2",
            IsLocked = true,
        };

        private readonly Harmony _harmony = new Harmony("LanleRel.TempestRite");

        // Fingerprint of the configuration file, used to notice changes made to it from
        // outside while the game runs. Both the file watcher and the poll in `Update`
        // compare against it.
        private readonly string _configFileFullPath = Path.Combine(Paths.ConfigPath, "LanleRel.TempestRite.cfg");
        private DateTime _lastConfigWrite;
        /// <summary>
        /// Minus one can never equal a real file length, so the first check after startup always
        /// counts as a change until RememberConfigFile records a real fingerprint.
        /// </summary>
        private long _lastConfigSize = -1;

        private void Awake()
        {
            // Must run before anything reads PluginConfig values, including the shortcut lambdas
            // registered below and the Harmony patches applied afterwards.
            PluginConfig.Build(Config, ServerConfigSync);

            // A dedicated server plays no sounds, so it does not need these.
            if (!Application.isBatchMode)
            {
                HornSound.Prepare();
            }

            // Given the same Harmony instance, so its patches are also removed by UnpatchSelf in
            // OnDestroy.
            ChestKitCore.Initialize(ModLogger, _harmony);

            // Lists the keyboard shortcuts in the Controls menu, each by name and next to
            // the key that triggers it.
            ControlsMenu.Add("TempestRite_RallyCall", () => Constants.Messages.RallyAcceptName, () => PluginConfig.RallyCallShortcut);
            // The name and key are passed as lambdas so the menu reads the current text and
            // shortcut each time, picking up a reloaded or server-synced value.
            ControlsMenu.Add("TempestRite_RallyRefuse", () => Constants.Messages.RallyRefuseName, () => PluginConfig.RallyRefuseShortcut);
            ControlsMenu.Add("TempestRite_DomainBorder", () => Constants.Messages.DomainBorderName, () => PluginConfig.DomainBorderShortcut);
            ControlsMenu.Add("TempestRite_MorgenPouch", () => Constants.Messages.MorgenPouchAbility, () => PluginConfig.MorgenPouchShortcut);

            var harmony = Assembly.GetExecutingAssembly();
            // Patches every Harmony-annotated class in this assembly; this runs after the
            // configuration is built, so patches that read settings in their setup see bound
            // entries.
            _harmony.PatchAll(harmony);

            // Fingerprint the file before the watcher starts, so the watcher's own first
            // event does not look like a fresh external change and trigger a second reload.
            RememberConfigFile();
            SetupWatcher();
        }

        private float _nextConfigCheck;

        // Every frame update the mod performs. A failing update is handed to PatchGuard,
        // and an update it has disabled is skipped.
        private static readonly (string Name, Action Run)[] FrameUpdates = {
            ("WeatherState", WeatherState.Update),
            ("WeatherSync", Domain.Networking.WeatherSync.Update),
            ("WeatherStore", WeatherStore.Update),
            ("Blessings", Blessings.Update),
            ("PetPouch", PetPouch.Update),
            ("FortuneLuck", FortuneLuck.Update),
            ("KinshipRites", KinshipRites.Update),
            ("RallyHorn", RallyHorn.Update),
            ("RallyPending", RallyPending.Update),
            ("DomainAnchors", DomainAnchors.Update),
            ("CrimsonRaids", CrimsonRaids.Update),
            ("RagnarokRush", RagnarokRush.Update),
            ("HoardBaneRush", HoardBaneRush.Update),
            ("IncursionWatch", IncursionWatch.Update),
            ("IncursionArena", IncursionArena.Update),
            ("ObliteratorBastion", ObliteratorBastion.Update),
            ("HoardBaneArena", HoardBaneArena.Update),
            ("RagnarokLook", RagnarokLook.Update),
            ("ArenaRescue", ArenaRescue.Update),
            ("RiteSpeedup", RiteSpeedup.Update),
            ("DomainWork", DomainWork.Update),
            ("ElderSprout", ElderSprout.Update),
            ("GearWear", GearWear.Update),
            ("GraveBeacon", GraveBeacon.Update),
            ("BlessingLights", BlessingLights.Update),
            ("ItemDraw", ItemDraw.Update),
            ("TendrilReturn", TendrilReturn.Update),
            ("HushedToil", HushedToil.Update),
            ("RiteEffects", RiteEffects.Update),
            ("DomainVisuals", DomainVisuals.Update),
            ("AetherClearing", AetherClearing.Update),
            ("WeatherStatus", WeatherStatus.Update),
        };

        private void Update()
        {
            // Unscaled time keeps the poll running while the game is paused or slowed. The poll
            // also covers a failed watcher, and events the watcher misses.
            if (Time.unscaledTime >= _nextConfigCheck)
            {
                _nextConfigCheck = Time.unscaledTime + ConfigCheckInterval;
                ReloadConfigIfChanged();
            }

            // Updates run in the listed order each frame, so a feature that reads state another
            // one writes must come after it in the array.
            foreach (var entry in FrameUpdates)
            {
                // A disabled update stays skipped for the rest of the session; nothing in this
                // loop enables it again.
                if (PatchGuard.IsDisabled(entry.Name)) continue;

                try
                {
                    entry.Run();
                }
                catch (Exception e)
                {
                    // Catching per entry keeps one failing feature from stopping the updates
                    // listed after it in the same frame.
                    PatchGuard.Fail(entry.Name, e);
                }
            }
        }

        private void OnDestroy()
        {
            _harmony.UnpatchAll(_harmony.Id);
            configWatcher?.Dispose();

            // Shared state on the domains that are static and would otherwise outlive a
            // reload of this plugin.
            SessionState.Clear();
        }

        // Watches every .cfg file in the BepInEx config directory. Events are delivered
        // through BepInEx's synchronizing object, so they arrive on the main thread.
        private FileSystemWatcher configWatcher;

        private void SetupWatcher()
        {
            try
            {
                FileSystemWatcher watcher = new FileSystemWatcher(Paths.ConfigPath, "*.cfg")
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                };

                watcher.Changed += OnConfigFolderChanged;
                watcher.Created += OnConfigFolderChanged;
                watcher.Renamed += OnConfigFolderChanged;
                // Without this, events would fire on a thread-pool thread, and Config.Reload would
                // touch game state off the main thread.
                watcher.SynchronizingObject = ThreadingHelper.SynchronizingObject;

                configWatcher = watcher;
                // Enabled last, so no event can arrive before every handler and the synchronizing
                // object are set.
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ModLogger.LogWarning($"Config file watcher unavailable, checking LanleRel.TempestRite.cfg every {ConfigCheckInterval} s instead: {ex.Message}");
            }
        }

        /// <summary>
        /// Fires for any .cfg in the folder; the fingerprint check skips events about other
        /// plugins' files.
        /// </summary>
        private void OnConfigFolderChanged(object sender, FileSystemEventArgs e) => ReloadConfigIfChanged();

        // Records the config file's current size and last write time so a later poll can
        // tell whether anything outside this plugin has modified it since.
        private void RememberConfigFile()
        {
            try
            {
                FileInfo info = new FileInfo(_configFileFullPath);
                if (!info.Exists)
                {
                    return;
                }

                _lastConfigWrite = info.LastWriteTimeUtc;
                _lastConfigSize = info.Length;
            }
            catch (IOException)
            {
            }
        }

        private void ReloadConfigIfChanged()
        {
            FileInfo info;
            try
            {
                info = new FileInfo(_configFileFullPath);
                if (!info.Exists)
                {
                    return;
                }

                // Size is compared as well as write time, because coarse file timestamps can miss
                // two saves made within one tick.
                if (info.LastWriteTimeUtc == _lastConfigWrite && info.Length == _lastConfigSize)
                {
                    return;
                }
            }
            catch (IOException)
            {
                return;
            }

            // The fingerprint is taken before reloading, so the watcher and the poll both seeing
            // one save cause only a single reload.
            _lastConfigWrite = info.LastWriteTimeUtc;
            _lastConfigSize = info.Length;

            try
            {
                ModLogger.LogDebug("ReadConfigValues called");
                Config.Reload();
                ModLogger.LogInfo("LanleRel.TempestRite.cfg changed, settings reloaded.");
            }
            catch
            {
                // Zero the fingerprint before logging, so a later save still triggers a
                // retry rather than being judged already seen.
                _lastConfigWrite = default;
                _lastConfigSize = -1;
                ModLogger.LogError("There was an issue loading your LanleRel.TempestRite.cfg");
                ModLogger.LogError("Please check your config entries for spelling and format!");
            }
        }
    }
}
