/*
 * Entry point that BepInEx creates. Awake binds every setting from the plug-in's .cfg file into
 * static entries that the rest of the assembly reads, subscribes to the Enabled switch and to
 * locale changes, and applies all Harmony patches of the assembly. OnDestroy undoes those steps in
 * reverse and asks each controller and UI class to clean up. The two handlers push a changed
 * Enabled value or locale to the menu buttons, which patched code alone would only update when its
 * patched method runs.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace Lanmevel
{
    /// <summary>
    /// The start that the mod loader calls: binds the settings, applies the patches of this
    /// assembly and wires the run-time switches that the patched code does not reach itself.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "lanmevel";
        public const string PluginName = "Lanmevel";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Null until Awake runs. Every Log user outside LogDebug must run after it.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These entries are static so that patch classes can read them without a plug-in instance.
        /// They stay null until Awake binds them.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<int> MaxFallbackAttempts;
        internal static ConfigEntry<int> RecentlyLeftCooldownSeconds;
        internal static ConfigEntry<bool> LocalRegionOnly;
        internal static ConfigEntry<bool> PreferActiveMatches;
        internal static ConfigEntry<PreferredGameMode> PreferredMode;
        internal static ConfigEntry<bool> DeprioritizeCustomLobbies;
        internal static ConfigEntry<bool> ClassicOnly;
        internal static ConfigEntry<bool> AllowProGolf;
        internal static ConfigEntry<bool> ExcludeDevConsole;
        internal static ConfigEntry<int> MaxPingMs;
        internal static ConfigEntry<int> MinPlayers;
        internal static ConfigEntry<bool> SkipFinalHole;
        internal static ConfigEntry<int> MaxCourseLength;
        internal static ConfigEntry<bool> AutoRequeueAfterMatch;
        internal static ConfigEntry<bool> AutoRequeueOnTimeout;
        internal static ConfigEntry<int> AutoRequeueDelaySeconds;

        private Harmony _harmony;

        /// <summary>
        /// Diagnostics that only show while DebugLogging is on, so a normal log stays quiet.
        /// </summary>
        internal static void LogDebug(string message)
        {
            // The null checks make a call before Awake, or before the settings are bound, write
            // nothing instead of throwing.
            if (Log != null && DebugLogging != null && DebugLogging.Value)
            {
                Log.LogDebug(message);
            }
        }

        private void Awake()
        {
            Log = Logger;

            // Each Bind takes the value from the settings file when the section and key are
            // present there, and the default otherwise.
            Enabled = Config.Bind("General", "Enabled", true, "Shows the Lanmevel quick-match buttons and runs quick matches.");
            DebugLogging = Config.Bind("General", "DebugLogging", false, "Writes the search, ranking and requeue steps to the log.");

            // The ranges in these descriptions are only text. Bind gets a plain description, so a
            // value outside a range is kept as read.
            MaxFallbackAttempts = Config.Bind("Matchmaking", "MaxFallbackAttempts", 3, "How many ranked lobbies to try, best first, before giving up (1-5).");
            RecentlyLeftCooldownSeconds = Config.Bind("Matchmaking", "RecentlyLeftCooldownSeconds", 120, "Seconds a lobby you left ranks last (0-600, 0 = off).");
            LocalRegionOnly = Config.Bind("Matchmaking", "LocalRegionOnly", false, "Searches only lobbies of your own region.");
            PreferActiveMatches = Config.Bind("Matchmaking", "PreferActiveMatches", true, "Ranks lobbies that are playing a course above those on the driving range.");
            PreferredMode = Config.Bind("Matchmaking", "PreferredMode", PreferredGameMode.Any, "Game mode to rank first: FreeForAll, Teams or Any.");
            DeprioritizeCustomLobbies = Config.Bind("Matchmaking", "DeprioritizeCustomLobbies", true, "Ranks lobbies with custom rules, items or console commands lower.");

            ClassicOnly = Config.Bind("Filters", "ClassicOnly", false, "Joins only lobbies with the classic rules and items.");
            AllowProGolf = Config.Bind("Filters", "AllowProGolf", true, "Allows lobbies with the Pro Golf rules.");
            ExcludeDevConsole = Config.Bind("Filters", "ExcludeDevConsole", true, "Leaves out lobbies with console commands enabled.");
            MaxPingMs = Config.Bind("Filters", "MaxPingMs", 0, "Highest estimated ping to accept, in ms (0-500, 0 = no limit).");
            MinPlayers = Config.Bind("Filters", "MinPlayers", 1, "Fewest players a lobby must have (1-16).");
            SkipFinalHole = Config.Bind("Filters", "SkipFinalHole", true, "Leaves out matches already on their final hole.");
            MaxCourseLength = Config.Bind("Filters", "MaxCourseLength", 0, "Most holes a course may have (0-100, 0 = no limit).");

            AutoRequeueAfterMatch = Config.Bind("Auto Requeue", "AutoRequeueAfterMatch", true, "After a match in a Lanmevel lobby, or when its host closes it, finds a new lobby.");
            AutoRequeueOnTimeout = Config.Bind("Auto Requeue", "AutoRequeueOnTimeout", true, "Also finds a new lobby when the connection to the host times out.");
            AutoRequeueDelaySeconds = Config.Bind("Auto Requeue", "AutoRequeueDelaySeconds", 5, "Countdown before finding a new lobby, in seconds (0-15, 0 = at once).");

            // Both handlers are static and subscribed to shared events, so OnDestroy must remove
            // them or they would keep firing after the plug-in is gone.
            Enabled.SettingChanged += OnEnabledChanged;
            LocalizationSettings.SelectedLocaleChanged += OnSelectedLocaleChanged;

            _harmony = new Harmony(PluginGuid);
            // PatchAll applies every Harmony patch class found in this assembly under this
            // plug-in's id.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo($"{PluginName} {PluginVersion} loaded (enabled: {Enabled.Value}).");
        }

        private void OnDestroy()
        {
            Enabled.SettingChanged -= OnEnabledChanged;
            LocalizationSettings.SelectedLocaleChanged -= OnSelectedLocaleChanged;
            // UnpatchAll with this id removes only the patches this plug-in applied. The ?. covers
            // an Awake that failed before creating the Harmony instance.
            _harmony?.UnpatchAll(_harmony.Id);

            // The patches are removed first, so patched code no longer calls into these classes
            // while they clean up.
            LanmevelController.Cleanup();
            LanmevelAutoRequeue.Cleanup();
            MainMenuLanmevelUI.Cleanup();
            PauseMenuLanmevelUI.Cleanup();
        }

        private static void OnEnabledChanged(object sender, EventArgs e)
        {
            // Toggling Enabled shows or hides the main menu buttons at once. The pause menu is
            // refreshed only while it is active.
            MainMenuLanmevelUI.SetVisible(Enabled.Value);
            PauseMenuLanmevelUI.RefreshVisibilityIfActive();
        }

        private static void OnSelectedLocaleChanged(Locale locale)
        {
            // The cache is cleared first, so the refreshed labels read their text in the new
            // locale.
            LanmevelLocalization.InvalidateCache();
            MainMenuLanmevelUI.RefreshLabel();
            PauseMenuLanmevelUI.RefreshLabel();
        }
    }
}
