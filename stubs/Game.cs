// Plain stand-in for the game's own classes (global namespace), written from what PlsCollapse calls;
// no copy of the real ones. MineRock5 keeps a rock's pieces up the game's way: a piece stands while
// its support box touches anything solid, so pieces can hold each other up in the air.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal
{
    public void AddString(string text) => Console.WriteLine(text);
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool server;

    /// <param name="server">True for a host or a solo game, false for a client.</param>
    public ZNet(bool server)
    {
        this.server = server;
        instance = this;
    }

    public bool IsServer() => server;
}

public class ZDO
{
    public int m_prefab;

    public int GetPrefab() => m_prefab;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() => instance = this;

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}

public class MineRock5 : MonoBehaviour
{
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
        public bool m_supported;
        public BoundData m_bound;
    }

    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        /// <summary>Half size.</summary>
        public Vector3 m_size;
    }

    /// <summary>The layers a support box looks at.</summary>
    public static int m_rayMask = LayerMask.GetMask("Default", "static_solid", "terrain");
    public readonly List<HitArea> m_hitAreas = new List<HitArea>();
    public bool m_haveSetupBounds;
    private readonly Collider[] m_tempColliders = new Collider[128];

    private void Awake()
    {
        foreach (var collider in GetComponentsInChildren<Collider>())
        {
            m_hitAreas.Add(new HitArea { m_collider = collider, m_health = 100f });
        }
    }

    /// <summary>Each piece's box is its collider's bounds, centred relative to the rock, unrotated.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupColliders()
    {
        foreach (var area in m_hitAreas)
        {
            var bounds = area.m_collider.bounds;
            area.m_bound = new BoundData { m_pos = bounds.center - transform.position, m_rot = Quaternion.identity, m_size = bounds.extents };
        }
    }

    /// <summary>What the game counts as holding the rock up: a solid collider that does not move.</summary>
    private bool GetSupport(Collider c) => !c.attachedRigidbody && !c.isTrigger;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        if (!m_haveSetupBounds)
        {
            SetupColliders();
            m_haveSetupBounds = true;
        }
        foreach (var area in m_hitAreas.Where(a => a.m_health > 0f))
        {
            var count = Physics.OverlapBoxNonAlloc(transform.position + area.m_bound.m_pos, area.m_bound.m_size, m_tempColliders,
                area.m_bound.m_rot, m_rayMask);
            area.m_supported = m_tempColliders.Take(count).Any(c => c != area.m_collider && GetSupport(c));
        }
    }

    /// <summary>
    /// Breaks a piece as a hit that destroys it does, then drops every piece left unsupported, until
    /// nothing more falls or no piece stands (the game then removes the rock).
    /// </summary>
    public void BreakArea(int index)
    {
        var fell = Break(new[] { m_hitAreas[index] });
        while (fell && m_hitAreas.Any(a => a.m_health > 0f))
        {
            UpdateSupport();
            fell = Break(m_hitAreas.Where(a => a.m_health > 0f && !a.m_supported).ToList());
        }
    }

    private static bool Break(IList<HitArea> areas)
    {
        foreach (var area in areas)
        {
            area.m_health = 0f;
            area.m_collider.enabled = false;
        }
        return areas.Count > 0;
    }
}
