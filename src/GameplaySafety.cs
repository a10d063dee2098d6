/*
 * Binds gamepad stick readers and patches play code with Harmony while the build camera is active.
 * StickInput resolves each axis by reflection and falls back to a reader that returns zero.
 * DirectResourceReturn rewrites Player.RemovePiece and Piece.DropResources so objects spawned by
 * the local player's demolitions are captured in a scope. After the call, those objects are moved
 * into the player's inventory as far as carry weight allows, and the rest is saved in place.
 * ReturnCapacity does that weight test. HotbarInputGuard blanks controller hotbar button presses
 * read inside HotkeyBar.Update while the build camera owns the controls.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValheimBuildCamera
{
internal static class StickInput
{
    internal static Func<float> RightStickX, RightStickY, LeftStickX, LeftStickY;
    /// <summary>
    /// Each axis is bound on its own, so one unsupported axis warns and reads zero without
    /// affecting the others.
    /// </summary>
    internal static void Initialize(Type inputType, Action<string> warning)
    {
        RightStickX = Bind(inputType, "GetJoyRightStickX", warning);
        RightStickY = Bind(inputType, "GetJoyRightStickY", warning);
        LeftStickX = Bind(inputType, "GetJoyLeftStickX", warning);
        LeftStickY = Bind(inputType, "GetJoyLeftStickY", warning);
    }
    // Valheim revisions expose these methods either as zero-parameter reads
    // or with one gamepad-selection bool (often defaulted). Resolve by
    // signature once instead of binding directly to one assumption.
    internal static Func<float> Bind(Type type, string name, Action<string> warning)
    {
        // First choice: a static float method with no parameters, bound directly.
        MethodInfo method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        if (method != null && method.ReturnType == typeof(float))
            return (Func<float>)Delegate.CreateDelegate(typeof(Func<float>), method);
        method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(bool) }, null);
        if (method != null && method.ReturnType == typeof(float))
        {
            var call = (Func<bool, float>)Delegate.CreateDelegate(typeof(Func<bool, float>), method);
            ParameterInfo parameter = method.GetParameters()[0];
            // Uses the parameter's own default when it has a bool default, otherwise false.
            bool value = parameter.HasDefaultValue && parameter.DefaultValue is bool ? (bool)parameter.DefaultValue : false;
            return () => call(value);
        }
        // Last resort: any overload whose parameters all have defaults and none is by-ref, invoked
        // by reflection with those defaults on each read. For example, (int, bool = false) is
        // skipped because the int has no default.
        MethodInfo[] methods = type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        for (int m = 0; m < methods.Length; m++)
        {
            MethodInfo candidate = methods[m];
            if (candidate.Name != name || candidate.ReturnType != typeof(float)) continue;
            ParameterInfo[] parameters = candidate.GetParameters();
            if (parameters.Length == 0) continue;
            object[] arguments = new object[parameters.Length];
            bool allDefaulted = true;
            for (int p = 0; p < parameters.Length; p++)
            {
                if (!parameters[p].HasDefaultValue || parameters[p].ParameterType.IsByRef) { allDefaulted = false; break; }
                arguments[p] = parameters[p].DefaultValue;
            }
            if (allDefaulted) return () => (float)candidate.Invoke(null, arguments);
        }
        warning("Build Camera: unsupported controller axis " + name + ". This axis is disabled; keyboard/mouse remain available.");
        return () => 0f;
    }
}

internal static class DirectResourceReturn
{
    /// <summary>
    /// One capture window: the piece being handled, the player credited, the spawned drops, and
    /// Previous for the scope it replaced.
    /// </summary>
    private sealed class ReturnScope
    {
        internal Piece Piece;
        internal Player Player;
        internal ReturnScope Previous;
        internal readonly List<GameObject> Drops = new List<GameObject>();
    }
    /// <summary>
    /// Innermost open scope; Spawn records only into this one.
    /// </summary>
    private static ReturnScope current;
    private static readonly Action<ItemDrop> SaveDrop = AccessTools.MethodDelegate<Action<ItemDrop>>(AccessTools.Method(typeof(ItemDrop), "Save"));

    private static bool Enabled { get { return BuildCamera.Instance && BuildCamera.Instance.Active && Player.m_localPlayer; } }

    /// <summary>
    /// Stands in for the WearNTear.Remove call inside RemovePiece, with player being RemovePiece's
    /// instance. It falls back to the plain call when disabled, for other players, for noDrops, or
    /// when this client cannot own the piece's network object.
    /// </summary>
    private static void Remove(WearNTear wear, bool noDrops, Player player)
    {
        if (!Enabled || player != Player.m_localPlayer || noDrops) { wear.Remove(noDrops); return; }
        var piece = wear.GetComponent<Piece>();
        var view = wear.GetComponent<ZNetView>();
        if (!piece || !view || !view.IsValid()) { wear.Remove(noDrops); return; }
        view.ClaimOwnership();
        if (!view.IsOwner()) { wear.Remove(noDrops); return; }
        // Neighbours may already be gone once removal has run, so record
        // them before the piece is removed.
        CollapseReturns.TrackNeighbours(wear);
        // The finally block restores the previous scope even if Remove throws, and collection
        // still runs for whatever was spawned.
        ReturnScope previous = current;
        var scope = new ReturnScope { Piece = piece, Player = Player.m_localPlayer };
        current = scope;
        try { wear.Remove(noDrops); }
        finally { current = previous; Collect(scope); }
    }
    private static void Drop(Piece piece, HitData hit, Player player)
    {
        if (!Enabled || player != Player.m_localPlayer) { piece.DropResources(hit); return; }
        // Drops spawned by the native call are captured and collected afterwards.
        ReturnScope previous = current;
        var scope = new ReturnScope { Piece = piece, Player = Player.m_localPlayer };
        current = scope;
        try { piece.DropResources(hit); }
        finally { current = previous; Collect(scope); }
    }
    /// <summary>
    /// Opens a scope only when none is active, so Previous is always null here. A null return makes
    /// EndCollapse a no-op.
    /// </summary>
    internal static object BeginCollapse(Piece piece)
    {
        if (!Enabled || !piece || current != null) return null;
        var scope = new ReturnScope { Piece = piece, Player = Player.m_localPlayer, Previous = current };
        current = scope;
        return scope;
    }
    internal static void EndCollapse(object state)
    {
        if (!(state is ReturnScope scope)) return;
        current = scope.Previous;
        Collect(scope);
    }
    /// <summary>
    /// Stands in for Instantiate inside DropResources; a drop is recorded only when the open scope
    /// belongs to the same piece.
    /// </summary>
    private static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Piece piece)
    {
        GameObject drop = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (current != null && current.Piece == piece) current.Drops.Add(drop);
        return drop;
    }
    /// <summary>
    /// Does nothing if the player is gone, and handles only drops this client owns. Containers give
    /// up each stored item that fits. Item drops are picked up when they fit, otherwise they are
    /// saved where they lie. A single message reports anything left behind.
    /// </summary>
    private static void Collect(ReturnScope scope)
    {
        if (!scope.Player) return;
        bool leftovers = false;
        foreach (GameObject drop in scope.Drops)
        {
            if (!drop) continue;
            try
            {
                ItemDrop item = drop.GetComponent<ItemDrop>();
                ZNetView view = drop.GetComponent<ZNetView>();
                if (!view || !view.IsValid() || !view.IsOwner()) continue;
                if (!item)
                {
                    // Move only the container items the player can carry.
                    Container container = drop.GetComponent<Container>();
                    if (!container) continue;
                    Inventory from = container.GetInventory();
                    Inventory inventory = scope.Player.GetInventory();
                    if (from == null || inventory == null) continue;
                    // The list is copied because MoveItemToThis changes the source inventory
                    // during the loop.
                    foreach (ItemDrop.ItemData stored in new List<ItemDrop.ItemData>(from.GetAllItems()))
                        if (CanCarry(scope.Player, stored)) inventory.MoveItemToThis(from, stored);
                    if (from.GetAllItems().Count > 0) leftovers = true;
                    continue;
                }
                SaveDrop(item);
                // Pick up only what fits; otherwise the drop is saved in place.
                if (!CanCarry(scope.Player, item.m_itemData) || !scope.Player.Pickup(drop, false, false))
                {
                    if (item && view && view.IsValid() && view.IsOwner()) SaveDrop(item);
                    leftovers = true;
                }
            }
            catch (Exception ex) { Debug.LogWarning("Build Camera resource pickup failed; native drop retained: " + ex); }
        }
        if (leftovers) scope.Player.Message(MessageHud.MessageType.Center, "Carry weight or inventory full: remaining materials are at the dismantled piece.");
    }
    /// <summary>
    /// Compares current total weight plus this item's weight against the player's maximum carry
    /// weight.
    /// </summary>
    private static bool CanCarry(Player player, ItemDrop.ItemData item)
    {
        if (!player || item == null || player.GetInventory() == null) return false;
        return ReturnCapacity.Allows(player.GetInventory().GetTotalWeight(), player.GetMaxCarryWeight(), item.GetWeight(-1));
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")]
    // Capture only the removal and drop calls inside Player.RemovePiece, not
    // other WearNTear users outside demolition.
    private static class CaptureValidatedDemolition
    {
        /// <summary>
        /// Replaces each call to WearNTear.Remove(bool) and Piece.DropResources(HitData). The call
        /// instruction becomes ldarg.0, keeping any labels attached, and is followed by a call to
        /// the matching helper. Any count other than exactly one of each throws, so an unexpected
        /// method layout fails the patch instead of being half-rewritten.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo remove = AccessTools.Method(typeof(WearNTear), nameof(WearNTear.Remove), new[] { typeof(bool) });
            MethodInfo drop = AccessTools.Method(typeof(Piece), nameof(Piece.DropResources), new[] { typeof(HitData) });
            int removeCalls = 0, dropCalls = 0;
            var output = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                string helper = null;
                if (instruction.Calls(remove)) { helper = nameof(Remove); removeCalls++; }
                else if (instruction.Calls(drop)) { helper = nameof(Drop); dropCalls++; }
                if (helper != null)
                {
                    // The stack goes from (wear, noDrops) to (wear, noDrops, player), which
                    // matches Remove(wear, noDrops, player); Drop gets (piece, hit, player) the
                    // same way.
                    instruction.opcode = OpCodes.Ldarg_0; instruction.operand = null;
                    output.Add(instruction);
                    output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DirectResourceReturn), helper)));
                }
                else output.Add(instruction);
            }
            if (removeCalls != 1 || dropCalls != 1) throw new InvalidOperationException("Unsupported demolition layout; expected one removal and one drop call.");
            return output;
        }
    }

    [HarmonyPatch(typeof(Piece), "DropResources")]
    private static class CaptureNativeDrops
    {
        /// <summary>
        /// Rewrites Instantiate&lt;GameObject&gt;(prefab, position, rotation) so ldarg.0 adds the
        /// Piece and Spawn receives (prefab, position, rotation, piece). Exactly two such calls
        /// must be found or the patch throws.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var output = new List<CodeInstruction>();
            int spawns = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                MethodInfo method = instruction.operand as MethodInfo;
                if (method != null && method.DeclaringType == typeof(UnityEngine.Object) && method.Name == "Instantiate"
                    && method.IsGenericMethod && method.GetGenericArguments()[0] == typeof(GameObject)
                    && method.GetParameters().Length == 3 && method.GetParameters()[1].ParameterType == typeof(Vector3)
                    && method.GetParameters()[2].ParameterType == typeof(Quaternion))
                {
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    output.Add(instruction);
                    output.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DirectResourceReturn), nameof(Spawn))));
                    spawns++;
                }
                else output.Add(instruction);
            }
            if (spawns != 2) throw new InvalidOperationException("Unsupported resource spawn layout; expected item and container spawns.");
            return output;
        }
    }
}

internal static class ReturnCapacity
{
    /// <summary>
    /// Rejects NaN, infinite or negative inputs and adds in double. For example, 290 + 15 against
    /// 300 fails, while 280 + 15 passes.
    /// </summary>
    internal static bool Allows(float current, float maximum, float added)
    {
        return Finite(current) && Finite(maximum) && Finite(added) && current >= 0f && maximum >= 0f && added >= 0f
            && (double)current + added <= maximum;
    }
    private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
}

internal static class HotbarInputGuard
{
    // Counts active HotkeyBar.Update calls so only reads made inside them
    // are filtered.
    [ThreadStatic] private static int _depth;

    [HarmonyPatch(typeof(HotkeyBar), "Update")]
    private static class GuardHotbarInput
    {
        /// <summary>
        /// The saved depth is restored by the Finalizer even if Update throws, so the counter
        /// cannot stay raised.
        /// </summary>
        private static void Prefix(out int __state) { __state = _depth; _depth++; }
        private static void Finalizer(int __state) { _depth = __state; }
    }

    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), new[] { typeof(string) })]
    private static class FilterHotbarRead
    {
        private static void Postfix(string __0, ref bool __result)
        {
            // Suppress controller hotbar reads made by HotkeyBar.Update while
            // Build Camera owns play controls.
            if (_depth == 0 || !__result) return;
            // Only these three controller hotbar names are blanked; every other button passes
            // through unchanged.
            BuildCamera camera = BuildCamera.Instance;
            if (camera && camera.ControlsOwned(Player.m_localPlayer) &&
                (__0 == "JoyHotbarLeft" || __0 == "JoyHotbarRight" || __0 == "JoyHotbarUse"))
                __result = false;
        }
    }
}
}
