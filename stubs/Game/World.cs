// Stand-in for the game's world and assets, shared by the example host and the tests: flat
// terrain with a pond, the local player with a hammer, wood, a Dverger circlet, a feather cape, a
// torch light and a status effect; a small structure 5 m ahead (a floor, a wall on it and a beam
// held only by the wall); another player about 40 m away; mist; weather; the HUD and menus.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class World
{
    public Player Player;
    public Player OtherPlayer;
    public GameCamera Camera;
    public readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    /// <summary>Prefabs are assets: kept out of the scene until copied with Instantiate.</summary>
    private GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        // Unity has no run-time call that turns an object built with new GameObject into an asset;
        // there such an object joins the active scene and its components take part in each frame
        // like any other.
        Engine.MakeAsset(prefab);
        foreach (Type type in components) prefab.AddComponent(type);
        Prefabs[name] = prefab;
        return prefab;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 localPosition, params Type[] components)
    {
        var child = new GameObject(name, components);
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        child.layer = parent.layer;
        return child;
    }

    private static Mesh Box(string name, Vector3 center, Vector3 size) { return new Mesh { name = name, bounds = new Bounds(center, size) }; }

    private GameObject Item(string name, ItemDrop.ItemType type, float weight, int maxStack)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(ItemDrop), typeof(BoxCollider));
        prefab.layer = LayerMask.NameToLayer("item");
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
        data.m_shared.m_name = name;
        data.m_shared.m_itemType = type;
        data.m_shared.m_weight = weight;
        data.m_shared.m_maxStackSize = maxStack;
        data.m_dropPrefab = prefab;
        return prefab;
    }

    private GameObject PiecePrefab(string name, string title, Vector3 size, Vector3 center, int wood, bool lod, params Vector3[] snapPoints)
    {
        GameObject prefab = Prefab(name, typeof(ZNetView), typeof(Piece), typeof(WearNTear), typeof(BoxCollider));
        prefab.layer = LayerMask.NameToLayer("piece");
        var collider = prefab.GetComponent<BoxCollider>();
        collider.center = center;
        collider.size = size;
        var piece = prefab.GetComponent<Piece>();
        piece.m_name = title;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = Prefabs["Wood"].GetComponent<ItemDrop>(), m_amount = wood } };
        piece.m_destroyedLootPrefab = Prefabs["Loot"];
        GameObject model = Child(prefab, "model", Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
        model.GetComponent<MeshFilter>().sharedMesh = Box(name, center, size);
        model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece")) { name = "wood" };
        if (lod)
        {
            // A lower-detail copy that only the LOD group knows, as the game's larger pieces have.
            GameObject far = Child(prefab, "model_lod1", Vector3.zero, typeof(MeshFilter), typeof(MeshRenderer));
            far.GetComponent<MeshFilter>().sharedMesh = Box(name + "_lod1", center, size * 1.1f);
            far.GetComponent<MeshRenderer>().sharedMaterial = model.GetComponent<MeshRenderer>().sharedMaterial;
            prefab.AddComponent<LODGroup>().SetLODs(new[] { new LOD(.5f, new Renderer[] { model.GetComponent<MeshRenderer>() }), new LOD(.1f, new Renderer[] { far.GetComponent<MeshRenderer>() }) });
        }
        foreach (Vector3 point in snapPoints) Child(prefab, "_snappoint", point).tag = "snappoint";
        return prefab;
    }

    private static GameObject Place(GameObject prefab, Vector3 position, Quaternion rotation)
    {
        GameObject placed = UnityEngine.Object.Instantiate(prefab, position, rotation);
        placed.name = prefab.name;
        return placed;
    }

    private static ItemDrop.ItemData Carry(Player player, GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_stack = stack;
        player.GetInventory().AddItem(item);
        return player.GetInventory().GetAllItems().Last(i => i.m_shared.m_name == item.m_shared.m_name);
    }

    private static Player MakePlayer(string name, Vector3 position)
    {
        var body = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
        body.transform.position = position;
        var capsule = body.AddComponent<CapsuleCollider>();
        capsule.center = Vector3.up;
        var player = body.AddComponent<Player>();
        player.m_eye = Child(body, "EyePos", Vector3.up * 1.6f).transform;
        Child(body, "Body", Vector3.zero, typeof(SkinnedMeshRenderer));
        return player;
    }

    public static World Create()
    {
        var world = new World();
        ZInput.instance = new ZInput();
        Gamepad();
        new GameObject("_GameMain", typeof(Game), typeof(ZNet), typeof(ZNetScene));

        world.Item("Wood", ItemDrop.ItemType.Material, 2f, 50);
        world.Item("IronOre", ItemDrop.ItemType.Material, 10f, 30);
        world.Item("HelmetDverger", ItemDrop.ItemType.Helmet, 1f, 1);
        world.Item("CapeFeather", ItemDrop.ItemType.Shoulder, 4f, 1);
        GameObject hammer = world.Item("Hammer", ItemDrop.ItemType.Tool, 2f, 1);
        world.Prefab("Loot", typeof(ZNetView), typeof(Container));
        world.PiecePrefab("wood_floor", "Wood floor", new Vector3(2f, .2f, 2f), new Vector3(0f, .1f, 0f), 2, true,
            new Vector3(-1f, 0f, -1f), new Vector3(1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f));
        world.PiecePrefab("wood_wall", "Wood wall", new Vector3(2f, 2f, .2f), new Vector3(0f, 1f, 0f), 2, false,
            new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(-1f, 2f, 0f), new Vector3(1f, 2f, 0f));
        world.PiecePrefab("wood_beam", "Wood beam", new Vector3(.2f, .2f, 2f), new Vector3(0f, .1f, 1f), 1, false,
            new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 2f));
        ItemDrop.SharedData tool = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        tool.m_useDurability = true;
        tool.m_attack.m_attackStamina = 5f;
        tool.m_buildPieces = world.Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        tool.m_buildPieces.m_pieces.AddRange(new[] { world.Prefabs["wood_floor"], world.Prefabs["wood_wall"], world.Prefabs["wood_beam"] });

        var terrain = new GameObject("Terrain", typeof(BoxCollider), typeof(Heightmap)) { layer = LayerMask.NameToLayer("terrain") };
        terrain.GetComponent<BoxCollider>().center = new Vector3(0f, -.5f, 0f);
        terrain.GetComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        var pond = new GameObject("Pond", typeof(BoxCollider)) { layer = LayerMask.NameToLayer("Water") };
        pond.transform.position = new Vector3(-20f, 0f, 0f);
        pond.GetComponent<BoxCollider>().isTrigger = true;
        pond.GetComponent<BoxCollider>().center = new Vector3(0f, 0f, 0f);
        pond.GetComponent<BoxCollider>().size = new Vector3(10f, 2.4f, 10f);

        GameObject cameraObject = new GameObject("Main Camera", typeof(Camera), typeof(GameCamera), typeof(CameraEffects), typeof(AudioMan)) { tag = "MainCamera" };
        world.Camera = cameraObject.GetComponent<GameCamera>();
        GameObject sky = Child(cameraObject, "Sky Camera", Vector3.zero, typeof(Camera));
        sky.GetComponent<Camera>().depth = -1f;
        sky.GetComponent<Camera>().cullingMask = 1 << LayerMask.NameToLayer("skybox");
        world.Camera.m_skyCamera = sky.GetComponent<Camera>();

        // The HUD and menus are up before the player arrives, so they update before the player does.
        MakeHud();
        Player player = world.Player = MakePlayer("Player", Vector3.zero);
        Player.m_localPlayer = player;
        Child(player.gameObject, "Torch light", new Vector3(.3f, 1.2f, .3f), typeof(Light));
        var rested = new GameObject("vfx_Rested", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        player.GetSEMan().AddStatusEffect(new StatusEffect { m_name = "Rested", m_startEffectInstances = new[] { rested } });
        player.EquipItem(Carry(player, hammer, 1));
        Carry(player, world.Prefabs["Wood"], 30);
        Carry(player, world.Prefabs["HelmetDverger"], 1);
        Carry(player, world.Prefabs["CapeFeather"], 1);
        Place(world.Prefabs["IronOre"], new Vector3(-1f, 0f, 0f), Quaternion.identity).GetComponent<ItemDrop>().SetStack(30);
        world.OtherPlayer = MakePlayer("Another player", new Vector3(20f, 0f, 35f));

        Place(world.Prefabs["wood_floor"], new Vector3(0f, 0f, 4f), Quaternion.identity);
        Place(world.Prefabs["wood_wall"], new Vector3(0f, .2f, 5f), Quaternion.identity);
        Place(world.Prefabs["wood_beam"], new Vector3(0f, 2.2f, 5f), Quaternion.identity);

        GameObject mist = new GameObject("Mist (particles)", typeof(ParticleSystem), typeof(ParticleSystemRenderer), typeof(ParticleMist));
        mist.GetComponent<ParticleMist>().m_ps = mist.GetComponent<ParticleSystem>();
        GameObject emitter = new GameObject("Mist emitter", typeof(MistEmitter));
        emitter.transform.position = new Vector3(12f, 0f, 12f);
        emitter.GetComponent<MistEmitter>().m_psystem = Child(emitter, "mist", Vector3.zero, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystem>();
        GameObject fog = new GameObject("Distant fog", typeof(DistantFogEmitter));
        fog.GetComponent<DistantFogEmitter>().m_psystems = new[] { Child(fog, "fog", Vector3.forward * 60f, typeof(ParticleSystem), typeof(ParticleSystemRenderer)).GetComponent<ParticleSystem>() };

        var environment = new GameObject("_Environment", typeof(EnvMan)).GetComponent<EnvMan>();
        environment.m_environments.Add(new EnvSetup { m_name = "Clear", m_fogDensityDay = .001f, m_fogDensityNight = .006f, m_fogDensityMorning = .004f, m_fogDensityEvening = .004f, m_rainCloudAlpha = .1f });
        environment.m_environments.Add(new EnvSetup { m_name = "Misty", m_fogDensityDay = .04f, m_fogDensityNight = .06f, m_fogDensityMorning = .05f, m_fogDensityEvening = .05f, m_rainCloudAlpha = .6f, m_psystems = new[] { mist } });
        environment.m_currentEnvironment = "Misty";
        return world;
    }

    /// <summary>
    /// This stub lets the current gamepad be assigned directly; in Unity's Input System the current
    /// gamepad is read-only outside the system and changes as devices are added, for instance
    /// through InputSystem.AddDevice.
    /// </summary>
    private static void Gamepad() { UnityEngine.InputSystem.Gamepad.current = new UnityEngine.InputSystem.Gamepad(); }

    private static RectTransform Rect(GameObject parent, string name, Vector2 anchor, Vector2 position, Vector2 size, params Type[] components)
    {
        var node = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
        var rect = (RectTransform)node.transform;
        rect.SetParent(parent.transform, false);
        rect.anchorMin = rect.anchorMax = anchor;
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static void MakeHud()
    {
        var hud = new GameObject("Hud", typeof(RectTransform), typeof(Canvas), typeof(Hud));
        ((RectTransform)hud.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        // The quick slots run along the top left of the screen, as the game's do.
        RectTransform bar = Rect(hud, "HotkeyBar", new Vector2(0f, 1f), new Vector2(20f, -20f), new Vector2(600f, 70f), typeof(HotkeyBar));
        for (int slot = 0; slot < 8; slot++) Rect(bar.gameObject, "slot" + (slot + 1), new Vector2(0f, 1f), new Vector2(slot * 75f, 0f), new Vector2(70f, 70f), typeof(Image));

        var inventory = new GameObject("InventoryGui", typeof(RectTransform), typeof(Canvas), typeof(InventoryGui));
        ((RectTransform)inventory.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
        RectTransform panel = Rect(inventory, "Container panel", new Vector2(.5f, .5f), Vector2.zero, new Vector2(600f, 400f), typeof(Image));
        panel.gameObject.SetActive(false);
        RectTransform takeAll = Rect(panel.gameObject, "TakeAll", new Vector2(0f, 0f), new Vector2(20f, 60f), new Vector2(160f, 40f), typeof(Image), typeof(Button));
        // This stub accepts a sprite made with new and given only a name, with no texture; Unity's
        // Sprite has no public constructor and is made with Sprite.Create from a texture.
        takeAll.GetComponent<Image>().sprite = new Sprite { name = "button" };
        var label = Rect(takeAll.gameObject, "Text", new Vector2(0f, 1f), Vector2.zero, new Vector2(160f, 40f), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.text = "Take all";
        label.font = new TMP_FontAsset { name = "Norse" };
        inventory.GetComponent<InventoryGui>().m_takeAllButton = takeAll.GetComponent<Button>();

        new GameObject("MessageHud", typeof(MessageHud));
        new GameObject("Menu", typeof(Menu));
        new GameObject("Chat", typeof(Chat));
        new GameObject("TextViewer", typeof(TextViewer));
        EventSystem.current = new GameObject("EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();
    }

    /// <summary>Finds a carried item by its prefab name, as the host's equip commands name it.</summary>
    public ItemDrop.ItemData Carried(string name)
    {
        return Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && string.Equals(i.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Chooses the hammer's piece by prefab name; false if the hammer has no such piece.</summary>
    public bool Select(string piece)
    {
        PieceTable table = Prefabs["Hammer"].GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
        int index = table.m_pieces.FindIndex(p => string.Equals(p.name, piece, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) table.m_selected = index;
        return index >= 0;
    }
}
