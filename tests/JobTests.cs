/*
 * Tests the PlsCollapse plug-in on the stubbed game and engine. The plug-in loads once over a
 * config file written first. Each test then builds a rock of box pieces on terrain, sets the
 * plug-in's static settings, and checks which pieces stand, what the support check logs and what
 * the console command prints. Every object made is listed so Dispose can deactivate it, and
 * console output is captured by swapping Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using PlsCollapse;
using UnityEngine;
using Xunit;

// The tests share the plug-in's static counters and one physics world.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlsCollapse.Tests
{
    public partial class PluginTests : IDisposable
    {
        // Rocks stand off the origin, so positions relative to the rock are really checked.
        private static readonly Vector3 Origin = new Vector3(100f, 20f, -50f);
        /// <summary>
        /// Read in the static constructor, before any test's Rock call overwrites the shared
        /// FootingPercent setting.
        /// </summary>
        private static readonly int FootingFromFile;
        private readonly List<GameObject> made = new List<GameObject>();

        /// <summary>Loads the plug-in once for the whole run, as BepInEx does, over a config file.</summary>
        static PluginTests()
        {
            // Writes the file the BaseUnityPlugin stub reads for this plug-in's GUID; the stub's
            // parser strips the comment after 95.
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/Zenverel.PlsCollapse.cfg", "[Pls Collapse]\nPercentFootingNeeded = 95 # out of range\n");
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The 95 comes back clamped by the setting's allowed range, which the second test
            // expects to end at 90.
            FootingFromFile = Plugin.FootingPercent.Value;
        }

        public void Dispose()
        {
            // Physics.World is static and never emptied, so deactivating each object is what
            // removes it from later checks.
            made.ForEach(o => o.SetActive(false));
            ZNet.instance = null;
        }

        private GameObject Make(string name, string layer, Vector3 at, Transform parent = null)
        {
            var obj = new GameObject(name) { layer = LayerMask.NameToLayer(layer) };
            obj.transform.position = Origin + at;
            obj.transform.parent = parent;
            made.Add(obj);
            return obj;
        }

        private BoxCollider Box(string name, string layer, float x, float y, float z, float sx, float sy, float sz, Transform parent = null)
        {
            var box = Make(name, layer, new Vector3(x, y, z), parent).AddComponent<BoxCollider>();
            box.size = new Vector3(sx, sy, sz);
            return box;
        }

        /// <summary>A rock of box pieces (position and full size, relative to the rock) on terrain whose top is at the rock's height.</summary>
        private MineRock5 Rock(params (float x, float y, float z, float sx, float sy, float sz)[] pieces)
        {
            // The settings are static and tests change them, so every rock starts on, with no
            // footing rule, full boxes and no logging.
            Plugin.Enabled.Value = true;
            Plugin.FootingPercent.Value = 0;
            Plugin.BoxSizePercent.Value = 100;
            Plugin.LogChecks.Value = false;
            // A 1-high slab centred at -0.5 has its top at 0, the rock's own height.
            Box("terrain", "terrain", 0f, -0.5f, 0f, 40f, 1f, 40f);
            var rock = Make("rock", "Default", Vector3.zero);
            foreach (var p in pieces)
            {
                Box("piece", "static_solid", p.x, p.y, p.z, p.sx, p.sy, p.sz, rock.transform);
            }
            // Added last because the stub's AddComponent runs Awake at once, and Awake collects
            // the colliders already under the rock as its hit areas.
            return rock.AddComponent<MineRock5>();
        }

        private static string Output(Action action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static bool[] Standing(MineRock5 rock) => rock.m_hitAreas.Select(a => a.m_health > 0f).ToArray();

        [Fact]
        public void LoadRegistersTheCommandAndPatchesTheSupportCheck()
        {
            Assert.True(RockSupport.Ready);
            Assert.Contains(CommandManager.Instance.CustomCommands, c => c.Name == "plscollapse");
            // Two pieces in the air touching each other: the game keeps them up.
            var rock = Rock((0f, 3.5f, 0f, 1f, 1f, 1f), (0f, 4.5f, 0f, 1f, 1f, 1f));
            rock.UpdateSupport();
            // The pieces span 3 to 5 above the terrain top and touch only each other; with the
            // patch neither counts as supported.
            Assert.Equal(new[] { false, false }, rock.m_hitAreas.Select(a => a.m_supported));
        }

        [Fact]
        public void SettingsComeFromTheFileAndTakeEffectAtTheNextCheck()
        {
            Assert.Equal(90, FootingFromFile);
            // A foot sunk half into the ground and a piece on it, which half-size boxes no longer link.
            var rock = Rock((0f, 0.5f, 0f, 1f, 2f, 1f), (0f, 2f, 0f, 1f, 1f, 1f));
            // At 50% the foot's box spans 0 to 1, still touching the terrain, while the upper
            // piece's spans 1.75 to 2.25 and misses the foot.
            Plugin.BoxSizePercent.Value = 50;
            Plugin.LogChecks.Value = true;
            var log = Output(rock.UpdateSupport).TrimEnd().Split('\n');
            Assert.Single(log);
            Assert.StartsWith("[Info   :PlsCollapse] rock: 1/2 pieces supported (1 on ground, ", log[0]);
            Assert.EndsWith("), 1 collapsing (on, footing 0%, boxes 50%)", log[0]);
        }

        [Fact]
        public void FitBoundsGivesEachPieceItsOwnColliderScaled()
        {
            var rock = Rock((2f, 1f, 0f, 2f, 2f, 4f));
            Plugin.BoxSizePercent.Value = 50;
            rock.UpdateSupport();
            // Half extents (1, 1, 2) at 50% give (0.5, 0.5, 1); the position stays relative to the
            // rock, not to Origin.
            Assert.Equal(new Vector3(2f, 1f, 0f), rock.m_hitAreas[0].m_bound.m_pos);
            Assert.Equal(new Vector3(0.5f, 0.5f, 1f), rock.m_hitAreas[0].m_bound.m_size);
        }

        [Fact]
        public void BridgeStandsOnOneFootAndFallsWithoutBoth()
        {
            // Feet at x -2 and 2 stand 0 to 2 high, the slab spans x -2.5 to 2.5 on both, and the
            // top piece sits on the slab.
            var rock = Rock((-2f, 1f, 0f, 1f, 2f, 1f), (2f, 1f, 0f, 1f, 2f, 1f), (0f, 2.5f, 0f, 5f, 1f, 1f), (0f, 3.5f, 0f, 1f, 1f, 1f));
            rock.BreakArea(0);
            Assert.Equal(new[] { false, true, true, true }, Standing(rock));
            // With both feet gone nothing links the slab to the ground, so it and the piece on it
            // fall in the same break.
            rock.BreakArea(1);
            Assert.Equal(new[] { false, false, false, false }, Standing(rock));
        }

        [Fact]
        public void FootingRuleDropsTheWholeRockBelowThePercent()
        {
            // Four feet under a slab; the rock counts its rooted feet at a first check.
            int LiveAfter(int percent, int breaks)
            {
                var rock = Rock((-3f, 1f, 0f, 1f, 2f, 1f), (-1f, 1f, 0f, 1f, 2f, 1f), (1f, 1f, 0f, 1f, 2f, 1f), (3f, 1f, 0f, 1f, 2f, 1f),
                    (0f, 2.5f, 0f, 8f, 1f, 1f));
                Plugin.FootingPercent.Value = percent;
                rock.UpdateSupport();
                for (var i = 0; i < breaks; i++)
                {
                    rock.BreakArea(i);
                }
                Dispose();
                return Standing(rock).Count(s => s);
            }

            // Two of four feet left is 50%, not below the limit; one foot is 25% and drops
            // everything, unless the rule is off.
            Assert.Equal(3, LiveAfter(50, 2));
            Assert.Equal(0, LiveAfter(50, 3));
            Assert.Equal(2, LiveAfter(0, 3));
        }

        [Fact]
        public void OffLeavesTheGamesSupportAndStillCounts()
        {
            var rock = Rock((0f, 3.5f, 0f, 1f, 1f, 1f), (0f, 4.5f, 0f, 1f, 1f, 1f));
            Plugin.Enabled.Value = false;
            // Off also leaves the game's own boxes, which half-size ones would no longer link.
            Plugin.BoxSizePercent.Value = 50;
            var checks = RockSupport.Checks;
            rock.UpdateSupport();
            Assert.Equal(new[] { true, true }, rock.m_hitAreas.Select(a => a.m_supported));
            Assert.Equal(checks + 1, RockSupport.Checks);
            Assert.Equal("off (vanilla support)", Plugin.GetSettingsSummary());
        }

        [Fact]
        public void StatusCommandTellsWhereTheSettingsComeFrom()
        {
            Rock();
            var command = CommandManager.Instance.CustomCommands.Single(c => c.Name == "plscollapse");
            string Run() => Output(() => command.Run(new string[0], new Terminal()));

            var lines = Run().TrimEnd().Split('\n');
            Assert.Equal("PlsCollapse 1.0.0", lines[0]);
            // No ZNet exists here because Dispose clears it, so the settings are reported as the
            // local config.
            Assert.Equal("Settings (local config): on, footing 0%, boxes 100%", lines[1]);
            // Running the command adds no support check, so the printed count matches the one read
            // afterwards.
            Assert.StartsWith("This session on this machine: " + RockSupport.Checks + " support checks, ", lines[2]);
            new ZNet(false);
            Assert.Contains("Settings (synced from host)", Run());
            new ZNet(true);
            Assert.Contains("Settings (this machine (host/solo))", Run());
            Assert.Equal("", Output(() => command.Run(new string[0], null)));
        }
    }
}
