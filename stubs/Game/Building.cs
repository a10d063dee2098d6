// Stand-in for the local player: Update reads the controls, moves and turns the body, and runs
// the hammer's building: a ghost of the selected piece where the game camera aims, placing with
// Attack, removing with Remove and rotating with the wheel, under the game's own rules (reach
// from the eyes, costs, stamina, tool wear, other players near the ghost).
using System.Collections.Generic;
using UnityEngine;

public class Player : Humanoid
{
    public enum PlacementStatus { Valid = 0, Invalid, BlockedbyPlayer, NoRayHits }

    public static Player m_localPlayer;
    public float m_maxPlaceDistance = 8f;
    public float m_placeDelay = .4f;
    public float m_removeDelay = .25f;
    public float m_stamina = 100f;
    public float m_maxStamina = 100f;
    public float m_maxCarryWeight = 300f;
    public int m_removeRayMask;
    private int m_placeRayMask;
    private GameObject m_placementGhost;
    private Piece m_placementGhostPiece;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    private float m_lastToolUseTime = -9999f;
    private float m_placePressedTime = -9999f;
    private float m_removePressedTime = -9999f;
    private bool m_blockRemove;
    private Piece m_hoveringPiece;
    private int m_placeRotation;
    private float m_staminaRegenAt;
    private readonly SEMan m_seman = new SEMan();
    private readonly List<Character> m_nearby = new List<Character>();

    protected override void Awake()
    {
        base.Awake();
        m_placeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain");
        m_removeRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
    }

    public SEMan GetSEMan() { return m_seman; }
    public float GetMaxCarryWeight() { return m_maxCarryWeight; }
    public bool HaveStamina(float amount = 0f) { return m_stamina >= amount; }
    public void UseStamina(float amount) { m_stamina = Mathf.Max(0f, m_stamina - amount); m_staminaRegenAt = Time.time + 1f; }
    public Piece GetSelectedPiece() { return InPlaceMode() ? RightItem.m_shared.m_buildPieces.GetSelectedPiece() : null; }
    public bool InPlaceMode() { return RightItem != null && RightItem.m_shared.m_buildPieces != null; }
    public PlacementStatus GetPlacementStatus() { return m_placementStatus; }
    public GameObject GetPlacementGhost() { return m_placementGhost; }

    private void Update()
    {
        if (this != m_localPlayer || IsDead()) return;
        if (Time.time >= m_staminaRegenAt) m_stamina = Mathf.Min(m_maxStamina, m_stamina + 20f * Time.deltaTime);
        bool takeInput = TakeInput();
        Vector3 move = Vector3.zero;
        if (takeInput)
        {
            move.z = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f) - ZInput.GetJoyLeftStickY();
            move.x = (ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f) + ZInput.GetJoyLeftStickX();
        }
        SetControls(move, takeInput && ZInput.GetButtonDown("Attack"), takeInput && ZInput.GetButton("Attack"), false, false,
            takeInput && ZInput.GetButtonDown("Remove"), takeInput && ZInput.GetButton("Remove"),
            takeInput && (ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump")),
            takeInput && (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")),
            takeInput && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")),
            takeInput && ZInput.GetButtonDown("AutoRun"), false);
        if (takeInput)
        {
            Vector2 look = ZInput.GetMouseDelta() * PlayerController.m_mouseSens +
                new Vector2(ZInput.GetJoyRightStickX(), ZInput.GetJoyRightStickY()) * 110f * Time.deltaTime;
            SetMouseLook(look);
        }
        Move(Time.deltaTime);
        UpdatePlacement(takeInput, Time.deltaTime);
        if (takeInput && (ZInput.GetButtonDown("GP") || ZInput.GetButtonDown("JoyGP"))) StartGuardianPower();
        if (takeInput && ZInput.GetButtonDown("Use")) Interact();
    }

    public bool TakeInput()
    {
        return !InventoryGui.IsVisible() && !Menu.IsVisible() && !Console.IsVisible() && !TextInput.IsVisible() &&
            !Minimap.IsOpen() && !(Chat.instance && Chat.instance.HasFocus());
    }

    /// <summary>
    /// Only the move direction, run, jump and auto-run arguments are used in this stub. The attack,
    /// block, crouch and dodge arguments are ignored, whereas the game's Player acts on them as
    /// well.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (autoRun) m_autoRun = !m_autoRun;
        if (movedir != Vector3.zero) m_autoRun = false;
        m_moveDir = movedir.sqrMagnitude > 1f ? movedir.normalized : movedir;
        m_run = run;
        if (jump) Jump();
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw = Mathf.Repeat(m_lookYaw + mouseLook.x, 360f);
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -80f, 80f);
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_eye.localRotation = Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public void StartGuardianPower() { Message(MessageHud.MessageType.Center, "Guardian power activated"); }

    /// <summary>Picks up the nearest item lying within two metres.</summary>
    private void Interact()
    {
        ItemDrop nearest = null;
        foreach (ItemDrop drop in Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            if (Vector3.Distance(drop.transform.position, transform.position) < 2f &&
                (!nearest || Vector3.Distance(drop.transform.position, transform.position) < Vector3.Distance(nearest.transform.position, transform.position)))
                nearest = drop;
        if (nearest) Pickup(nearest.gameObject, true, false);
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
        if (!drop || !m_inventory.AddItem(drop.m_itemData)) return false;
        Message(MessageHud.MessageType.TopLeft, "Picked up " + drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack);
        ZNetScene.instance.Destroy(go);
        return true;
    }

    private void UpdatePlacement(bool takeInput, float dt)
    {
        UpdateWearNTearHover();
        if (!InPlaceMode())
        {
            if (m_placementGhost) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (takeInput)
        {
            UpdateBuildGuiInput();
            if (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyPlace")) m_placePressedTime = Time.time;
            if (ZInput.GetButtonDown("Remove") || ZInput.GetButtonDown("JoyRemove")) m_removePressedTime = Time.time;
            if (ZInput.GetButtonUp("Remove") || ZInput.GetButtonUp("JoyRemove")) m_blockRemove = false;
            if (ZInput.GetButtonDown("Copy")) CopyPiece();
            float scroll = ZInput.GetMouseScrollWheel();
            if (scroll > 0f) m_placeRotation--;
            if (scroll < 0f) m_placeRotation++;
        }
        UpdatePlacementGhost(false);
        // A press counts for a fifth of a second, so one made just before the tool is ready still places.
        if (Time.time - m_placePressedTime < .2f && Time.time - m_lastToolUseTime > m_placeDelay)
        {
            m_placePressedTime = -9999f;
            Piece piece = GetSelectedPiece();
            if (piece) TryPlacePiece(piece);
        }
        if (Time.time - m_removePressedTime < .2f && !m_blockRemove && Time.time - m_lastToolUseTime > m_removeDelay)
        {
            m_removePressedTime = -9999f;
            if (RemovePiece()) m_lastToolUseTime = Time.time;
        }
    }

    private void UpdateBuildGuiInput()
    {
        PieceTable table = RightItem.m_shared.m_buildPieces;
        if (ZInput.GetButtonDown("PrevPiece")) table.m_selected = (table.m_selected + table.m_pieces.Count - 1) % table.m_pieces.Count;
        if (ZInput.GetButtonDown("NextPiece")) table.m_selected = (table.m_selected + 1) % table.m_pieces.Count;
    }

    private void SetupPlacementGhost(Piece selected)
    {
        if (m_placementGhost) Object.Destroy(m_placementGhost);
        // The ghost is a copy that never joins the network, sits on its own layer and takes no wear.
        ZNetView.m_forceDisableInit = true;
        try { m_placementGhost = Object.Instantiate(selected.gameObject); }
        finally { ZNetView.m_forceDisableInit = false; }
        m_placementGhost.name = selected.gameObject.name;
        m_placementGhostPiece = selected;
        foreach (Transform part in m_placementGhost.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = LayerMask.NameToLayer("ghost");
        foreach (WearNTear wear in m_placementGhost.GetComponentsInChildren<WearNTear>(true)) wear.enabled = false;
    }

    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece selected = GetSelectedPiece();
        if (!selected)
        {
            if (m_placementGhost) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
            return;
        }
        if (!m_placementGhost || m_placementGhostPiece != selected) SetupPlacementGhost(selected);
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider water, false))
        {
            m_placementGhost.SetActive(false);
            m_placementStatus = PlacementStatus.NoRayHits;
            return;
        }
        m_placementGhost.SetActive(true);
        Quaternion rotation = Quaternion.Euler(0f, 22.5f * m_placeRotation, 0f);
        m_placementGhost.transform.position = point;
        m_placementGhost.transform.rotation = rotation;
        m_placementStatus = PlacementStatus.Valid;
        if (selected.m_groundOnly && !heightmap) m_placementStatus = PlacementStatus.Invalid;
        if (CheckPlacementGhostVSPlayers()) m_placementStatus = PlacementStatus.BlockedbyPlayer;
        // Pieces snap to a half-metre grid across the ground, so neighbours line up.
        Vector3 snapped = new Vector3(Mathf.Round(point.x * 2f) * .5f, point.y, Mathf.Round(point.z * 2f) * .5f);
        m_placementGhost.transform.position = snapped;
        m_placementGhost.transform.rotation = rotation;
    }

    /// <summary>Another player standing within three metres of the ghost blocks it; only players
    /// within a few metres of this one are asked.</summary>
    public bool CheckPlacementGhostVSPlayers()
    {
        if (!m_placementGhost) return false;
        m_nearby.Clear();
        Character.GetCharactersInRange(transform.position, 5f, m_nearby);
        foreach (Character character in m_nearby)
            if (character is Player && character != this && Vector3.Distance(character.transform.position, m_placementGhost.transform.position) < 3f)
                return true;
        return false;
    }

    /// <summary>The aim of the game camera: what it hits within the 50 m ray, if that point is
    /// within reach of the eyes.</summary>
    private bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        int layerMask = m_placeRayMask;
        Transform aim = GameCamera.instance.transform;
        if (Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, layerMask) &&
            Vector3.Distance(m_eye.position, hit.point) < m_maxPlaceDistance)
        {
            point = hit.point;
            normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = null;
            return true;
        }
        point = normal = Vector3.zero;
        piece = null;
        heightmap = null;
        waterSurface = null;
        return false;
    }

    /// <summary>Places a copy of the piece where the ghost stands, if the player can pay for it.</summary>
    public bool TryPlacePiece(Piece piece)
    {
        UpdatePlacementGhost(true);
        if (m_placementStatus != PlacementStatus.Valid || !m_placementGhost || !m_placementGhost.activeSelf)
        {
            Message(MessageHud.MessageType.Center, m_placementStatus == PlacementStatus.BlockedbyPlayer ? "Blocked by a player" : "Invalid placement");
            return false;
        }
        foreach (Piece.Requirement requirement in piece.m_resources)
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.m_amount)
            {
                Message(MessageHud.MessageType.Center, "Missing requirements");
                return false;
            }
        ItemDrop.ItemData tool = RightItem;
        if (!HaveStamina(tool.m_shared.m_attack.m_attackStamina)) { Message(MessageHud.MessageType.Center, "Not enough stamina"); return false; }
        if (tool.m_shared.m_useDurability && tool.m_durability <= 0f) { Message(MessageHud.MessageType.Center, "Your tool is broken"); return false; }
        GameObject placed = Object.Instantiate(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        placed.name = piece.gameObject.name;
        foreach (Piece.Requirement requirement in piece.m_resources)
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.m_amount);
        UseStamina(tool.m_shared.m_attack.m_attackStamina);
        if (tool.m_shared.m_useDurability) tool.m_durability -= tool.m_shared.m_useDurabilityDrain;
        m_lastToolUseTime = Time.time;
        return true;
    }

    public bool RemovePiece()
    {
        Transform aim = GameCamera.instance.transform;
        if (Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, m_removeRayMask) &&
            Vector3.Distance(hit.point, m_eye.position) < m_maxPlaceDistance)
        {
            Piece piece = hit.collider.GetComponentInParent<Piece>();
            if (!piece || !piece.m_canBeRemoved) return false;
            WearNTear wear = piece.GetComponent<WearNTear>();
            if (wear) wear.Remove(false);
            else
            {
                piece.DropResources(new HitData());
                ZNetScene.instance.Destroy(piece.gameObject);
            }
            return true;
        }
        return false;
    }

    /// <summary>Selects the kind of the piece under the aim, if the hammer can build it.</summary>
    public bool CopyPiece()
    {
        Transform aim = GameCamera.instance.transform;
        if (!InPlaceMode() || !Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, m_removeRayMask)) return false;
        Piece piece = hit.collider.GetComponentInParent<Piece>();
        PieceTable table = RightItem.m_shared.m_buildPieces;
        int index = piece ? table.m_pieces.FindIndex(prefab => prefab.name == piece.gameObject.name) : -1;
        if (index < 0) return false;
        table.m_selected = index;
        return true;
    }

    public void UpdateWearNTearHover()
    {
        m_hoveringPiece = null;
        Transform aim = GameCamera.instance ? GameCamera.instance.transform : null;
        if (!aim || !InPlaceMode()) return;
        if (Physics.Raycast(aim.position, aim.forward, out RaycastHit hit, 50f, m_removeRayMask) &&
            Vector3.Distance(hit.point, m_eye.position) < m_maxPlaceDistance)
            m_hoveringPiece = hit.collider.GetComponentInParent<Piece>();
    }
}
