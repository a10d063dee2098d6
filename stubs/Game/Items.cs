// Stand-in for the game's items: item data with weights and stacks, drops lying in the world,
// inventories with a fixed number of slots, containers, and the hammer's table of pieces.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        // Each drop owns its data; a copy from a prefab must not share the prefab's.
        m_itemData = m_itemData.Clone();
        m_nview = GetComponent<ZNetView>();
    }

    public void SetStack(int stack) { m_itemData.m_stack = Mathf.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize); }

    private void Save()
    {
        if (m_nview && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_stack, m_itemData.m_stack);
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() { return (ItemData)MemberwiseClone(); }
        public float GetWeight(int stackOverride = -1) { return m_shared.m_weight * (stackOverride >= 0 ? stackOverride : m_stack); }
        public bool IsEquipable() { return m_shared.m_itemType != ItemType.Material; }
    }

    public enum ItemType { Material, Tool, Helmet, Shoulder }

    public class SharedData
    {
        public string m_name = "";
        public ItemType m_itemType;
        public float m_weight = 1f;
        public int m_maxStackSize = 1;
        public bool m_useDurability;
        public float m_useDurabilityDrain = 1f;
        public PieceTable m_buildPieces;
        public Attack m_attack = new Attack();
    }
}

public class Attack
{
    public float m_attackStamina;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public int m_selected;

    public Piece GetSelectedPiece()
    {
        return m_selected >= 0 && m_selected < m_pieces.Count ? m_pieces[m_selected].GetComponent<Piece>() : null;
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_slots;

    /// <summary>
    /// Capacity here is a plain count of slots that ignores position. The game's inventory is a
    /// grid given by width and height.
    /// </summary>
    public Inventory(int slots) { m_slots = slots; }
    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
    public float GetTotalWeight() { return m_inventory.Sum(item => item.GetWeight()); }
    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

    /// <summary>Whether the whole stack fits into free room of matching stacks and empty slots.</summary>
    public bool CanAddItem(ItemDrop.ItemData item)
    {
        int room = m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack);
        room += (m_slots - m_inventory.Count) * item.m_shared.m_maxStackSize;
        return room >= item.m_stack;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = Mathf.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = Mathf.Min(left, item.m_shared.m_maxStackSize);
            copy.m_equipped = false;
            m_inventory.Add(copy);
            left -= copy.m_stack;
        }
        return true;
    }

    public bool MoveItemToThis(Inventory from, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        from.m_inventory.Remove(item);
        return true;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Mathf.Min(amount, stack.m_stack);
            stack.m_stack -= taken;
            amount -= taken;
            if (stack.m_stack <= 0) m_inventory.Remove(stack);
            if (amount <= 0) return;
        }
    }
}

public class Container : MonoBehaviour
{
    public int m_slots = 8;
    private Inventory m_inventory;
    private void Awake() { m_inventory = new Inventory(m_slots); }
    public Inventory GetInventory() { return m_inventory; }
}
