// Stand-in for the game's building pieces, build tables and items (no game on this machine): the
// piece's menu data, the tool's piece table, item data, and WearNTear's support, roof, wetness and
// wear as far as TelneRex reads them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, Building, Furniture }

    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1, Crafting = 2, Decoration = 4, Festival = 8 }

    public enum ComfortGroup { None, Fire, Bed, Banner, Chair, Table, Carpet }

    /// One cost line: the item, how many to build, how many per upgrade level, and whether removal refunds it.
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category = PieceCategory.Building;
    public UsageTagFlags m_usage = UsageTagFlags.Building;
    public CraftingStation m_craftingStation;
    public int m_comfort;
    public ComfortGroup m_comfortGroup = ComfortGroup.None;
    public bool m_groundOnly;
    public bool m_groundPiece;
    public bool m_allowRotatedOverlap;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_notOnWood;
    public bool m_onlyInTeleportArea;
    public bool m_inCeilingOnly;
    public bool m_noInWater;
    public bool m_waterPiece;
    public bool m_clipGround;
    public bool m_noClipping;
    public float m_spaceRequirement;
}

/// The pieces a build tool offers.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
    }

    /// What every item of the kind shares.
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        /// A build tool's table, null for other items.
        public PieceTable m_buildPieces;
        public int m_maxStackSize = 1;
    }

    public ItemData m_itemData = new ItemData();
}

/// Health, support and weathering of a built piece.
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone }

    private const float GroundSlack = 0.1f;     // a collider bottom this close to the ground stands on it
    private const float TouchSlack = 0.05f;     // how far apart two pieces may be and still hold each other
    private const float RoofReach = 30f;

    private static readonly List<WearNTear> s_allInstances = new List<WearNTear>();

    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    /// Full health.
    public float m_health = 100f;
    public MaterialType m_materialType = MaterialType.Wood;
    public GameObject[] m_fragmentRoots = new GameObject[0];
    public Renderer[] m_nonSolidRenderers = new Renderer[0];
    /// True: rain (without a roof) and standing water wear the piece.
    public bool m_noRoofWear = true;
    public bool m_noSupportWear = true;
    public bool m_supports = true;
    public bool m_ashDamageImmune;
    public float m_damages;

    private bool m_haveRoof;
    private float m_support;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        s_allInstances.Add(this);
        UpdateSupport();
        UpdateRoof();
    }

    private void OnDestroy()
    {
        s_allInstances.Remove(this);
    }

    private void Update()
    {
        UpdateSupport();
        UpdateRoof();
        UpdateWear(Time.deltaTime);
    }

    /// Every awake piece.
    public static List<WearNTear> GetAllInstances() { return s_allInstances; }

    public float GetSupport() { return m_support; }

    /// Health in the ZDO over full health; 1 without a valid view.
    public float GetHealthPercentage()
    {
        if (m_nview == null || !m_nview.IsValid() || m_health <= 0f) return 1f;
        return Mathf.Clamp01(m_nview.GetZDO().GetFloat("health", m_health) / m_health);
    }

    /// Rained on: wet weather and nothing overhead.
    public bool IsWet() { return EnvMan.IsWet() && !m_haveRoof; }

    public bool IsUnderWater()
    {
        return ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel;
    }

    /// Support limits and losses of the material: maximum, minimum to stand, and the fraction of the
    /// maximum lost per step sideways and per step up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        switch (m_materialType)
        {
            case MaterialType.Stone: maxSupport = 1000f; minSupport = 100f; horizontalLoss = 0.5f; verticalLoss = 0.125f; break;
            case MaterialType.Iron: maxSupport = 1500f; minSupport = 20f; horizontalLoss = 0.08f; verticalLoss = 0.07f; break;
            case MaterialType.HardWood: maxSupport = 140f; minSupport = 10f; horizontalLoss = 0.15f; verticalLoss = 0.1f; break;
            case MaterialType.Marble: maxSupport = 1500f; minSupport = 100f; horizontalLoss = 0.4f; verticalLoss = 0.1f; break;
            case MaterialType.Ashstone: maxSupport = 2000f; minSupport = 100f; horizontalLoss = 0.35f; verticalLoss = 0.1f; break;
            default: maxSupport = 100f; minSupport = 10f; horizontalLoss = 0.2f; verticalLoss = 0.1f; break;
        }
    }

    private List<Collider> SolidColliders()
    {
        List<Collider> list = new List<Collider>();
        foreach (Collider c in GetComponentsInChildren<Collider>())
            if (c.enabled && !c.isTrigger) list.Add(c);
        return list;
    }

    /// Ground under a collider gives full support; otherwise the best touching piece's support less
    /// the loss (vertical when that piece lies below, horizontal otherwise) times this piece's maximum.
    private void UpdateSupport()
    {
        float max, min, hLoss, vLoss;
        GetMaterialProperties(out max, out min, out hLoss, out vLoss);
        List<Collider> mine = SolidColliders();
        ZoneSystem zone = ZoneSystem.instance;
        foreach (Collider c in mine)
        {
            Bounds b = c.bounds;
            if (zone != null && b.min.y <= zone.GetGroundHeight(b.center) + GroundSlack)
            {
                m_support = max;
                return;
            }
        }
        float best = 0f;
        int mask = LayerMask.GetMask("piece", "piece_nonsolid");
        foreach (Collider c in mine)
        {
            Bounds b = c.bounds;
            b.Expand(TouchSlack * 2f);
            foreach (Collider o in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, mask))
            {
                WearNTear other = o.GetComponentInParent<WearNTear>();
                if (other == null || other == this || !other.m_supports) continue;
                bool below = o.bounds.center.y < c.bounds.min.y;
                float s = other.m_support - (below ? vLoss : hLoss) * max;
                if (s > best) best = s;
            }
        }
        m_support = Mathf.Clamp(best, 0f, max);
    }

    /// A roof: a ray straight up from just above the piece meets another piece.
    private void UpdateRoof()
    {
        List<Collider> mine = SolidColliders();
        if (mine.Count == 0)
        {
            m_haveRoof = false;
            return;
        }
        Bounds all = mine[0].bounds;
        foreach (Collider c in mine) all.Encapsulate(c.bounds);
        Vector3 from = new Vector3(all.center.x, all.max.y + 0.05f, all.center.z);
        RaycastHit hit;
        Piece over = Physics.Raycast(from, Vector3.up, out hit, RoofReach, LayerMask.GetMask("piece", "piece_nonsolid"))
            ? hit.collider.GetComponentInParent<Piece>() : null;
        m_haveRoof = over != null && over.gameObject != gameObject;
    }

    /// Rain and standing water take 1 % of full health a second, never below 10 %.
    private void UpdateWear(float dt)
    {
        if (!m_noRoofWear || m_nview == null || !m_nview.IsValid()) return;
        if (!IsWet() && !IsUnderWater()) return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat("health", m_health);
        float floor = Mathf.Min(health, m_health * 0.1f);
        zdo.Set("health", Mathf.Max(health - m_health * 0.01f * dt, floor));
    }
}
