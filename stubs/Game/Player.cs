// Stand-in for the game's characters: a body that walks, runs, jumps and turns from its controls,
// takes damage, carries an inventory with equipment and status effects, and builds with the
// hammer (placement ghost, rays from the game camera, placing, removing and copying pieces).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    public Transform m_eye;
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 8f;
    public float m_jumpForce = 6f;
    public Action<float, Character> m_onDamaged;
    public bool m_autoRun;
    public bool m_teleporting, m_inCutscene, m_attached;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected float m_verticalSpeed;
    protected float m_lookYaw, m_lookPitch;

    protected virtual void Awake() { s_characters.Add(this); }
    private void OnDestroy() { s_characters.Remove(this); }

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (character && Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public bool IsDead() { return m_health <= 0f; }
    public bool IsTeleporting() { return m_teleporting; }
    public bool InCutscene() { return m_inCutscene; }
    public bool IsAttached() { return m_attached; }
    public object GetDoodadController() { return null; }
    public bool IsOnGround() { return transform.position.y <= GroundHeight() + .01f && m_verticalSpeed <= 0f && !IsSwimming(); }

    public bool IsSwimming()
    {
        int water = LayerMask.GetMask("Water");
        return Physics.Raycast(transform.position + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 3.5f, water, QueryTriggerInteraction.Collide) &&
            hit.point.y > transform.position.y + .5f;
    }

    public void StopMovement() { m_moveDir = Vector3.zero; m_run = false; }

    public virtual void Message(MessageHud.MessageType type, string text)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, text);
    }

    /// <summary>Damage lowers health, tells the listeners, shakes the camera, rumbles the gamepad
    /// and kills at zero.</summary>
    public void Damage(float amount)
    {
        if (IsDead() || amount <= 0f) return;
        m_health = Mathf.Max(0f, m_health - amount);
        m_onDamaged?.Invoke(amount, null);
        if (this is Player && GameCamera.instance) GameCamera.instance.AddShake(amount);
        ZInput.instance?.TriggerGamepadRumble(Mathf.Clamp01(amount / 20f));
        if (IsDead()) Message(MessageHud.MessageType.Center, "You died");
    }

    protected float GroundHeight()
    {
        int mask = LayerMask.GetMask("terrain", "piece", "Default", "static_solid");
        bool hit = Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit ground, 50f, mask);
        return hit ? ground.point.y : 0f;
    }

    /// <summary>Moves the body along the ground in the facing of its eyes; jumping leaves the ground for a moment.</summary>
    protected void Move(float dt)
    {
        if (m_autoRun && m_moveDir == Vector3.zero) m_moveDir = Vector3.forward;
        Vector3 world = Quaternion.Euler(0f, m_lookYaw, 0f) * m_moveDir;
        Vector3 position = transform.position + world * (m_run ? m_runSpeed : m_walkSpeed) * dt;
        float ground = GroundHeight();
        m_verticalSpeed -= 20f * dt;
        position.y += m_verticalSpeed * dt;
        if (position.y <= ground) { position.y = ground; m_verticalSpeed = 0f; }
        transform.position = position;
    }

    public void Jump() { if (IsOnGround()) m_verticalSpeed = m_jumpForce; }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory(32);
    protected ItemDrop.ItemData m_rightItem, m_helmetItem, m_shoulderItem;

    public ItemDrop.ItemData RightItem { get { return m_rightItem; } }
    public Inventory GetInventory() { return m_inventory; }

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !item.IsEquipable()) return false;
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Tool) { UnequipItem(m_rightItem); m_rightItem = item; }
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Helmet) { UnequipItem(m_helmetItem); m_helmetItem = item; }
        if (item.m_shared.m_itemType == ItemDrop.ItemType.Shoulder) { UnequipItem(m_shoulderItem); m_shoulderItem = item; }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        item.m_equipped = false;
    }
}

public class StatusEffect
{
    public string m_name = "";
    public GameObject[] m_startEffectInstances = new GameObject[0];
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public List<StatusEffect> GetStatusEffects() { return m_statusEffects; }
    public void AddStatusEffect(StatusEffect effect) { m_statusEffects.Add(effect); }
}
