// Stand-in for the game's building pieces and their network objects: Piece (name, flags,
// requirements, snap points, dropping its materials), WearNTear (a support value kept from the
// pieces it touches and the ground, collapse when unsupported), ZNetView/ZDO and ZNetScene.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class HitData { public float m_damage; }
public class Heightmap : MonoBehaviour { }
public class TerrainModifier : MonoBehaviour { }
public class TerrainOp : MonoBehaviour { }
public class Plant : MonoBehaviour { }

public static class ZDOVars
{
    public static readonly int s_health = "health".GetHashCode();
    public static readonly int s_support = "support".GetHashCode();
    public static readonly int s_stack = "stack".GetHashCode();
}

public class ZDO
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public float GetFloat(int hash, float defaultValue = 0f) { return m_floats.TryGetValue(hash, out float value) ? value : defaultValue; }
    public void Set(int hash, float value) { m_floats[hash] = value; }
}

public class ZNetView : MonoBehaviour
{
    // Set while a ghost is made, so the copy never becomes a networked object.
    public static bool m_forceDisableInit;
    private ZDO m_zdo;

    private void Awake() { if (!m_forceDisableInit) m_zdo = new ZDO(); }
    public bool IsValid() { return m_zdo != null; }
    public ZDO GetZDO() { return m_zdo; }
    // This client is alone in its world, so it owns every object.
    public bool IsOwner() { return IsValid(); }
    /// <summary>
    /// The body is empty in this stub, since IsOwner already holds for every valid object. In the
    /// game this call makes the local client the owner of the object's ZDO.
    /// </summary>
    public void ClaimOwnership() { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public float m_activeArea = 120f;
    private void Awake() { instance = this; }

    public bool OutsideActiveArea(Vector3 point)
    {
        Player player = Player.m_localPlayer;
        return player && Vector3.Distance(player.transform.position, point) > m_activeArea;
    }

    /// <summary>
    /// This only destroys the GameObject, while the game's ZNetScene also removes the object's ZDO
    /// from the network.
    /// </summary>
    public void Destroy(GameObject target) { Object.Destroy(target); }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public bool m_canBeRemoved = true;
    public bool m_repairPiece, m_removePiece, m_groundOnly, m_groundPiece, m_waterPiece, m_notOnFloor;
    public float m_extraPlacementDistance;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_destroyedLootPrefab;
    public int m_maxDropStacks = 3;

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public void GetSnapPoints(List<Transform> points)
    {
        foreach (Transform child in transform)
            if (child.tag == "snappoint") points.Add(child);
    }

    /// <summary>Drops what the piece cost: loose items, or one loot container when there are
    /// more kinds than fit as loose stacks.</summary>
    public void DropResources(HitData hitData)
    {
        var drops = m_resources.Where(r => r.m_recover && r.m_amount > 0 && r.m_resItem).ToList();
        Vector3 position = transform.position + Vector3.up * .5f;
        if (drops.Count > m_maxDropStacks && m_destroyedLootPrefab)
        {
            GameObject loot = Object.Instantiate(m_destroyedLootPrefab, position, transform.rotation);
            Inventory inventory = loot.GetComponent<Container>().GetInventory();
            foreach (Requirement requirement in drops)
            {
                ItemDrop.ItemData item = requirement.m_resItem.m_itemData.Clone();
                item.m_stack = requirement.m_amount;
                inventory.AddItem(item);
            }
            return;
        }
        foreach (Requirement requirement in drops)
        {
            GameObject drop = Object.Instantiate(requirement.m_resItem.gameObject, position, Quaternion.identity);
            drop.GetComponent<ItemDrop>().SetStack(requirement.m_amount);
        }
    }
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public static int s_rayMask;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public bool m_noSupportWear = true;
    public bool m_forceCorrectCOMCalculation;
    public float m_health = 100f;
    private List<BoundData> m_bounds;
    private Collider[] m_colliders;
    private ZNetView m_nview;
    private Piece m_piece;
    private float m_nextUpdate;
    private float m_support;
    private readonly Collider[] m_hits = new Collider[128];

    private void Awake()
    {
        s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        GetMaterialProperties(out float maximum, out _, out _, out _);
        // Support starts at the ceiling and settles down to what the neighbours really give.
        m_support = maximum;
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        m_nextUpdate = Time.time + .5f;
    }

    private void Update()
    {
        if (Time.time < m_nextUpdate) return;
        m_nextUpdate = Time.time + .5f;
        UpdateWear();
    }

    private void SetupColliders()
    {
        m_colliders = GetComponentsInChildren<Collider>(true).Where(c => !c.isTrigger).ToArray();
        m_bounds = new List<BoundData>();
        foreach (Collider collider in m_colliders)
        {
            Bounds box = collider.bounds;
            // A little margin, so pieces that only touch still find each other.
            m_bounds.Add(new BoundData { m_pos = box.center, m_rot = Quaternion.identity, m_size = box.extents + Vector3.one * .05f });
        }
    }

    private void GetMaterialProperties(out float maxSupport, out float minSupport, out float horizontalLoss, out float verticalLoss)
    {
        if (m_materialType == MaterialType.Stone) { maxSupport = 1000f; minSupport = 100f; horizontalLoss = 1f; verticalLoss = .125f; return; }
        maxSupport = 100f;
        minSupport = 10f;
        horizontalLoss = .5f;
        verticalLoss = .1f;
    }

    private Vector3 GetCOM()
    {
        if (m_bounds == null) SetupColliders();
        if (m_bounds.Count == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        foreach (BoundData bound in m_bounds) sum += bound.m_pos;
        return sum / m_bounds.Count;
    }

    public float GetSupport() { return m_support; }
    public float GetMinSupport() { GetMaterialProperties(out _, out float minimum, out _, out _); return minimum; }
    private bool HaveSupport() { return m_support >= GetMinSupport(); }

    private static Vector3 FindSupportPoint(Vector3 com, WearNTear wear, Collider otherCollider)
    {
        return otherCollider ? otherCollider.bounds.ClosestPoint(com) : wear.transform.position;
    }

    /// <summary>The best support any touching piece passes on, losing more the further its load
    /// travels sideways than straight down; the ground holds fully.</summary>
    private void UpdateSupport()
    {
        SetupColliders();
        GetMaterialProperties(out float maximum, out _, out float horizontal, out float vertical);
        Vector3 center = GetCOM();
        float best = 0f;
        int terrain = LayerMask.NameToLayer("terrain");
        foreach (BoundData bound in m_bounds)
        {
            int count = Physics.OverlapBoxNonAlloc(bound.m_pos, bound.m_size, m_hits, bound.m_rot, s_rayMask);
            for (int i = 0; i < count; i++)
            {
                Collider other = m_hits[i];
                if (m_colliders.Contains(other) || other.isTrigger) continue;
                WearNTear neighbour = other.GetComponentInParent<WearNTear>();
                if (other.gameObject.layer == terrain || !neighbour) { best = maximum; continue; }
                if (!neighbour.m_supports || !neighbour.enabled) continue;
                float distance = Mathf.Min(Vector3.Distance(center, neighbour.GetCOM()), Vector3.Distance(center, neighbour.transform.position)) + .1f;
                Vector3 toSupport = (FindSupportPoint(center, neighbour, other) - center).normalized;
                // Straight down carries with the vertical loss, sideways with the horizontal one.
                float steepness = toSupport.y < 0f ? -toSupport.y : 0f;
                float loss = Mathf.Lerp(horizontal, vertical, steepness);
                best = Mathf.Max(best, neighbour.m_support * (1f - loss * distance));
            }
        }
        m_support = Mathf.Min(maximum, best);
    }

    private void UpdateWear()
    {
        if (!m_nview || !m_nview.IsValid()) return;
        UpdateSupport();
        if (m_noSupportWear && !HaveSupport()) ApplyDamage(m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health), null);
    }

    public bool ApplyDamage(float damage, HitData hitData)
    {
        if (!m_nview || !m_nview.IsValid()) return false;
        float health = m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) - damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) Destroy(hitData, false);
        return true;
    }

    public void Remove(bool blockDrop = false)
    {
        if (!m_nview || !m_nview.IsValid()) return;
        m_nview.ClaimOwnership();
        Destroy(null, blockDrop);
    }

    private void Destroy(HitData hitData, bool blockDrop)
    {
        if (!blockDrop && m_piece) m_piece.DropResources(hitData);
        // The piece leaves the world at once, so the neighbours' next check no longer finds it.
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        gameObject.SetActive(false);
        ZNetScene.instance.Destroy(gameObject);
    }
}
