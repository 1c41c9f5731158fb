/*
 * Registers a BepInEx plugin that needs Jotunn, binds its settings, adds a console command and
 * applies every Harmony patch in the assembly. It then logs whether the rock internals were found.
 * The settings live in static fields, so the patches, RockSupport and the status command read them
 * directly. Log is assigned first because RockSupport's static constructor reports failures
 * through it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace PlsCollapse
{
    /// <summary>
    /// Every player must run the mod with a matching minor version, and admin-only entries are
    /// always enforced.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "Zenverel.PlsCollapse";
        public const string PluginName = "PlsCollapse";
        public const string PluginVersion = "1.0.0";

        private const string SettingsSection = "Pls Collapse";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<int> FootingPercent;
        internal static ConfigEntry<int> BoxSizePercent;
        internal static ConfigEntry<bool> LogChecks;

        private void Awake()
        {
            // Must come first, since everything later in Awake may log through this field.
            Log = Logger;

            // Bound before the patches are applied, because the patched methods read these values
            // as soon as a rock updates.
            Enabled = Config.Bind(SettingsSection, "Enabled", true, Synced("Rock pieces fall once nothing really holds them up. Vanilla: off.", order: 3));
            // With 0, the check anchored * 100 < max * 0 is never true, so no rock drops. Example:
            // a rock that once had 20 rooted pieces at 15% drops when rooted pieces fall to 2 (200
            // < 300).
            FootingPercent = Config.Bind(SettingsSection, "PercentFootingNeeded", 15,
                Synced("How much of a rock's footing must remain for it to stay up; mine past that and the whole rock drops. 0 turns this off. Vanilla: off.",
                    new AcceptableValueRange<int>(0, 90), order: 2));
            // Multiplies each piece's half extents in FitBounds, so 100 gives a box the size of
            // the collider's own bounds.
            BoxSizePercent = Config.Bind(SettingsSection, "PercentSupportBoxSize", 100,
                Synced("Size of each piece's support box relative to the piece. Lower makes pieces fall sooner.",
                    new AcceptableValueRange<int>(25, 150), order: 1));

            LogChecks = Config.Bind("Debug", "LogSupportChecks", false, "Log a line each time a rock checks support (when one of its pieces breaks). Local only, not synced.");

            CommandManager.Instance.AddConsoleCommand(new StatusCommand());

            new Harmony(PluginGuid).PatchAll();

            // Reading Ready runs RockSupport's static reflection lookups, if they have not run
            // yet.
            if (RockSupport.Ready)
            {
                Log.LogInfo("Ready: " + GetSettingsSummary());
            }
            else
            {
                Log.LogError("MineRock5 internals not found (game update?). Rocks keep vanilla support.");
            }
        }

        private static ConfigDescription Synced(string description, AcceptableValueBase range = null, int order = 0)
        {
            // The admin-only flag limits changes to admins, and the order sets where the entry is
            // listed.
            return new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true, Order = order });
        }

        /// <summary>
        /// One line describing the settings in effect: the percent and box multiplier when on, just "off" otherwise.
        /// </summary>
        internal static string GetSettingsSummary()
        {
            if (!Enabled.Value)
            {
                return "off (vanilla support)";
            }
            return "on, footing " + FootingPercent.Value + "%, boxes " + BoxSizePercent.Value + "%";
        }

        /// <summary>
        /// Where the values checks currently run on come from: host, synced copy, or this machine.
        /// </summary>
        internal static string GetSettingsSource()
        {
            var net = ZNet.instance;
            // Without a network session, such as at the main menu, only the local file applies.
            if (net == null)
            {
                return "local config";
            }
            if (!net.IsServer())
            {
                return "synced from host";
            }
            return "this machine (host/solo)";
        }
    }
}
