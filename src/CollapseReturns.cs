/*
 * Keeps a time-limited set of support-dependent pieces, reached outward from a removed piece while
 * the build camera is active, and lets those pieces fall through a bracketed resource-return path.
 * TrackNeighbours runs a breadth-first overlap search from the removed piece and records each
 * qualifying neighbour in Pending with a 120-second unscaled expiry. The UpdateWear patch marks a
 * tracked, locally owned piece as the one being updated. The ApplyDamage patch acts only for that
 * same piece, wrapping a lethal hit that has no HitData in BeginCollapse and EndCollapse. Leaving
 * the camera, an inactive camera or a change of local player clears the shared state.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ValheimBuildCamera
{
    // Search outward through Valheim's aabb/ray support graph from a collapsing
    // joint. A neighbour only joins when that graph would drop it anyway, then
    // the ordinary collapse mesh/effect evaluation applies to it: a board held
    // by an outer corner, bracket, or peak falls even while the removed joint
    // also has side support, and a boarded sub-region separated by a gap seals.
    internal static class CollapseReturns
    {
        /// <summary>
        /// Seconds of unscaled time a neighbour stays tracked after it was last reached; Prune and
        /// Tracked both drop entries past this expiry.
        /// </summary>
        private const float Lifetime = 120f;
        /// <summary>
        /// Upper bound on Pending; the search stops adding once it is reached, so a very large
        /// build cannot grow the dictionary or the loop without limit.
        /// </summary>
        private const int MaximumTracked = 2048;

        // Overlap queries use the native ray mask against each piece's cached
        // bounds before trusting an edge.
        private static readonly Collider[] ContactBuffer = new Collider[256];
        /// <summary>
        /// Maps each tracked piece to the unscaled time after which it no longer counts as tracked.
        /// </summary>
        private static readonly Dictionary<WearNTear, float> Pending = new Dictionary<WearNTear, float>();
        /// <summary>
        /// Scratch list for Prune, because entries cannot be removed from Pending while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<WearNTear> Retired = new List<WearNTear>();
        /// <summary>
        /// Visited set for one search; HashSet.Add returning false doubles as the duplicate check.
        /// </summary>
        private static readonly HashSet<WearNTear> Neighbours = new HashSet<WearNTear>();
        private static readonly Queue<WearNTear> Search = new Queue<WearNTear>();
        private static readonly FieldInfo NativeMask = AccessTools.Field(typeof(WearNTear), "s_rayMask");
        private static readonly Action<WearNTear> Setup =
            AccessTools.MethodDelegate<Action<WearNTear>>(AccessTools.Method(typeof(WearNTear), "SetupColliders"));
        private static readonly Func<WearNTear, bool> Supported =
            AccessTools.MethodDelegate<Func<WearNTear, bool>>(AccessTools.Method(typeof(WearNTear), "HaveSupport"));
        private static readonly Func<WearNTear, float> Minimum =
            AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetMinSupport"));
        private static readonly Func<WearNTear, float> Support =
            AccessTools.MethodDelegate<Func<WearNTear, float>>(AccessTools.Method(typeof(WearNTear), "GetSupport"));
        private static readonly FieldInfo NativeBounds = AccessTools.Field(typeof(WearNTear), "m_bounds");
        /// <summary>
        /// m_bounds is a generic collection, so the element type is taken from its single generic
        /// argument, and the position, size and rotation fields are read from that type.
        /// </summary>
        private static readonly Type BoundType = NativeBounds.FieldType.GetGenericArguments()[0];
        private static readonly FieldInfo BoundPosition = AccessTools.Field(BoundType, "m_pos");
        private static readonly FieldInfo BoundSize = AccessTools.Field(BoundType, "m_size");
        private static readonly FieldInfo BoundRotation = AccessTools.Field(BoundType, "m_rot");
        private static Player owner;
        private static float nextPrune;
        /// <summary>
        /// The piece whose UpdateWear call is running with tracking claimed, or null; the
        /// UpdateWear patch sets and restores it, and the ApplyDamage patch reads it.
        /// </summary>
        private static WearNTear updating;

        private static bool Active
        {
            get
            {
                var player = Player.m_localPlayer;
                // A different owner means the local player changed since tracking began: this call
                // clears state and reports inactive, and because Clear nulls owner, the next call
                // adopts the new player.
                if (!BuildCamera.Instance || !BuildCamera.Instance.Active || !player || (owner && owner != player))
                {
                    Clear();
                    return false;
                }

                owner = player;
                return true;
            }
        }

        internal static void Clear()
        {
            Pending.Clear();
            Neighbours.Clear();
            Search.Clear();
            owner = null;
            nextPrune = 0;
        }

        // Must run on every collapse signal, including ApplyDamage(0)'s destroy,
        // before vanilla walks its now-empty joint list.
        internal static void TrackNeighbours(WearNTear removed)
        {
            if (!Active || !removed) return;
            try
            {
                // Pruning first lets expired entries free room under the cap before new ones are
                // added.
                Prune();
                int mask = (int)NativeMask.GetValue(null);
                Neighbours.Clear();
                Search.Clear();
                Neighbours.Add(removed);
                Search.Enqueue(removed);

                // The search ends when the queue empties or the cap is reached; each dequeued
                // piece contributes neighbours found by overlapping each of its cached bounds
                // boxes.
                while (Search.Count > 0 && Pending.Count < MaximumTracked)
                {
                    var piece = Search.Dequeue();
                    // When no bounds are cached yet, the native setup is invoked and the field is
                    // read again; a piece whose bounds are still not enumerable is skipped.
                    if (NativeBounds.GetValue(piece) == null) Setup(piece);
                    if (!(NativeBounds.GetValue(piece) is IEnumerable bounds)) continue;
                    foreach (var unit in bounds)
                    {
                        if (Pending.Count >= MaximumTracked) break;
                        var center = (Vector3)BoundPosition.GetValue(unit);
                        var extent = (Vector3)BoundSize.GetValue(unit);
                        var rotation = (Quaternion)BoundRotation.GetValue(unit);
                        int count = Physics.OverlapBoxNonAlloc(
                            center, extent, ContactBuffer, rotation,
                            mask,
                            QueryTriggerInteraction.Ignore);
                        var hits = ContactBuffer;
                        // A full buffer may mean hits were dropped, so the query is repeated with
                        // the allocating overload. Example: 256 hits fill ContactBuffer exactly,
                        // OverlapBox returns the complete array, and count becomes its length.
                        if (count == ContactBuffer.Length)
                        {
                            hits = Physics.OverlapBox(center, extent, rotation, mask,
                                QueryTriggerInteraction.Ignore);
                            count = hits.Length;
                        }
                        for (int i = 0; i < count; i++)
                        {
                            var collider = hits[i];
                            if (Pending.Count >= MaximumTracked) break;
                            // Triggers and colliders attached to rigidbodies are skipped, so only
                            // static piece colliders can link pieces.
                            if (!collider || collider.isTrigger || collider.attachedRigidbody) continue;
                            var other = collider.GetComponentInParent<WearNTear>();
                            // Only pieces with m_noSupportWear join, and Neighbours.Add rejects
                            // any piece already visited in this search.
                            if (!other || other == removed || !other.m_noSupportWear || !Neighbours.Add(other))
                                continue;

                            var net = other.GetComponent<ZNetView>();
                            if (!net || !net.IsValid()) continue;
                            // Untracked neighbours already below their minimum
                            // support are left to the native evaluation.
                            if (!Pending.ContainsKey(other) && Support(other) < Minimum(other)) continue;

                            // Reaching a tracked piece again refreshes its expiry to 120 seconds
                            // from now and searches outward from it once more.
                            Pending[other] = Time.unscaledTime + Lifetime;
                            Search.Enqueue(other);
                        }
                    }
                }
            }
            catch (Exception error)
            {
                // Corresponding vanilla edges have already been collected, so
                // tracking must never suppress an impending native collapse.
                Debug.LogWarning("Build Camera collapse tracking unavailable; native drops retained: " + error);
            }
            finally
            {
                // Runs after success or failure, emptying the search structures and the collider
                // buffer so no references to collapsed pieces linger between calls.
                Search.Clear();
                Neighbours.Clear();
                Array.Clear(ContactBuffer, 0, ContactBuffer.Length);
            }
        }

        // The ground-contact pass can also evaluate cached parents before the
        // async destroy arrives. Only the explicitly tracked assembly is claimed.
        [HarmonyPatch(typeof(WearNTear), "UpdateWear")]
        private static class KeepTrackedUpdateLocal
        {
            private static void Prefix(WearNTear __instance, out WearNTear __state)
            {
                // The previous value is saved and the field nulled so a nested UpdateWear on an
                // untracked piece does not inherit the outer claim; the finalizer restores it even
                // if the original throws.
                __state = updating;
                updating = null;
                if (!Tracked(__instance)) return;
                var net = __instance.GetComponent<ZNetView>();
                if (!net || !net.IsValid() || !net.IsOwner()) return;
                updating = __instance;
            }

            private static Exception Finalizer(Exception __exception, WearNTear __state)
            {
                updating = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        private static class CollectSupportFailure
        {
            private static void Prefix(WearNTear __instance, float __0, HitData __1, ref object __state)
            {
                __state = null;
                // Acts only inside the claimed UpdateWear of this same piece and only when no
                // HitData is supplied, so ordinary hits never take this path.
                if (updating != __instance || __1 != null || !Tracked(__instance) || !__instance.m_noSupportWear) return;
                if (Supported(__instance)) return;
                var net = __instance.GetComponent<ZNetView>();
                if (!net || !net.IsValid() || !net.IsOwner()) return;

                float current = net.GetZDO().GetFloat(ZDOVars.s_health, __instance.m_health);
                // Only a lethal amount counts: with stored health 100, damage 40 returns here
                // while damage 100 or more goes on; health already at or below zero is skipped as
                // well.
                if (current <= 0 || __0 < current) return;
                // The piece leaves Pending before the collapse begins, and the returned state goes
                // to the finalizer so EndCollapse runs whether or not ApplyDamage throws.
                Pending.Remove(__instance);
                __state = DirectResourceReturn.BeginCollapse(__instance.GetComponent<Piece>());
            }

            private static Exception Finalizer(Exception __exception, object __state)
            {
                DirectResourceReturn.EndCollapse(__state);
                return __exception;
            }
        }

        [HarmonyPatch(typeof(BuildCamera), "StopCamera")]
        private static class ClearOnExit
        {
            private static void Prefix() => Clear();
        }

        private static void Prune()
        {
            // Sweeps at most once per second of unscaled time.
            if (Time.unscaledTime < nextPrune) return;
            nextPrune = Time.unscaledTime + 1;
            Retired.Clear();
            foreach (var item in Pending)
                if (!item.Key || item.Value < Time.unscaledTime) Retired.Add(item.Key);
            foreach (var piece in Retired) Pending.Remove(piece);
        }

        private static bool Tracked(WearNTear wear)
        {
            // An empty Pending returns before Active is read, so nothing is cleared or claimed
            // while nothing is tracked.
            if (Pending.Count == 0 || !Active || !wear) return false;
            Prune();
            // Because Prune is throttled, the expiry is checked again here against the current
            // time.
            return Pending.TryGetValue(wear, out float expiry) && Time.unscaledTime <= expiry;
        }
    }
}
