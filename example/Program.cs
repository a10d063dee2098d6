// The example host: starts the stand-in game world, loads the plugin from its file as BepInEx
// would, then runs frames from commands typed one a line and prints what the player sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Host keeps one world and the plugins loaded into it, and every command it runs moves that same
/// world forward, so the commands act one after another on shared state.
/// </summary>
public sealed class Host
{
    public readonly World World;
    public readonly List<BaseUnityPlugin> Plugins;

    public Host(string configPath)
    {
        // This must be set before the plugins are loaded, because each plugin's constructor reads
        // Paths.ConfigPath to place its .cfg file.
        Paths.ConfigPath = configPath;
        World = World.Create();
        // The plugin assembly is read from the folder of the running program. Chainloader adds
        // each plugin type as a component and logs any that fails to construct, so a failed plugin
        // is left out of this list rather than stopping the host.
        Plugins = Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValheimBuildCamera.dll")));
        // One frame runs before any command is read, so the first command starts from a world that
        // has already been updated once.
        Engine.RunFrame();
    }

    private static void Write(string text) { System.Console.WriteLine(text); }

    /// <summary>Runs frames with the given keys and gamepad controls held, the mouse moved by
    /// the delta each frame and the stick pushed.</summary>
    public void Frames(int count, IEnumerable<string> held, Vector2 mouse = default(Vector2), string stick = null, Vector2 push = default(Vector2))
    {
        var keys = new List<KeyCode>();
        var pad = new List<string>();
        foreach (string name in held)
        {
            // A name starting with "pad." is a gamepad control with the prefix cut off, so
            // "pad.buttonSouth" holds "buttonSouth". Any other name must be a KeyCode, matched
            // without regard to case. An unknown key name throws ArgumentException, which Execute
            // reports as not understood.
            if (name.StartsWith("pad.", StringComparison.OrdinalIgnoreCase)) pad.Add(name.Substring(4));
            else keys.Add((KeyCode)Enum.Parse(typeof(KeyCode), name, true));
        }
        // The held controls and the mouse delta are applied again on every frame, so "mouse 5 0 3"
        // turns by the same delta three times, 15 in all.
        for (int frame = 0; frame < count; frame++)
        {
            UnityEngine.Input.SetHeld(keys);
            Gamepad.current.SetHeld(pad);
            if (stick != null) (stick == "left" ? Gamepad.current.leftStick : Gamepad.current.rightStick).value = push;
            UnityEngine.Input.MoveMouse(mouse);
            Engine.RunFrame();
        }
        // Everything is released after the last frame, so the next command starts with no key,
        // button or stick held.
        UnityEngine.Input.SetHeld(new KeyCode[0]);
        Gamepad.current.SetHeld(new string[0]);
        Gamepad.current.leftStick.value = Gamepad.current.rightStick.value = Vector2.zero;
    }

    /// <summary>
    /// The invariant culture makes "0.5" parse the same on any machine. Frame counts also pass
    /// through here and are truncated, so "2.9" gives 2 frames.
    /// </summary>
    private static float Number(string text) { return float.Parse(text, CultureInfo.InvariantCulture); }

    /// <summary>Carries out one typed command; false when it was not understood.</summary>
    public bool Execute(string line)
    {
        string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // Blank lines and lines starting with "#" are accepted and do nothing, so a command script
        // can hold notes.
        if (words.Length == 0 || words[0].StartsWith("#")) return true;
        string[] rest = words.Skip(1).ToArray();
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                // For example "hold 10 W LeftShift" holds both keys for 10 frames.
                case "hold": Frames((int)Number(rest[0]), rest.Skip(1)); return true;
                case "wait": Frames((int)Number(rest[0]), new string[0]); return true;
                // The form is "mouse dx dy [frames]", with one frame when the count is left out.
                case "mouse": Frames(rest.Length > 2 ? (int)Number(rest[2]) : 1, new string[0], new Vector2(Number(rest[0]), Number(rest[1]))); return true;
                // The form is "stick side x y [frames]". Only the word "left" selects the left
                // stick, and any other word selects the right one.
                case "stick": Frames(rest.Length > 3 ? (int)Number(rest[3]) : 1, new string[0], default(Vector2), rest[0], new Vector2(Number(rest[1]), Number(rest[2]))); return true;
                case "wheel": UnityEngine.Input.Scroll(Number(rest[0])); Frames(1, new string[0]); return true;
                case "click": GUI.QueueClick(Number(rest[0]), Number(rest[1])); Frames(1, new string[0]); return true;
                // A frame runs first, so what is printed reflects every command given before this
                // one.
                case "look": Frames(1, new string[0]); Look(); return true;
                // This command, select, equip and unequip change the world without running a
                // frame. Their effect is seen only after the next command that runs frames.
                case "damage": World.Player.Damage(Number(rest[0])); return true;
                case "select": if (!World.Select(rest[0])) Write("No piece " + rest[0]); return true;
                case "equip":
                case "unequip":
                    ItemDrop.ItemData item = World.Carried(rest[0]);
                    if (item == null) Write("Not carried: " + rest[0]);
                    else if (words[0].ToLowerInvariant() == "equip") World.Player.EquipItem(item);
                    else World.Player.UnequipItem(item);
                    return true;
                // Any other line is read entirely as names to hold for one frame, its first word
                // included, so a line of just "W" presses W once.
                default: Frames(1, words); return true;
            }
        }
        catch (Exception error) when (error is ArgumentException || error is FormatException || error is IndexOutOfRangeException)
        {
            // A missing argument shows up here as IndexOutOfRangeException, a bad number as
            // FormatException, and an unknown key as ArgumentException.
            Write("Not understood: " + line + " (" + error.Message + ")");
            return false;
        }
    }

    private static string Pose(Transform transform)
    {
        Vector3 angles = transform.eulerAngles;
        // Yaw is printed as Unity gives it, from 0 to 360. Pitch goes through DeltaAngle so that
        // it falls between -180 and 180; for example, an eulerAngles.x of 350 prints as -10.0.
        return transform.position + " yaw " + angles.y.ToString("F1", CultureInfo.InvariantCulture) + " pitch " +
            Mathf.DeltaAngle(0f, angles.x).ToString("F1", CultureInfo.InvariantCulture);
    }

    /// <summary>Prints what the player sees in the frame just run.</summary>
    public void Look()
    {
        Player player = World.Player;
        Camera camera = World.Camera.GetComponent<Camera>();
        Write("Camera: " + Pose(camera.transform) + "; FOV " + camera.fieldOfView + "; near clip " + camera.nearClipPlane);
        Write("Body: " + Pose(player.transform) + "; health " + player.m_health + "; stamina " + Mathf.Round(player.m_stamina) +
            (player.IsOnGround() ? "; on the ground" : "; in the air") + (player.IsSwimming() ? "; swimming" : ""));
        Write("Build reach: " + player.m_maxPlaceDistance + " m; tool: " + (player.RightItem != null ? player.RightItem.m_shared.m_name : "none") +
            "; selected piece: " + (player.GetSelectedPiece() ? player.GetSelectedPiece().name : "none"));
        GameObject ghost = player.GetPlacementGhost();
        // The ghost is reported only while it exists and is active in the hierarchy. Otherwise the
        // line reads "none".
        Write("Ghost: " + (ghost && ghost.activeInHierarchy ? ghost.name + " at " + ghost.transform.position + ", " + player.GetPlacementStatus() : "none"));
        foreach (string text in Engine.Frame.Texts) Write("Screen: " + text);
        foreach (string mesh in Engine.Frame.Meshes) Write("Drawn: " + mesh);
        // The ghost is left out because it is a copy of a piece and carries a Piece component
        // itself.
        foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.gameObject != ghost))
            Write("Piece: " + piece.m_name + " at " + piece.transform.position + ", support " + Mathf.Round(piece.GetComponent<WearNTear>().GetSupport()));
        foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
            Write("On the ground: " + drop.m_itemData.m_shared.m_name + " x" + drop.m_itemData.m_stack + " at " + drop.transform.position);
        Inventory inventory = player.GetInventory();
        Write("Inventory: " + string.Join(", ", inventory.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack + (i.m_equipped ? " (equipped)" : ""))) +
            "; weight " + inventory.GetTotalWeight() + " / " + player.GetMaxCarryWeight());
        // These are the renderers the main camera drew in the last frame. When the camera has no
        // entry, an empty list is used, so every visual below is reported as not drawn.
        List<Renderer> drawn = Engine.Frame.Drawn.TryGetValue(camera, out List<Renderer> list) ? list : new List<Renderer>();
        // The player's own renderers, inactive ones included, are listed together with those under
        // each status effect's start instances, so visuals attached by effects are checked as
        // well.
        foreach (Renderer renderer in player.GetComponentsInChildren<Renderer>(true).Concat(player.GetSEMan().GetStatusEffects().SelectMany(e => e.m_startEffectInstances).SelectMany(o => o.GetComponentsInChildren<Renderer>(true))))
            Write("Own visual: " + renderer.name + (drawn.Contains(renderer) ? " drawn" : " not drawn"));
        foreach (Light light in player.GetComponentsInChildren<Light>(true)) Write("Own light: " + light.name + (light.isActiveAndEnabled ? " shining" : " off"));
        foreach (Light light in camera.GetComponentsInChildren<Light>(true).Where(l => l.isActiveAndEnabled))
            Write("Light on the camera: " + light.name + " (" + light.type + ", range " + light.range + ")");
        // Particle renderers under the player and the one named vfx_Rested are skipped, so this
        // lists only mist in the world.
        foreach (ParticleSystemRenderer mist in UnityEngine.Object.FindObjectsByType<ParticleSystemRenderer>(FindObjectsSortMode.None).Where(r => !r.transform.IsChildOf(player.transform) && r.name != "vfx_Rested"))
            Write("Mist: " + mist.name + (drawn.Contains(mist) ? " drawn" : " not drawn") + " by the main camera");
        EnvMan env = EnvMan.instance;
        Write("Environment: " + env.m_appliedEnvironment + "; fog " + env.m_appliedFog.ToString("F3", CultureInfo.InvariantCulture) +
            "; sun at " + env.m_sunAngle.ToString("F0", CultureInfo.InvariantCulture) + " degrees");
        // The hotbar index starts at zero, so one is added to print slot numbers starting at 1.
        Write("Hotbar slot: " + (Hud.instance.GetComponentInChildren<HotkeyBar>().m_selected + 1) + "; rumble " + ZInput.instance.m_rumble +
            "; shake " + World.Camera.ShakeIntensity + (InventoryGui.IsVisible() ? "; inventory open" : "") + (Menu.IsVisible() ? "; game menu open" : ""));
    }

    public static void Main(string[] args)
    {
        var host = new Host(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"));
        string line;
        // Reading stops at the end of input or at a line that is exactly "quit" once trimmed. A
        // line that is not understood is reported by Execute, and the loop goes on.
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit") break;
            host.Execute(line);
        }
    }
}
