/*
 * Hides a ParticleMist system's renderer while the build camera is active and the local player has
 * an item equipped whose drop prefab is named CapeFeather. The ParticleMist.Update prefix always
 * lets the original run; it tracks the current particle system, asks ShouldHide at a
 * quarter-second polling rate, and toggles forceRenderingOff through SetHidden. SetHidden saves
 * the renderer's prior value on the first hide and restores it on unhide. Reflected fields are
 * resolved for each runtime type and resolved again when that type changes. Stopping the camera,
 * or any exception in the prefix, unhides the renderer.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ValheimBuildCamera
{
    internal static class FeatherCapeMist
    {
        private static FieldInfo inventoryField, prefabField, equippedField, mistParticleField;
        private static MethodInfo getItems;
        private static Type playerType, itemType;
        private static ParticleSystem mistParticles;
        private static bool hidden;
        private static Renderer mistRenderer;
        private static bool previousForceOff, warned;
        private static Player cachedPlayer;
        private static float nextEquipmentCheck;
        private static bool cachedEquipped;

        /// <summary>
        /// Walks from the given type up through its base types with DeclaredOnly, so a private
        /// field declared on a base class is still found; a missing field throws, and the Update
        /// prefix catches that.
        /// </summary>
        private static FieldInfo FindField(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                var field = type.GetField(name,
                    BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return field;
            }

            throw new MissingFieldException(name);
        }

        private static bool Equipped(object player)
        {
            // Valheim recycles Player MonoBehaviours when switching characters.
            // Keep the reflected accessors scoped to the object being observed.
            if (player == null || !(player is UnityEngine.Object unity) || !unity) return false;
            var playerCandidateType = player.GetType();
            if (playerType != playerCandidateType)
            {
                inventoryField = FindField(playerCandidateType, "m_inventory");
                getItems = null;
                playerType = playerCandidateType;
            }
            var inventory = inventoryField.GetValue(player);
            if (inventory == null) return false;
            // GetAllItems is resolved once against the inventory's runtime type and reset whenever
            // the player type changes; if it is absent, the player counts as not equipped.
            if (getItems == null)
                getItems = inventory.GetType().GetMethod("GetAllItems",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (getItems == null) return false;

            foreach (var item in (System.Collections.IEnumerable)getItems.Invoke(inventory, null))
            {
                if (item == null) continue;
                var itemCandidateType = item.GetType();
                // Item fields are resolved again only when an item of a different runtime type
                // appears.
                if (itemType != itemCandidateType)
                {
                    prefabField = FindField(itemCandidateType, "m_dropPrefab");
                    equippedField = FindField(itemCandidateType, "m_equipped");
                    itemType = itemCandidateType;
                }
                if (!(bool)equippedField.GetValue(item)) continue;

                var prefab = prefabField.GetValue(item) as GameObject;
                // The name is compared after removing "(Clone)" and surrounding spaces, so
                // "CapeFeather(Clone)" matches; the comparison is ordinal and case-sensitive.
                if (prefab && string.Equals(prefab.name.Trim().Replace("(Clone)", "").Trim(), "CapeFeather",
                    StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        private static void SetHidden(bool value)
        {
            // Hiding needs a particle system, but unhiding goes ahead without one so a stored
            // renderer can still be restored.
            if (!mistParticles && value) return;
            // Only the first hide reads the renderer and its current forceRenderingOff, so
            // repeated hides keep the originally saved value.
            if (value && !hidden)
            {
                mistRenderer = mistParticles.GetComponent<ParticleSystemRenderer>();
                if (!mistRenderer) return;
                previousForceOff = mistRenderer.forceRenderingOff;
            }
            if (mistRenderer)
                // Never restore visible particles while another pause owner
                // still needs them hidden; exit clears the full dependency set.
                mistRenderer.forceRenderingOff = value || previousForceOff;
            hidden = value;
        }

        private static bool ShouldHide()
        {
            if (!BuildCamera.Instance || !BuildCamera.Instance.Active || !Player.m_localPlayer) return false;
            // Poll equipment at interaction cadence, not every frame.
            if (cachedPlayer != Player.m_localPlayer || Time.unscaledTime >= nextEquipmentCheck)
            {
                cachedPlayer = Player.m_localPlayer;
                cachedEquipped = Equipped(cachedPlayer);
                nextEquipmentCheck = Time.unscaledTime + .25f;
            }
            return cachedEquipped;
        }

        internal static void Clear()
        {
            // Restores the renderer before the references are dropped.
            if (hidden) SetHidden(false);
            mistParticles = null;
            hidden = false;
            cachedPlayer = null;
            nextEquipmentCheck = 0;
            cachedEquipped = false;
        }

        [HarmonyPatch(typeof(ParticleMist), "Update")]
        private static class ParticleMistUpdate
        {
            private static bool Prefix(ParticleMist __instance)
            {
                try
                {
                    // With the camera inactive and nothing hidden, the prefix does no work; if
                    // something is still hidden, it falls through so the renderer gets restored.
                    if ((!BuildCamera.Instance || !BuildCamera.Instance.Active) && !hidden) return true;

                    mistParticleField ??= FindField(typeof(ParticleMist), "m_ps");
                    var particles = mistParticleField.GetValue(__instance) as ParticleSystem;
                    // When the mist system changes while hidden, the old renderer is restored
                    // first, while SetHidden still refers to it.
                    if (particles != mistParticles && hidden) SetHidden(false);
                    mistParticles = particles;
                    if (ShouldHide()) SetHidden(true);
                    else if (hidden)
                    {
                        SetHidden(false);
                        // Dropping the reference makes the next hide fetch the renderer again.
                        mistParticles = null;
                    }
                }
                catch (Exception error)
                {
                    if (hidden) SetHidden(false);
                    // Only the first failure is logged; Clear does not reset the flag.
                    if (!warned) { warned = true; Debug.LogWarning("Build Camera feather-cape mist control unavailable: " + error.Message); }
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(BuildCamera), "StopCamera")]
        private static class ClearOnExit
        {
            private static void Prefix() => Clear();
        }
    }
}
