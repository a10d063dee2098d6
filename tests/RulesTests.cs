using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

namespace Tests
{
    public class RulesTests
    {
        [Fact]
        public void CameraMathClampsRangesAndShapesMovement()
        {
            // Base clamped to minimum..25, multiplier to 1..2; non-finite values take the upper bound.
            Assert.Equal(37.5f, CameraMath.FreeCameraRange(40f, 10f, 1.5f));
            Assert.Equal(10f, CameraMath.FreeCameraRange(5f, 10f, 0.5f));
            Assert.Equal(40f, CameraMath.FreeCameraRange(20f, 10f, 3f));
            Assert.Equal(50f, CameraMath.FreeCameraRange(float.NaN, 10f, float.PositiveInfinity));
            // Never under 50; a negative extra is ignored, not subtracted.
            Assert.Equal(50f, CameraMath.BuildRayDistance(8f, 20f, 3f));
            Assert.Equal(56f, CameraMath.BuildRayDistance(30f, 25f, -10f));
            // Yaw 90 faces +X with right along -Z; positive pitch tilts forward down; vertical stays world-up.
            AssertVector(1f, 0f, -1f, CameraMath.ViewRelativeMovement(90f, 0f, 1f, 0f, 1f));
            AssertVector(0f, -0.5f, 0.8660f, CameraMath.ViewRelativeMovement(0f, 30f, 0f, 0f, 1f));
            AssertVector(0f, 1f, 0f, CameraMath.ViewRelativeMovement(0f, 60f, 0f, 1f, 0f));
            // Dead zone 0.08; ring 0.5 gives 0.3375, same direction; (5, 1) clamps per axis, then caps at 1.
            AssertStick(0f, 0f, 0.05f, 0.05f);
            AssertStick(0.2025f, 0.27f, 0.324f, 0.432f);
            AssertStick(0.7071f, 0.7071f, 5f, 1f);
            AssertStick(0f, 1f, float.NaN, 5f);
            // Only inputs longer than 1 are shrunk.
            float x = 0.6f, y = 0f, z = 0f;
            CameraMath.NormalizeInput(ref x, ref y, ref z);
            Assert.Equal(0.6f, x);
            x = 1f; y = 1f; z = 0f;
            CameraMath.NormalizeInput(ref x, ref y, ref z);
            AssertVector(0.7071f, 0.7071f, 0f, new MovementVector(x, y, z));
            // Outside the sphere the point moves onto it along the same direction; inside it stays.
            x = 3f; y = 4f; z = 0f;
            CameraMath.ClampToSphere(ref x, ref y, ref z, 2.5f);
            AssertVector(1.5f, 2f, 0f, new MovementVector(x, y, z));
            x = 1f; y = 0f; z = 0f;
            CameraMath.ClampToSphere(ref x, ref y, ref z, 2f);
            Assert.Equal(1f, x);
            // Enabled, player present, no modal, and either active or holding a building tool.
            Assert.True(CameraMath.ControllerToggleEligible(true, true, false, true, false));
            Assert.True(CameraMath.ControllerToggleEligible(true, true, false, false, true));
            Assert.False(CameraMath.ControllerToggleEligible(true, true, false, false, false));
            Assert.False(CameraMath.ControllerToggleEligible(true, true, true, true, true));
            Assert.False(CameraMath.ControllerToggleEligible(false, true, false, true, true));
            Assert.False(CameraMath.ControllerToggleEligible(true, false, false, true, true));
        }

        [Fact]
        public void ToggleInputsFireOncePerPress()
        {
            var toggle = new CameraToggleInput();
            // A key press fires on a later frame, never again on the frame it was seen.
            Assert.False(toggle.Step(1, true, true, false, false, true, 0.02f));
            Assert.False(toggle.Step(1, false, true, false, false, true, 0.02f));
            Assert.True(toggle.Step(2, false, true, false, false, true, 0.02f));
            Assert.False(toggle.Step(3, false, true, false, false, true, 0.02f));
            // Keyboard no longer allowed cancels the pending press.
            Assert.False(toggle.Step(4, true, true, false, false, true, 0.02f));
            Assert.False(toggle.Step(5, false, false, false, false, true, 0.02f));
            // A chord the controller may not use does not fire; an allowed one does.
            Assert.False(toggle.Step(7, false, true, true, true, false, 0.02f));
            Assert.False(toggle.Step(8, false, true, false, false, true, 0.02f));
            Assert.True(toggle.Step(9, false, true, true, true, true, 0.02f));
            // After Reset(true) a chord still held waits for release.
            toggle.Reset(true);
            Assert.False(toggle.Step(10, false, true, true, true, true, 0.02f));
            Assert.False(toggle.Step(11, false, true, false, false, true, 0.02f));
            Assert.True(toggle.Step(12, false, true, true, true, true, 0.02f));
            var chord = new ButtonChordToggle();
            // Second button 0.34 s after the first fires at once, then not again until both are up.
            for (int i = 0; i < 3; i++) Assert.False(chord.Step(true, false, 0.1f));
            Assert.True(chord.Step(true, true, 0.04f));
            Assert.False(chord.Step(true, false, 0.1f));
            for (int i = 0; i < 4; i++) Assert.False(chord.Step(true, true, 0.1f));
            Assert.False(chord.Step(false, false, 0.1f));
            // At 0.36 s it is too late; it fires once both are held together 0.25 s (one let go restarts that).
            for (int i = 0; i < 3; i++) Assert.False(chord.Step(true, false, 0.1f));
            Assert.False(chord.Step(true, true, 0.06f));
            Assert.False(chord.Step(true, true, 0.1f));
            Assert.False(chord.Step(true, false, 0.1f));
            Assert.False(chord.Step(true, true, 0.1f));
            Assert.False(chord.Step(true, true, 0.1f));
            Assert.True(chord.Step(true, true, 0.06f));
            var hold = new HoldToggle();
            // Fires after 0.5 s held, a hitch counting 0.1 s; once per hold; release restarts it.
            Assert.False(hold.Step(true, 5f));
            for (int i = 0; i < 4; i++) Assert.False(hold.Step(true, 0.09f));
            Assert.True(hold.Step(true, 0.09f));
            Assert.False(hold.Step(true, 0.09f));
            Assert.False(hold.Step(false, 0.09f));
            Assert.False(hold.Step(true, 0.09f));
        }

        [Fact]
        public void GridOrientationReadsNamesRisesAndProportions()
        {
            // Snap points on one plane rising along Z: a floor name (any case) still gives the ground brush.
            var plane = new[] { new GridVector(0f, 0f, 0f), new GridVector(2f, 0f, 0f), new GridVector(0f, 1f, 2f), new GridVector(2f, 1f, 2f) };
            AssertBasis(Resolve("Wood_Floor_2x2", 2f, 1f, 2f, 2f, 1f, 2f, plane), "Ground", 2f, 0f, 0f, 0f, 0f, 2f);
            AssertBasis(Resolve("piece_custom", 2f, 1f, 2f, 2f, 1f, 2f, plane), "Incline", 2f, 0f, 0f, 0f, 1f, 2f);
            // A wall, squat as it is, stands upright along its longer horizontal side.
            AssertBasis(Resolve("wood_wall_half", 0.5f, 1f, 4f, 0.5f, 1f, 4f), "Upright", 0f, 0f, 4f, 0f, 1f, 0f);
            // Without a measured rise a roof's rise is half the run for "26", the run for "45", else its height.
            AssertBasis(Resolve("wood_roof_26", 2f, 3f, 2f, 2f, 3f, 2f), "Roof slope", 2f, 0f, 0f, 0f, 1f, 2f);
            AssertBasis(Resolve("wood_roof_45", 2f, 3f, 2f, 2f, 3f, 2f), "Roof slope", 2f, 0f, 0f, 0f, 2f, 2f);
            AssertBasis(Resolve("darkwood_roof", 2f, 3f, 2f, 2f, 3f, 2f), "Roof slope", 2f, 0f, 0f, 0f, 3f, 2f);
            AssertBasis(Resolve("wood_roof_top_45", 2f, 1f, 2f, 2f, 1f, 2f), "Ground", 2f, 0f, 0f, 0f, 0f, 2f);
            // "platform" does not flatten a stair; a thin ladder stands upright.
            AssertBasis(Resolve("wood_stair_platform", 2f, 2f, 4f, 2f, 2f, 4f), "Stairs", 2f, 0f, 0f, 0f, 2f, 4f);
            AssertBasis(Resolve("wood_ladder", 1f, 3f, 0.2f, 1f, 3f, 0.1f), "Upright", 1f, 0f, 0f, 0f, 3f, 0f);
            // A beam's 0.1 rise over 2 (5%) is ignored; a 0.2 fall (10%) slopes it downhill along X.
            AssertBasis(Resolve("wood_beam", 2f, 0.2f, 0.2f, 2f, 0.2f, 0.2f, new[] { new GridVector(0f, 0f, 0f), new GridVector(2f, 0.1f, 0f) }),
                "Ground", 2f, 0f, 0f, 0f, 0f, 0.2f);
            AssertBasis(Resolve("wood_beam", 2f, 0.2f, 0.2f, 2f, 0.2f, 0.2f, new[] { new GridVector(0f, 0.2f, 0f), new GridVector(2f, 0f, 0f) }),
                "Incline", 0f, 0f, 0.2f, -2f, 0.2f, 0f);
            // Tall thin meshes stand up unless groundOnly; a low mesh lies flat unless wallOnly.
            AssertBasis(Resolve("piece_custom", 1f, 3f, 0.2f, 1f, 3f, 0.2f), "Upright", 1f, 0f, 0f, 0f, 3f, 0f);
            AssertBasis(Resolve("piece_custom", 1f, 3f, 0.2f, 1f, 3f, 0.2f, null, true), "Ground", 1f, 0f, 0f, 0f, 0f, 0.2f);
            AssertBasis(Resolve("piece_custom", 2f, 0.3f, 0.2f, 2f, 0.3f, 0.2f), "Ground", 2f, 0f, 0f, 0f, 0f, 0.2f);
            AssertBasis(Resolve("piece_custom", 2f, 0.3f, 0.2f, 2f, 0.3f, 0.2f, null, false, true), "Upright", 2f, 0f, 0f, 0f, 0.3f, 0f);
        }

        [Fact]
        public void GridLayoutClampsCountsSignsCellsAndSpacing()
        {
            Assert.Equal(1, GridLayout.ClampCount(0));
            Assert.Equal(10, GridLayout.ClampCount(11));
            Assert.Equal(1.5f, GridLayout.Middle(4));
            Assert.Equal(0f, GridLayout.Middle(0));
            // Outside the 0.015 dead zone the sign follows the dot; inside it keeps the previous (0 counts as +).
            Assert.Equal(1, GridLayout.WidthSign(0.02f, -1));
            Assert.Equal(-1, GridLayout.WidthSign(-0.02f, 1));
            Assert.Equal(-1, GridLayout.WidthSign(0.01f, -1));
            Assert.Equal(1, GridLayout.WidthSign(-0.01f, 0));
            GridLayout.Cell(7, 3, out int column, out int row);
            Assert.Equal((1, 2), (column, row));
            GridLayout.Cell(5, 0, out column, out row);
            Assert.Equal((0, 5), (column, row));
            // Snap extents of 0.05 or less fall back to the mesh; invalid or tiny become 1; at most 50.
            Assert.Equal(2f, GridLayout.Spacing(2f, 3f));
            Assert.Equal(3f, GridLayout.Spacing(0.05f, 3f));
            Assert.Equal(1f, GridLayout.Spacing(0f, float.NaN));
            Assert.Equal(1f, GridLayout.Spacing(0f, 0.01f));
            Assert.Equal(50f, GridLayout.Spacing(80f, 1f));
        }

        [Fact]
        public void GridMenuInputTurnsButtonsIntoEdgesRepeatsAndSizes()
        {
            // The chord is the bumper with Y, each read by name or given directly.
            Assert.True(GridMenuInput.Sample(name => name == "JoyLBumper", false, true, false, false, false, false, false, false, 0f, 0f).Chord);
            Assert.False(GridMenuInput.Sample(name => name == "JoyButtonY", false, false, false, false, false, false, false, false, 0f, 0f).Chord);
            var bumper = GridMenuInput.Sample(name => false, true, false, false, false, false, false, false, false, 0f, 0f);
            Assert.True(bumper.Modifier && !bumper.Chord);
            var menu = new GridMenuInput();
            var held = new GridMenuInput.State { Modifier = true, Chord = true };
            Assert.True(menu.Poll(held, 0f).Toggle);
            Assert.False(menu.Poll(held, 0.1f).Toggle);
            Assert.False(menu.Poll(default, 0.2f).Toggle);
            Assert.True(menu.Poll(held, 0.3f).Toggle);
            // A held direction fires at 0, 0.4 and 0.54; opposite directions cancel and restart it.
            menu = new GridMenuInput();
            var right = new GridMenuInput.State { Right = true };
            foreach (var (time, expected) in new[] { (0f, 1), (0.39f, 0), (0.4f, 1), (0.53f, 0), (0.54f, 1) })
                Assert.Equal(expected, menu.Poll(right, time).Horizontal);
            Assert.Equal(0, menu.Poll(new GridMenuInput.State { Left = true, Right = true }, 0.6f).Horizontal);
            Assert.Equal(1, menu.Poll(right, 0.61f).Horizontal);
            // LayoutStep needs the bumper: a fresh press, or the bumper going down on a held direction.
            menu = new GridMenuInput();
            Assert.Equal(0, menu.Poll(new GridMenuInput.State { Down = true }, 0f).LayoutStep);
            Assert.Equal(1, menu.Poll(new GridMenuInput.State { Modifier = true, Down = true }, 0.1f).LayoutStep);
            Assert.Equal(0, menu.Poll(new GridMenuInput.State { Modifier = true, Down = true }, 0.2f).LayoutStep);
            Assert.Equal(-1, menu.Poll(new GridMenuInput.State { Modifier = true, Up = true }, 0.3f).LayoutStep);
            int width = 3, height = 3, layout = 0;
            GridMenuInput.Resize(new GridMenuInput.Actions { Horizontal = 1, Vertical = -1 }, true, ref width, ref height, ref layout);
            Assert.Equal((3, 3, 0), (width, height, layout));
            // With the bumper, width still changes but vertical cycles the layout, wrapping both ways.
            GridMenuInput.Resize(new GridMenuInput.Actions { Modifier = true, Horizontal = 1, Vertical = 1, LayoutStep = -1 }, false, ref width, ref height, ref layout);
            Assert.Equal((4, 3, 2), (width, height, layout));
            GridMenuInput.Resize(new GridMenuInput.Actions { Modifier = true, LayoutStep = 1 }, false, ref width, ref height, ref layout);
            Assert.Equal(0, layout);
            // Pressing up grows the height; sizes stay within 1..10.
            GridMenuInput.Resize(new GridMenuInput().Poll(new GridMenuInput.State { Up = true }, 0f), false, ref width, ref height, ref layout);
            Assert.Equal(4, height);
            width = 10; height = 1;
            GridMenuInput.Resize(new GridMenuInput.Actions { Horizontal = 1, Vertical = 1 }, false, ref width, ref height, ref layout);
            Assert.Equal((10, 1), (width, height));
        }

        [Fact]
        public void GridHudPlacesHintClearOfToolbar()
        {
            var safe = new GridHudLayout.Box(0f, 0f, 1920f, 1080f);
            var none = new GridHudLayout.Box[0];
            // Default spot: top 180 below the safe top, or 286 (scaled) for hints of height 40 or less.
            Assert.True(GridHudLayout.PlaceHint(safe, 1f, 300f, 60f, none, out var hint));
            Assert.Equal((20f, 840f, 300f, 60f), (hint.X, hint.Y, hint.W, hint.H));
            Assert.True(GridHudLayout.PlaceHint(safe, 2f, 300f, 40f, none, out hint));
            Assert.Equal((40f, 428f, 600f, 80f), (hint.X, hint.Y, hint.W, hint.H));
            // An upper-half slot pushes the hint to one gap below it; a lower-half slot does not.
            var slots = new[] { new GridHudLayout.Box(100f, 880f, 64f, 64f), new GridHudLayout.Box(100f, 300f, 64f, 64f) };
            Assert.True(GridHudLayout.PlaceHint(safe, 1f, 300f, 60f, slots, out hint));
            Assert.Equal(804f, hint.Y);
            // Pushed out of the safe area, it goes above the slot.
            slots = new[] { new GridHudLayout.Box(100f, 40f, 64f, 600f) };
            Assert.True(GridHudLayout.PlaceHint(safe, 1f, 300f, 60f, slots, out hint));
            Assert.Equal(656f, hint.Y);
            // Below-slot and above-slot spots both blocked: the bottom of the safe area.
            slots = new[] { new GridHudLayout.Box(100f, 400f, 64f, 640f), new GridHudLayout.Box(100f, 250f, 64f, 64f) };
            Assert.True(GridHudLayout.PlaceHint(safe, 1f, 300f, 60f, slots, out hint));
            Assert.Equal(16f, hint.Y);
            // Nothing fits: false, with the last (bottom) candidate.
            slots = new[] { new GridHudLayout.Box(100f, 200f, 64f, 860f) };
            Assert.False(GridHudLayout.PlaceHint(safe, 1f, 300f, 200f, slots, out hint));
            Assert.Equal(16f, hint.Y);
        }

        [Fact]
        public void CollapseForecastRemovesWhatLosesSupport()
        {
            // 0 is grounded and holds 1 and 2 in a chain; 3 rests on nothing.
            var chain = new[] { Node(10f, true), Node(10f, false, Edge(0, 0.8f)), Node(10f, false, Edge(1, 0.8f)), Node(10f, false) };
            var forecast = Solve(-1, chain);
            Assert.True(forecast.Complete);
            Assert.Equal(new[] { false, false, false, true }, forecast.Removed);
            Assert.Equal(new[] { true, true, true, true }, Solve(0, chain).Removed);
            // A fixed piece keeps its own support, even under its minimum, and holds what rests on it.
            var anchor = new CollapseForecast.Node { Maximum = 100f, Minimum = 10f, Fixed = true, CanCollapse = false, FixedSupport = 5f };
            anchor.Edges.Add(Edge(0, 1f));
            Assert.Equal(new[] { true, false, false }, Solve(0, Node(10f, true), anchor, Node(1f, false, Edge(1, 1f))).Removed);
            // Two braces held as a pair carry 90; either edge alone gives 10, and half a pair 45.
            var braced = Node(40f, false, Edge(1, 0.1f, 0.9f), Edge(2, 0.1f, 0.9f));
            braced.Pairs.Add(new CollapseForecast.Pair { A = 0, B = 1 });
            Assert.Equal(new[] { false, false, false }, Solve(-1, braced, Node(10f, true), Node(10f, true)).Removed);
            Assert.Equal(new[] { true, false, true }, Solve(2, braced, Node(10f, true), Node(10f, true)).Removed);
            // A pass that only collapses a piece too weak for itself is not settled: what hangs on it follows.
            Assert.Equal(new[] { true, true }, Solve(-1, Node(110f, true), Node(1f, false, Edge(0, 1f))).Removed);
            // A chain still settling after 2048 passes is not Complete.
            var tall = new List<CollapseForecast.Node> { Node(0f, true) };
            for (int i = 1; i < 2100; i++) tall.Add(Node(0f, false, Edge(i - 1, 0.999f)));
            Assert.False(Solve(-1, tall.ToArray()).Complete);
        }

        [Fact]
        public void PlacementRayPatchRewritesTheSingleDistanceSite()
        {
            MethodInfo raycast = typeof(Physics).GetMethod("Raycast", new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(), typeof(float), typeof(int) });
            MethodInfo replacement = typeof(RulesTests).GetMethod(nameof(Distance), BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo mask = typeof(Player).GetField("m_removeRayMask");
            // Local mask: the constant becomes ldarg.0 (keeping its label) followed by the replacement call.
            Label label = new DynamicMethod("labels", null, Type.EmptyTypes).GetILGenerator().DefineLabel();
            var constant = Op(OpCodes.Ldc_R4, 50f);
            constant.labels.Add(label);
            var code = PlacementRayPatch.Rewrite(new[] { Op(OpCodes.Ldloc_0), constant, Op(OpCodes.Ldloc_1), Op(OpCodes.Call, raycast) }, raycast, replacement);
            Assert.Equal(new[] { OpCodes.Ldloc_0, OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Ldloc_1, OpCodes.Call }, code.Select(instruction => instruction.opcode));
            Assert.Equal(new[] { label }, code[1].labels);
            Assert.Same(replacement, code[2].operand);
            // Mask read from m_removeRayMask.
            code = PlacementRayPatch.Rewrite(new[] { Op(OpCodes.Ldc_R4, 50f), Op(OpCodes.Ldarg_0), Op(OpCodes.Ldfld, mask), Op(OpCodes.Call, raycast) }, raycast, replacement);
            Assert.Equal(new[] { OpCodes.Ldarg_0, OpCodes.Call, OpCodes.Ldarg_0, OpCodes.Ldfld, OpCodes.Call }, code.Select(instruction => instruction.opcode));
            // 50 before another call, another constant, and an address load are left alone.
            var decoys = new List<CodeInstruction>
            {
                Op(OpCodes.Ldc_R4, 50f), Op(OpCodes.Ldloc_0), Op(OpCodes.Call, replacement),
                Op(OpCodes.Ldc_R4, 40f), Op(OpCodes.Ldloc_0), Op(OpCodes.Call, raycast),
                Op(OpCodes.Ldc_R4, 50f), Op(OpCodes.Ldloca_S, (byte)0), Op(OpCodes.Call, raycast),
            };
            code = PlacementRayPatch.Rewrite(decoys.Concat(Site(raycast)), raycast, replacement);
            Assert.Equal(new object[] { 50f, 40f, 50f }, code.Where(instruction => instruction.opcode == OpCodes.Ldc_R4).Select(instruction => instruction.operand));
            Assert.Equal(OpCodes.Ldarg_0, code[9].opcode);
            Assert.Throws<MissingMethodException>(() => PlacementRayPatch.Rewrite(Site(raycast), null, replacement));
            Assert.Throws<MissingMethodException>(() => PlacementRayPatch.Rewrite(Site(raycast), raycast, null));
            Assert.Throws<InvalidOperationException>(() => PlacementRayPatch.Rewrite(decoys.Take(6), raycast, replacement));
            Assert.Throws<InvalidOperationException>(() => PlacementRayPatch.Rewrite(Site(raycast).Concat(Site(raycast)), raycast, replacement));
        }

        [Fact]
        public void ReturnCapacityAllowsOnlyWhatFits()
        {
            Assert.True(ReturnCapacity.Allows(10f, 15f, 5f));
            // Summed in double: a float sum would round 300 + 0.000001 back to 300.
            Assert.False(ReturnCapacity.Allows(300f, 300f, 0.000001f));
            Assert.False(ReturnCapacity.Allows(0f, 10f, float.NaN));
            Assert.False(ReturnCapacity.Allows(0f, float.PositiveInfinity, 1f));
            Assert.False(ReturnCapacity.Allows(-1f, 10f, 5f));
            Assert.False(ReturnCapacity.Allows(10f, 10f, -1f));
        }

        [Fact]
        public void ClearViewInputFiresOnKeyOrFreshChord()
        {
            var input = new ClearViewInput();
            // A chord already held at the start does not fire; after an unheld frame it fires once.
            Assert.False(input.Step(true, false, true));
            Assert.False(input.Step(true, false, false));
            Assert.True(input.Step(true, false, true));
            Assert.False(input.Step(true, false, true));
            Assert.True(input.Step(true, true, true));
            // Reset disarms a chord armed by an unheld frame.
            input.Step(true, false, false);
            input.Reset();
            Assert.False(input.Step(true, false, true));
            // Not allowed: the key is ignored and the chord disarmed.
            input.Step(true, false, false);
            Assert.False(input.Step(false, true, false));
            Assert.False(input.Step(true, false, true));
        }

        [Fact]
        public void StickInputBindsEachAxisShape()
        {
            var warnings = new List<string>();
            Assert.Equal(0.25f, StickInput.Bind(typeof(Axes), nameof(Axes.Plain), warnings.Add)());
            Assert.Equal(0.5f, StickInput.Bind(typeof(Axes), nameof(Axes.Selected), warnings.Add)());
            Assert.Equal(-0.5f, StickInput.Bind(typeof(Axes), nameof(Axes.Bare), warnings.Add)());
            Assert.Equal(1f, StickInput.Bind(typeof(Axes), nameof(Axes.Defaults), warnings.Add)());
            Assert.Empty(warnings);
            Func<float> required = StickInput.Bind(typeof(Axes), nameof(Axes.Required), warnings.Add);
            Assert.Equal(0f, required());
            Assert.Contains(nameof(Axes.Required), Assert.Single(warnings));
        }

        private static class Axes
        {
            internal static float Plain() { return 0.25f; }
            internal static float Selected(bool gamepad = true) { return gamepad ? 0.5f : -0.5f; }
            internal static float Bare(bool gamepad) { return gamepad ? 0.5f : -0.5f; }
            internal static float Defaults(int pad = 2, float scale = 0.5f) { return pad * scale; }
            internal static float Required(int pad) { return pad; }
        }

        private static float Distance(Player player) { return 0f; }

        private static void AssertVector(float x, float y, float z, MovementVector actual)
        {
            Assert.Equal(x, actual.X, 4);
            Assert.Equal(y, actual.Y, 4);
            Assert.Equal(z, actual.Z, 4);
        }

        private static void AssertStick(float expectedX, float expectedY, float x, float y)
        {
            CameraMath.PrecisionStick(ref x, ref y);
            AssertVector(expectedX, expectedY, 0f, new MovementVector(x, y, 0f));
        }

        private static GridBasis Resolve(string name, float x, float y, float z, float meshX, float meshY, float meshZ,
            GridVector[] snaps = null, bool groundOnly = false, bool wallOnly = false)
        {
            return GridOrientation.Resolve(name, x, y, z, meshX, meshY, meshZ, snaps, groundOnly, wallOnly);
        }

        private static void AssertBasis(GridBasis basis, string label, float acrossX, float acrossY, float acrossZ, float alongX, float alongY, float alongZ)
        {
            Assert.Equal(label, basis.Label);
            Assert.Equal((acrossX, acrossY, acrossZ), (basis.Across.X, basis.Across.Y, basis.Across.Z));
            Assert.Equal((alongX, alongY, alongZ), (basis.Along.X, basis.Along.Y, basis.Along.Z));
        }

        private static CollapseForecast.Node Node(float minimum, bool grounded, params CollapseForecast.Edge[] edges)
        {
            var node = new CollapseForecast.Node { Maximum = 100f, Minimum = minimum, Grounded = grounded };
            node.Edges.AddRange(edges);
            return node;
        }

        private static CollapseForecast.Edge Edge(int source, float factor, float vertical = 0f)
        {
            return new CollapseForecast.Edge { Source = source, Factor = factor, Vertical = vertical };
        }

        private static CollapseForecast Solve(int selected, params CollapseForecast.Node[] nodes)
        {
            var forecast = new CollapseForecast();
            forecast.Nodes.AddRange(nodes);
            foreach (var _ in forecast.Solve(selected)) { }
            return forecast;
        }

        private static CodeInstruction Op(OpCode opcode, object operand = null)
        {
            return new CodeInstruction(opcode, operand);
        }

        private static List<CodeInstruction> Site(MethodInfo raycast)
        {
            return new List<CodeInstruction> { Op(OpCodes.Ldc_R4, 50f), Op(OpCodes.Ldloc_1), Op(OpCodes.Call, raycast) };
        }
    }
}
