using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PlsCollapse
{
    /// <summary>
    /// Game internals the rock-support logic needs, reached by reflection. When one of
    /// them is missing, <see cref="Ready"/> stays false and the game's own rock support
    /// is left untouched.
    /// </summary>
    internal static class RockSupport
    {
        /// <summary>
        /// Set only in the static constructor. GetSupport is not part of the check, so it must be
        /// resolved there too or the constructor throws and Ready stays false.
        /// </summary>
        internal static readonly bool Ready;

        // A piece whose underside is at most this far above the terrain counts as resting on it.
        private const float GroundContactTolerance = 0.3f;
        /// <summary>
        /// Five by five gives 25 ground samples per piece, each costing up to two raycasts.
        /// </summary>
        private const int GroundSamplesPerAxis = 5;
        // How far in from the footprint's edges the ground samples start, as a fraction of its size.
        private const float GroundSampleInset = 0.02f;

        /// <summary>
        /// Counters for this session only, shown by the console command; nothing resets or saves
        /// them.
        /// </summary>
        internal static int Checks;
        internal static int Collapsed;
        internal static int FootingDrops;

        private static readonly FieldInfo HitAreasField;
        private static readonly FieldInfo RayMaskField;
        private static readonly FieldInfo ColliderField;
        private static readonly FieldInfo HealthField;
        private static readonly FieldInfo SupportedField;
        private static readonly FieldInfo BoundField;
        private static readonly FieldInfo BoundPosField;
        private static readonly FieldInfo BoundRotField;
        private static readonly FieldInfo BoundSizeField;
        private static readonly System.Func<MineRock5, Collider, bool> GetSupport;
        /// <summary>
        /// Shared buffer for the overlap test. Only the first 128 hits of a box are seen; any more
        /// are silently dropped.
        /// </summary>
        private static readonly Collider[] Overlaps = new Collider[128];
        /// <summary>
        /// Resolved on the first Recompute, since layer names may not be ready when the static
        /// constructor runs.
        /// </summary>
        private static int terrainLayer = -1;
        private static int terrainMask;
        /// <summary>
        /// Weakly keyed, so a rock's footing memory is dropped once the rock is collected, and a
        /// new rock starts from zero.
        /// </summary>
        private static readonly ConditionalWeakTable<MineRock5, FootingMemory> Footing = new ConditionalWeakTable<MineRock5, FootingMemory>();

        static RockSupport()
        {
            try
            {
                var hitAreaType = AccessTools.Inner(typeof(MineRock5), "HitArea");
                var boundDataType = AccessTools.Inner(typeof(MineRock5), "BoundData");
                HitAreasField = AccessTools.Field(typeof(MineRock5), "m_hitAreas");
                RayMaskField = AccessTools.Field(typeof(MineRock5), "m_rayMask");
                ColliderField = AccessTools.Field(hitAreaType, "m_collider");
                HealthField = AccessTools.Field(hitAreaType, "m_health");
                SupportedField = AccessTools.Field(hitAreaType, "m_supported");
                BoundField = AccessTools.Field(hitAreaType, "m_bound");
                BoundPosField = AccessTools.Field(boundDataType, "m_pos");
                BoundRotField = AccessTools.Field(boundDataType, "m_rot");
                BoundSizeField = AccessTools.Field(boundDataType, "m_size");
                // Throws when the method is missing or its signature differs; the catch below then
                // turns that into Ready being false.
                GetSupport = (System.Func<MineRock5, Collider, bool>)System.Delegate.CreateDelegate(
                    typeof(System.Func<MineRock5, Collider, bool>),
                    AccessTools.Method(typeof(MineRock5), "GetSupport"));
                Ready = HitAreasField != null && RayMaskField != null && ColliderField != null &&
                        HealthField != null && SupportedField != null && BoundField != null &&
                        BoundPosField != null && BoundRotField != null && BoundSizeField != null;
            }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError(ex);
                Ready = false;
            }
        }

        /// <summary>
        /// Rebuilds each piece's support box from its own collider, scaled by the
        /// configured box size percentage.
        /// </summary>
        internal static void FitBounds(MineRock5 rock)
        {
            if (!Ready || !Plugin.Enabled.Value)
            {
                return;
            }
            // The allowed 25 to 150 range gives a factor of 0.25 to 1.5; for example, 80 shrinks
            // every half extent to 0.8 of the collider's.
            var scale = Plugin.BoxSizePercent.Value / 100f;
            var rockPos = rock.transform.position;
            // Pieces whose collider is missing or of an unhandled type keep the box the game gave
            // them.
            foreach (var area in (System.Collections.IList)HitAreasField.GetValue(rock))
            {
                var collider = (Collider)ColliderField.GetValue(area);
                if (collider == null || !TryGetLocalBounds(collider, out var local))
                {
                    continue;
                }
                var t = collider.transform;
                // The overlap test takes half extents; scale them by the collider's lossy scale.
                var s = t.lossyScale;
                var halfSize = Vector3.Scale(local.extents, new Vector3(
                    Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))) * scale;
                var bound = BoundField.GetValue(area);
                // Stored relative to the rock, because Recompute adds the rock's position back
                // when testing.
                BoundPosField.SetValue(bound, t.TransformPoint(local.center) - rockPos);
                BoundRotField.SetValue(bound, t.rotation);
                BoundSizeField.SetValue(bound, halfSize);
                // Structs: values must be written back into their holders.
                BoundField.SetValue(area, bound);
            }
        }

        private static bool TryGetLocalBounds(Collider collider, out Bounds bounds)
        {
            switch (collider)
            {
                case MeshCollider mesh when mesh.sharedMesh != null:
                    bounds = mesh.sharedMesh.bounds;
                    return true;
                case BoxCollider box:
                    bounds = new Bounds(box.center, box.size);
                    return true;
                case SphereCollider sphere:
                    bounds = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
                    return true;
                case CapsuleCollider capsule:
                    // Radius fits the two axes perpendicular to the capsule's own axis.
                    var size = Vector3.one * (capsule.radius * 2f);
                    // The height covers the full length along the axis but can never be shorter
                    // than the diameter; for example, radius 0.5 and height 0.6 give a size of 1.
                    size[capsule.direction] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    bounds = new Bounds(capsule.center, size);
                    return true;
                default:
                    bounds = default;
                    return false;
            }
        }

        /// <summary>
        /// Runs after the game's support check: applies the own support rule when enabled,
        /// then counts the outcome and optionally logs it.
        /// </summary>
        internal static void AfterUpdateSupport(MineRock5 rock)
        {
            if (!Ready)
            {
                return;
            }
            var areas = (System.Collections.IList)HitAreasField.GetValue(rock);
            // Recompute must run before the counts, since it rewrites each piece's supported flag.
            var detail = Plugin.Enabled.Value ? Recompute(rock, areas) : "vanilla";
            var alive = 0;
            var supported = 0;
            foreach (var area in areas)
            {
                // Pieces that are already broken count neither as alive nor as collapsed.
                if ((float)HealthField.GetValue(area) <= 0f)
                {
                    continue;
                }
                alive++;
                if ((bool)SupportedField.GetValue(area))
                {
                    supported++;
                }
            }
            Checks++;
            // Counts unsupported pieces per check, so a piece that stays unsupported across
            // several checks is counted more than once.
            Collapsed += alive - supported;

            if (Plugin.LogChecks.Value)
            {
                Plugin.Log.LogInfo(GetPrefabName(rock) + ": " + supported + "/" + alive + " pieces supported (" + detail + "), " +
                    (alive - supported) + " collapsing (" + Plugin.GetSettingsSummary() + ")");
            }
        }

        /// <summary>
        /// Decides for each living piece whether it is supported and writes the result back.
        /// Returns a short description of the outcome for the log.
        /// </summary>
        private static string Recompute(MineRock5 rock, System.Collections.IList areas)
        {
            if (terrainLayer < 0)
            {
                terrainLayer = LayerMask.NameToLayer("terrain");
                terrainMask = LayerMask.GetMask("terrain");
            }
            // Read as a static field, hence the null instance; an instance field here would throw.
            var rayMask = (int)RayMaskField.GetValue(null);
            var pos = rock.transform.position;
            var n = areas.Count;

            var alive = new bool[n];
            var colliderToIndex = new Dictionary<Collider, int>(n);
            for (var i = 0; i < n; i++)
            {
                alive[i] = (float)HealthField.GetValue(areas[i]) > 0f;
                var c = (Collider)ColliderField.GetValue(areas[i]);
                if (c != null)
                {
                    // Maps a hit back to its piece; broken pieces are included, but only their own
                    // edges are skipped, so a live piece may still link to a broken one.
                    colliderToIndex[c] = i;
                }
            }

            var rooted = new bool[n];      // piece rests on terrain or on an outside support
            var edges = new List<int>[n];  // pieces touching this one's support box
            for (var i = 0; i < n; i++)
            {
                edges[i] = new List<int>();
            }
            var onGround = 0;
            var overhang = 0;  // pieces touching terrain without resting on it
            var support = new Dictionary<string, int>();
            var boxVolume = 0f;
            var vanillaVolume = 0f;

            for (var i = 0; i < n; i++)
            {
                if (!alive[i])
                {
                    continue;
                }
                var own = (Collider)ColliderField.GetValue(areas[i]);
                var bound = BoundField.GetValue(areas[i]);
                var size = (Vector3)BoundSizeField.GetValue(bound);
                // World-space extents, so the volume ratio below compares the boxes against the
                // pieces' real size.
                var natural = own.bounds.extents;
                boxVolume += size.x * size.y * size.z;
                vanillaVolume += natural.x * natural.y * natural.z;
                var count = Physics.OverlapBoxNonAlloc(pos + (Vector3)BoundPosField.GetValue(bound), size, Overlaps,
                    (Quaternion)BoundRotField.GetValue(bound), rayMask);
                var terrain = false;
                string prop = null;
                for (var k = 0; k < count; k++)
                {
                    var hit = Overlaps[k];
                    // Moving bodies, triggers and the piece itself never count as holding it up.
                    if (hit == own || hit.attachedRigidbody || hit.isTrigger)
                    {
                        continue;
                    }
                    if (hit.gameObject.layer == terrainLayer)
                    {
                        terrain = true;
                    }
                    else if (colliderToIndex.TryGetValue(hit, out var j))
                    {
                        edges[i].Add(j);
                    }
                    else if (prop == null && GetSupport(rock, hit))
                    {
                        // Held by something outside the rock that the game counts as support.
                        prop = GetPrefabName(hit);
                    }
                }
                if (terrain && RestsOnGround(own))
                {
                    rooted[i] = true;
                    onGround++;
                }
                else if (prop != null)
                {
                    rooted[i] = true;
                    support[prop] = support.TryGetValue(prop, out var c) ? c + 1 : 1;
                }
                else if (terrain)
                {
                    // Touches the terrain, but does not rest on it.
                    overhang++;
                }
            }

            // A piece is supported when it is rooted or touches a supported piece;
            // repeated until nothing changes.
            var supported = (bool[])rooted.Clone();
            var changed = true;
            // Repeated sweeps spread support along chains in any index order; at most n sweeps,
            // since each one that changes something adds a piece.
            while (changed)
            {
                changed = false;
                for (var i = 0; i < n; i++)
                {
                    if (!alive[i] || supported[i])
                    {
                        continue;
                    }
                    foreach (var j in edges[i])
                    {
                        if (supported[j])
                        {
                            supported[i] = true;
                            changed = true;
                            break;
                        }
                    }
                }
            }

            // Counts every rooted piece; only live pieces can be rooted, so broken ones never add
            // to it.
            var anchored = rooted.Count(a => a);

            // Footing rule: the rock remembers the most rooted pieces it has had. Once fewer
            // than the configured percentage of that remain, the whole rock drops. 0 disables it.
            var memory = Footing.GetValue(rock, _ => new FootingMemory());
            // The peak only rises; later checks compare against the most rooted pieces ever seen.
            memory.Max = System.Math.Max(memory.Max, anchored);
            // Integer form of anchored/Max < percent/100. For example, with Max 20 and 15%: 2
            // rooted gives 200 < 300, so the rock drops, while 3 gives 300 < 300, so it stays.
            // With 0% the rule can never trigger.
            var footingBroke = anchored * 100 < memory.Max * Plugin.FootingPercent.Value;
            if (footingBroke)
            {
                FootingDrops++;
            }
            var held = 0;
            for (var i = 0; i < n; i++)
            {
                if (!alive[i])
                {
                    continue;
                }
                // Once the footing breaks every live piece is marked unsupported, even rooted
                // ones.
                var ok = supported[i] && !footingBroke;
                SupportedField.SetValue(areas[i], ok);
                if (ok && !rooted[i])
                {
                    held++;
                }
            }

            var onTop = support.Count == 0 ? "" : ", on " + string.Join(", ", support.Select(kv => kv.Key + " x" + kv.Value));
            // Sums of half-extent products, so the factor of eight cancels; a 0.8 box scale gives
            // about 0.51x.
            var ratio = vanillaVolume > 0f ? boxVolume / vanillaVolume : 1f;
            return onGround + " on ground" + onTop + ", " + overhang + " only grazing the ground, " + held + " via other pieces; " +
                "footing " + anchored + "/" + memory.Max + (footingBroke ? " too little, dropping all" : "") + "; boxes " + ratio.ToString("0.00") + "x vanilla volume";
        }

        /// <summary>
        /// A piece counts as on the ground when, at one of a grid of points across its
        /// footprint, a ray cast down finds terrain and a ray cast back up from below hits
        /// the piece no higher than a small tolerance above that terrain.
        /// </summary>
        private static bool RestsOnGround(Collider piece)
        {
            var b = piece.bounds;
            // The downward ray starts 1 above the piece's top and reaches 50 below its bottom.
            var top = b.max.y + 1f;
            for (var ix = 0; ix < GroundSamplesPerAxis; ix++)
            {
                for (var iz = 0; iz < GroundSamplesPerAxis; iz++)
                {
                    // With a 0.02 inset, the five samples fall at 2%, 26%, 50%, 74% and 98% across
                    // the footprint.
                    var x = Mathf.Lerp(b.min.x, b.max.x, Mathf.Lerp(GroundSampleInset, 1f - GroundSampleInset, ix / (float)(GroundSamplesPerAxis - 1)));
                    var z = Mathf.Lerp(b.min.z, b.max.z, Mathf.Lerp(GroundSampleInset, 1f - GroundSampleInset, iz / (float)(GroundSamplesPerAxis - 1)));
                    if (!Physics.Raycast(new Vector3(x, top, z), Vector3.down, out var terrain, top - b.min.y + 50f, terrainMask))
                    {
                        continue;
                    }
                    // Start below both the terrain and the piece, since a ray starting
                    // inside a collider does not hit it.
                    var start = Mathf.Min(terrain.point.y, b.min.y) - 1f;
                    if (piece.Raycast(new Ray(new Vector3(x, start, z), Vector3.up), out var reverse, top - start)
                        && reverse.point.y <= terrain.point.y + GroundContactTolerance)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static string GetPrefabName(Component component)
        {
            var view = component.GetComponentInParent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            var prefab = zdo != null && ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
            // Falls back to the root object's name when there is no network object or prefab.
            return prefab ? prefab.name : component.transform.root.name.Replace("(Clone)", "");
        }

        private sealed class FootingMemory
        {
            public int Max;
        }
    }

    /// <summary>
    /// Hooks the game's support check: the boxes are set up again before it, and the own
    /// support rule runs after it.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "UpdateSupport")]
    internal static class UpdateSupportPatch
    {
        /// <summary>
        /// Three underscores bind the game's private field by name; writing through ref changes the
        /// instance.
        /// </summary>
        private static void Prefix(ref bool ___m_haveSetupBounds)
        {
            // Clear the flag so the game sets up the pieces' boxes again before each check.
            ___m_haveSetupBounds = false;
        }

        private static void Postfix(MineRock5 __instance)
        {
            RockSupport.AfterUpdateSupport(__instance);
        }
    }

    /// <summary>
    /// Refits the support boxes after the game has set up the pieces' colliders.
    /// </summary>
    [HarmonyPatch(typeof(MineRock5), "SetupColliders")]
    internal static class SetupCollidersPatch
    {
        private static void Postfix(MineRock5 __instance)
        {
            RockSupport.FitBounds(__instance);
        }
    }
}
