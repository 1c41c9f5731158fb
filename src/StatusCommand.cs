/*
 * Adds the "plscollapse" console command, which prints the version and the settings in effect with
 * their source. It also prints the support-check, collapse and footing-drop counters that
 * RockSupport keeps for this session.
 */
using Jotunn.Entities;
using UnityEngine;

namespace PlsCollapse
{
    internal class StatusCommand : ConsoleCommand
    {
        public override string Name => "plscollapse";
        public override string Help => "Show PlsCollapse settings in effect and this session's rock collapse counts";

        public override void Run(string[] args, Terminal context)
        {
            if (context == null)
            {
                return;
            }
            context.AddString("PlsCollapse " + Plugin.PluginVersion);
            // Stop here, because every RockSupport hook returns early when it is not ready, so the
            // counters would all be zero.
            if (!RockSupport.Ready)
            {
                context.AddString("Inactive: game internals not found, rocks use vanilla support. See the BepInEx log.");
                return;
            }
            // Shows where the displayed values come from.
            context.AddString("Settings (" + Plugin.GetSettingsSource() + "): " + Plugin.GetSettingsSummary());
            context.AddString("This session on this machine: " + RockSupport.Checks + " support checks, " +
                RockSupport.Collapsed + " pieces collapsed, " + RockSupport.FootingDrops + " rocks dropped by the footing rule");
        }
    }
}
