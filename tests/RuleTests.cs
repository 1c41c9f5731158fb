/*
 * Tests the rules behind rock support: how each collider shape becomes a hit area's bound, and
 * which contacts make UpdateSupport mark a piece as supported. Plugin settings are set before
 * UpdateSupport runs because its results change with them, and the logging tests turn on LogChecks
 * and match the text Output captures from one call.
 */
using System.Linq;
using PlsCollapse;
using UnityEngine;
using Xunit;

namespace PlsCollapse.Tests
{
    /// <summary>The rules and branches that the jobs rest on.</summary>
    public partial class PluginTests
    {
        [Fact]
        public void FitBoundsReadsEveryColliderShape()
        {
            Plugin.Enabled.Value = true;
            // At 100 percent, the expected sizes are the shapes' own half extents, with no
            // shrinking.
            Plugin.BoxSizePercent.Value = 100;
            var parent = Make("rock", "Default", Vector3.zero).transform;
            Make("ball", "static_solid", new Vector3(0f, 5f, 0f), parent).AddComponent<SphereCollider>().radius = 0.25f;
            var capsule = Make("capsule", "static_solid", new Vector3(3f, 5f, 0f), parent).AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 0.6f;
            Make("mesh", "static_solid", new Vector3(6f, 5f, 0f), parent).AddComponent<MeshCollider>().sharedMesh =
                new Mesh { bounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(2f, 4f, 6f)) };
            var scaled = Make("scaled", "static_solid", new Vector3(9f, 5f, 0f), parent);
            // A negative scale still gives a positive size: a unit box scaled by (-2, 1, 0.5) is
            // expected as (1, 0.5, 0.25).
            scaled.transform.lossyScale = new Vector3(-2f, 1f, 0.5f);
            scaled.AddComponent<BoxCollider>();
            var rock = parent.gameObject.AddComponent<MineRock5>();

            RockSupport.FitBounds(rock);

            // Sizes are half extents. Radius 0.25 gives 0.25. The capsule's 0.6 height is under
            // its 1.0 diameter, so every axis is 0.5. The mesh's 2x4x6 bounds give (1, 2, 3).
            Assert.Equal(new[] { new Vector3(0.25f, 0.25f, 0.25f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(1f, 2f, 3f), new Vector3(1f, 0.5f, 0.25f) },
                rock.m_hitAreas.Select(a => a.m_bound.m_size));
            // The mesh bounds' centre offset (0, 1, 0) is added to its object's position (6, 5,
            // 0).
            Assert.Equal(new Vector3(6f, 6f, 0f), rock.m_hitAreas[2].m_bound.m_pos);
        }

        [Fact]
        public void ALowerBoxSizeCutsALinkMadeOnlyByAFace()
        {
            // A foot sunk into the ground, and a piece touching only its side.
            var rock = Rock((0f, 0.5f, 0f, 1f, 2f, 1f), (1f, 1f, 0f, 1f, 1f, 1f));
            rock.UpdateSupport();
            Assert.True(rock.m_hitAreas[1].m_supported);
            // At 90 percent the boxes no longer meet at the shared face, so only the grounded
            // piece stays supported.
            Plugin.BoxSizePercent.Value = 90;
            rock.UpdateSupport();
            Assert.Equal(new[] { true, false }, rock.m_hitAreas.Select(a => a.m_supported));
        }

        [Fact]
        public void APieceGrazingACliffAtItsSideIsNotRooted()
        {
            var rock = Rock((0.5f, 5.5f, 0f, 1f, 1f, 1f));
            Box("cliff", "terrain", -5f, 5f, 0f, 10f, 10f, 10f);
            Plugin.LogChecks.Value = true;
            // Touching terrain only at a side counts as grazing, not as being on the ground.
            Assert.Contains("0 on ground, 1 only grazing the ground", Output(rock.UpdateSupport));
            Assert.False(rock.m_hitAreas[0].m_supported);
        }

        [Fact]
        public void APropHoldsAPieceUpButAMovingBodyOrATriggerNeverDoes()
        {
            var rock = Rock((0f, 3.5f, 0f, 1f, 1f, 1f));
            var post = Box("woodpost(Clone)", "Default", 0f, 1.5f, 0f, 1f, 3f, 1f);
            Plugin.LogChecks.Value = true;
            Assert.Contains("on woodpost x1", Output(rock.UpdateSupport));
            Assert.True(rock.m_hitAreas[0].m_supported);

            // Neither a trigger nor, below, an object carrying a Rigidbody counts as a support.
            post.isTrigger = true;
            rock.UpdateSupport();
            Assert.False(rock.m_hitAreas[0].m_supported);

            post.isTrigger = false;
            post.gameObject.AddComponent<Rigidbody>();
            rock.UpdateSupport();
            Assert.False(rock.m_hitAreas[0].m_supported);
        }

        [Fact]
        public void ALivePieceTouchingOnlyABrokenPieceIsNotHeld()
        {
            var rock = Rock((0f, 1f, 0f, 1f, 2f, 1f), (0f, 2.5f, 0f, 1f, 1f, 1f));
            // Broken, while its collider still stands where it was.
            rock.m_hitAreas[0].m_health = 0f;
            rock.UpdateSupport();
            // A piece with zero health gives no support, so the piece resting on it is left
            // unsupported.
            Assert.False(rock.m_hitAreas[1].m_supported);
        }
    }
}
