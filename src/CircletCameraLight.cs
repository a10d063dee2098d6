/*
 * Manages two local-only visual effects for a build camera, both driven through static state that
 * persists between calls. CircletCameraLight uses reflection on the player's inventory to find an
 * equipped item whose drop prefab is named HelmetDverger. While one is found it keeps a single
 * spotlight parented to the given camera, and otherwise it destroys that light. LocalPlayerVisuals
 * hides the player's renderers and lights, plus those of status-effect instances, recording each
 * original state so a later Hide or Restore can put it back. Hide re-scans on every call and
 * restores anything it no longer finds; Stop and Restore undo everything.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimBuildCamera
{
internal static class CircletCameraLight
{
    /// <summary>
    /// The one spotlight this class owns; null or a destroyed object whenever no circlet light is
    /// showing.
    /// </summary>
    private static Light _light;
    /// <summary>
    /// _playerType and _itemType record which runtime types the cached members were resolved for,
    /// so a different type forces a fresh lookup.
    /// </summary>
    private static Type _playerType, _itemType;
    private static FieldInfo _inventory, _prefab, _equipped;
    private static MethodInfo _getItems;
    /// <summary>
    /// Set after the first caught failure so the warning is logged only once while this static
    /// state lives.
    /// </summary>
    private static bool _warned;

    /// <summary>
    /// Walks from the given type up through its base types, asking each level only for fields it
    /// declares, so private fields inherited from a base class are still found. Throws
    /// MissingFieldException when no level has the field, and Update's catch handles that.
    /// </summary>
    private static FieldInfo FindField(Type type, string name)
    {
        for (; type != null; type = type.BaseType)
        {
            FieldInfo f = type.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (f != null) return f;
        }
        throw new MissingFieldException(name);
    }

    /// <summary>
    /// Ignores surrounding whitespace and one trailing "(Clone)" suffix, which Unity appends to
    /// instantiated copies. For example, " HelmetDverger (Clone) " trims to "HelmetDverger
    /// (Clone)", loses the suffix, and TrimEnd leaves "HelmetDverger", giving true. The comparison
    /// is ordinal and case-sensitive, and null gives false.
    /// </summary>
    internal static bool IsCirclet(string prefabName)
    {
        if (prefabName == null) return false;
        prefabName = prefabName.Trim();
        if (prefabName.EndsWith("(Clone)", StringComparison.Ordinal))
            prefabName = prefabName.Substring(0, prefabName.Length - "(Clone)".Length).TrimEnd();
        return string.Equals(prefabName, "HelmetDverger", StringComparison.Ordinal);
    }

    private static bool Equipped(object player)
    {
        // A destroyed Unity object converts to false even though its C# reference is non-null, so
        // the third test rejects a player that no longer exists.
        if (player == null || !(player is UnityEngine.Object) || !(UnityEngine.Object)player) return false;
        Type t = player.GetType();
        if (_playerType != t)
        {
            _inventory = FindField(t, "m_inventory");
            // GetAllItems was resolved against the previous player's inventory type, so it is
            // cleared along with the field.
            _getItems = null;
            _playerType = t;
        }
        object inventory = _inventory.GetValue(player);
        if (inventory == null) return false;
        if (_getItems == null)
        {
            _getItems = inventory.GetType().GetMethod("GetAllItems", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (_getItems == null) throw new MissingMethodException("Inventory.GetAllItems");
        }
        // Cast to the non-generic IEnumerable so any collection type returned by GetAllItems
        // works.
        foreach (object item in (IEnumerable)_getItems.Invoke(inventory, null))
        {
            if (item == null) continue;
            if (_itemType != item.GetType())
            {
                _prefab = FindField(item.GetType(), "m_dropPrefab");
                _equipped = FindField(item.GetType(), "m_equipped");
                _itemType = item.GetType();
            }
            // Returns on the first item that is equipped and has a live prefab with the circlet
            // name. The (bool) unbox throws if m_equipped holds no bool, and that exception also
            // ends up in Update's catch.
            if ((bool)_equipped.GetValue(item) && _prefab.GetValue(item) is GameObject prefab && prefab && IsCirclet(prefab.name)) return true;
        }
        return false;
    }

    /// <summary>
    /// Any exception, from reflection or Unity, removes the light rather than leaving a half-built
    /// one.
    /// </summary>
    internal static void Update(object player, Camera camera)
    {
        try
        {
            // With no camera or no circlet equipped, any existing light is destroyed.
            if (!camera || !Equipped(player)) { Stop(); return; }
            // Also true when _light refers to a destroyed object, so a light destroyed elsewhere
            // is rebuilt.
            bool created = !_light;
            if (created)
            {
                var go = new GameObject("BuildCamera_CircletLight");
                // DontSave keeps the helper object out of saved scenes and away from unused-asset
                // unloading.
                go.hideFlags = HideFlags.DontSave;
                // The object stays inactive while every setting and the parent are applied, and is
                // switched on only at the end.
                go.SetActive(false);
                _light = go.AddComponent<Light>();
                _light.type = LightType.Spot;
                _light.range = 35f;
                _light.spotAngle = 100f;
                _light.intensity = 1.5f;
                _light.color = new Color(1f, .95f, .85f);
                _light.shadows = LightShadows.Soft;
                _light.renderMode = LightRenderMode.ForcePixel;
                // With worldPositionStays false and a zero local pose, the light sits at the
                // camera origin, points along its forward axis and moves with it.
                _light.transform.SetParent(camera.transform, false);
                _light.transform.localPosition = Vector3.zero;
                _light.transform.localRotation = Quaternion.identity;
                _light.cullingMask = camera.cullingMask;
                go.SetActive(true);
                Debug.Log("Build Camera circlet light: camera spotlight activated (local only).");
            }
            // Handles a different camera being passed on a later call by moving the existing light
            // under it.
            if (_light.transform.parent != camera.transform)
            {
                _light.transform.SetParent(camera.transform, false);
                _light.transform.localPosition = Vector3.zero;
                _light.transform.localRotation = Quaternion.identity;
            }
            // Keep the camera-owned light's culling mask in sync with the camera.
            _light.cullingMask = camera.cullingMask;
        }
        catch (Exception ex)
        {
            Stop();
            if (!_warned) { _warned = true; Debug.LogWarning("Build Camera circlet light unavailable: " + ex.Message); }
        }
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame, so disabling first stops the light at once.
    /// Clearing the field makes repeated calls harmless.
    /// </summary>
    internal static void Stop()
    {
        if (_light)
        {
            _light.enabled = false;
            UnityEngine.Object.Destroy(_light.gameObject);
        }
        _light = null;
    }
}

/// <summary>
/// Hides the local player's own renderers and lights while remembering how each one was before.
/// </summary>
internal static class LocalPlayerVisuals
{
    /// <summary>
    /// Original forceRenderingOff per hidden renderer. It is recorded only the first time a
    /// renderer is seen, so later scans never store the hidden value as the original.
    /// </summary>
    private static readonly Dictionary<Renderer, bool> Renderers = new Dictionary<Renderer, bool>();
    private static readonly Dictionary<Light, bool> Lights = new Dictionary<Light, bool>();
    /// <summary>
    /// Objects found by the current Hide call; tracked objects missing from these sets are
    /// restored.
    /// </summary>
    private static readonly HashSet<Renderer> SeenRenderers = new HashSet<Renderer>();
    private static readonly HashSet<Light> SeenLights = new HashSet<Light>();
    /// <summary>
    /// Reused buffers for GetComponentsInChildren, refilled on each Scan.
    /// </summary>
    private static readonly List<Renderer> RendererScan = new List<Renderer>();
    private static readonly List<Light> LightScan = new List<Light>();
    /// <summary>
    /// Keys to drop are collected here and removed after the loop, because removing from a
    /// Dictionary during enumeration throws.
    /// </summary>
    private static readonly List<Renderer> RetiredRenderers = new List<Renderer>();
    private static readonly List<Light> RetiredLights = new List<Light>();
    /// <summary>
    /// Per effect type, the m_startEffectInstances field, or null when no level has it, so the
    /// base-type walk runs once per type.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo> EffectFields = new Dictionary<Type, FieldInfo>();
    /// <summary>
    /// The component whose objects are currently hidden; switching to another owner restores the
    /// old one first.
    /// </summary>
    private static Component _owner;
    private static bool _warned;
    internal static int RendererCount { get { return Renderers.Count; } }

    /// <summary>
    /// Includes inactive children. Anything under the camera transform, such as the circlet
    /// spotlight, is skipped so it keeps rendering.
    /// </summary>
    private static void Scan(GameObject root, Camera camera)
    {
        if (!root) return;
        RendererScan.Clear();
        LightScan.Clear();
        root.GetComponentsInChildren(true, RendererScan);
        root.GetComponentsInChildren(true, LightScan);
        foreach (Renderer renderer in RendererScan)
        {
            if (!renderer || (camera && renderer.transform.IsChildOf(camera.transform))) continue;
            SeenRenderers.Add(renderer);
            // An object already tracked keeps its first recorded value; the flag is then forced
            // off every time.
            if (!Renderers.ContainsKey(renderer)) Renderers.Add(renderer, renderer.forceRenderingOff);
            renderer.forceRenderingOff = true;
        }
        foreach (Light light in LightScan)
        {
            if (!light || (camera && light.transform.IsChildOf(camera.transform))) continue;
            SeenLights.Add(light);
            if (!Lights.ContainsKey(light)) Lights.Add(light, light.enabled);
            light.enabled = false;
        }
    }

    /// <summary>
    /// The order matters: clear the seen sets, scan the player, scan status-effect instances, then
    /// restore and drop whatever was tracked but not seen. A null, non-Component or destroyed
    /// player restores everything.
    /// </summary>
    internal static void Hide(object player, Camera camera)
    {
        Component owner = player as Component;
        if (!owner) { Restore(); return; }
        if (_owner != owner) { Restore(); _owner = owner; }
        SeenRenderers.Clear();
        SeenLights.Clear();
        Scan(owner.gameObject, camera);
        try
        {
            // GetSEMan and GetStatusEffects are looked up by reflection; if either is absent, only
            // the player hierarchy is hidden.
            MethodInfo getSeman = owner.GetType().GetMethod("GetSEMan", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (getSeman != null)
            {
                object seman = getSeman.Invoke(owner, null);
                MethodInfo getEffects = seman == null ? null : seman.GetType().GetMethod("GetStatusEffects", Type.EmptyTypes);
                if (getEffects != null)
                    foreach (object effect in (IEnumerable)getEffects.Invoke(seman, null))
                    {
                        if (effect == null) continue;
                        // The field lookup is cached once per status effect type.
                        Type effectType = effect.GetType();
                        FieldInfo spawn;
                        if (!EffectFields.TryGetValue(effectType, out spawn))
                        {
                            // Stops at the first type in the chain that declares the field.
                            for (Type t = effectType; t != null && spawn == null; t = t.BaseType)
                                spawn = t.GetField("m_startEffectInstances", BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            EffectFields.Add(effectType, spawn);
                        }
                        // Entries that are not GameObjects become null, and Scan returns at once
                        // for them.
                        IEnumerable effects = spawn == null ? null : spawn.GetValue(effect) as IEnumerable;
                        if (effects != null)
                            foreach (object item in effects) Scan(item as GameObject, camera);
                    }
            }
        }
        catch (Exception ex) { if (!_warned) { _warned = true; Debug.LogWarning("Build Camera effect visibility: " + ex.Message); } }
        RetiredRenderers.Clear();
        RetiredLights.Clear();
        // For example, a renderer hidden last call on an effect that has since ended is not seen
        // now. Its original flag is put back and it stops being tracked. Destroyed keys are simply
        // dropped.
        foreach (KeyValuePair<Renderer, bool> pair in Renderers)
            if (!pair.Key || !SeenRenderers.Contains(pair.Key))
            {
                if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
                RetiredRenderers.Add(pair.Key);
            }
        foreach (KeyValuePair<Light, bool> pair in Lights)
            if (!pair.Key || !SeenLights.Contains(pair.Key))
            {
                if (pair.Key) pair.Key.enabled = pair.Value;
                RetiredLights.Add(pair.Key);
            }
        foreach (Renderer retired in RetiredRenderers) Renderers.Remove(retired);
        foreach (Light retired in RetiredLights) Lights.Remove(retired);
    }

    /// <summary>
    /// Puts every tracked original back, skipping destroyed objects, and clears all state so the
    /// next Hide starts fresh.
    /// </summary>
    internal static void Restore()
    {
        foreach (KeyValuePair<Renderer, bool> pair in Renderers)
            if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        foreach (KeyValuePair<Light, bool> pair in Lights)
            if (pair.Key) pair.Key.enabled = pair.Value;
        Renderers.Clear();
        Lights.Clear();
        SeenRenderers.Clear();
        SeenLights.Clear();
        RendererScan.Clear();
        LightScan.Clear();
        RetiredRenderers.Clear();
        RetiredLights.Clear();
        _owner = null;
    }
}
}
