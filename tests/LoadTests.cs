/*
 * Checks how the plugin starts up, using the Game harness. A normal load writes the config with
 * its settings and a startup diagnostics report, and installs Harmony patches on the listed game
 * methods. If another Harmony id has already changed the 50f constant in Player.CopyPiece, the
 * plugin logs an error, owns no patch and reports Ready=False. In batch mode it writes no config,
 * patches nothing and leaves Instance null. Each test builds its own Game inside using, so
 * disposal resets Engine and the batch flag and deletes the temporary config folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

namespace Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsBindsEverySettingAndInstallsEveryPatch()
        {
            using var game = new Game();
            // The exact console line, version and key hints included, must be among the captured
            // lines.
            Assert.Contains("[Info   :Valheim Build Camera] Build Camera 0.1.45 loaded. F6 toggle; F7 reset; F10 report/reload.", game.Lines);
            // A captured line containing the text Error anywhere fails the test.
            Assert.DoesNotContain(game.Lines, line => line.Contains("Error"));
            string config = File.ReadAllText(game.ConfigFile);
            // Each entry is matched as a substring of the config text, so entries with a value
            // such as MoveSpeed = 6 also pin the written default.
            foreach (string key in new[] { "Enabled", "ToggleKey = F6", "ResetViewKey = F7", "ReloadAndReportKey = F10", "ControllerStickToggle", "HideLocalPlayer",
                "ShowIndicator", "ExitOnDamage", "PlacementSupportPreview", "DismantleCollapsePreview", "MoveSpeed = 6", "FastMultiplier", "CameraRadius",
                "BuildReach", "FreeCameraRangeMultiplier", "StartingPitch", "FieldOfView", "GridOptionsKey = F9", "ClearBuildingViewKey = F11", "ClearBuildingViewController" })
                Assert.Contains(key, config);
            Assert.Contains("# Acceptable value range: From 1 to 15", config);
            // The diagnostics report is written beside the config in the same folder.
            string report = File.ReadAllText(Path.Combine(game.ConfigPath, "valheim.buildcamera.diagnostics.txt"));
            Assert.Contains("Reason: Startup", report);
            Assert.Contains("Ready=True", report);

            // Every patch class of the plugin is installed: each transpiler found its shape.
            var patched = Harmony.GetAllPatchedMethods().Where(method => Harmony.GetPatchInfo(method).Owners.Contains(BuildCamera.PluginId)).Select(method => method.DeclaringType.Name + "." + method.Name).ToList();
            // Names are built as type name plus method name, so for an overloaded method a patch
            // on any one overload satisfies its entry.
            foreach (string method in new[] { "Player.Update", "Player.SetControls", "Player.SetMouseLook", "Player.TakeInput", "Player.StartGuardianPower",
                "Player.CheckPlacementGhostVSPlayers", "Player.PieceRayTest", "Player.CopyPiece", "Player.RemovePiece", "Player.UpdateWearNTearHover",
                "Player.UpdatePlacement", "Player.UpdatePlacementGhost", "Player.UpdateBuildGuiInput", "Player.TryPlacePiece", "GameCamera.LateUpdate",
                "GameCamera.UpdateCamera", "GameCamera.UpdateMouseCapture", "Character.GetCharactersInRange", "ZInput.InternalSetGamepadRumble",
                "ZInput.GetButton", "ZInput.GetButtonDown", "ZInput.GetButtonUp", "EnvMan.SetEnv", "ParticleMist.Update", "MistEmitter.Update",
                "DistantFogEmitter.Update", "HotkeyBar.Update", "Menu.Update", "InventoryGui.Show", "Piece.DropResources", "WearNTear.UpdateWear",
                "WearNTear.ApplyDamage", "BuildCamera.StopCamera" })
                Assert.Contains(method, patched);
        }

        /// <summary>
        /// Replaces each ldc.r4 50f with 40f; the &amp;&amp; stops the float cast from running on
        /// instructions whose operand is not a float.
        /// </summary>
        private static IEnumerable<CodeInstruction> ShorterRay(IEnumerable<CodeInstruction> code)
        {
            return code.Select(i => i.opcode == OpCodes.Ldc_R4 && (float)i.operand == 50f ? new CodeInstruction(OpCodes.Ldc_R4, 40f) : i);
        }

        [Fact]
        public void AGameMethodOfAnotherShapeLeavesThePluginInactiveAndUnpatched()
        {
            // Another mod has already changed the copy ray, so the plugin's transpiler cannot find
            // the 50 m argument it requires.
            var other = new Harmony("tests.another-mod");
            // Priority.First puts this transpiler ahead of the plugin's in the chain, so the
            // plugin's transpiler sees 40 instead of 50.
            other.Patch(AccessTools.Method(typeof(Player), nameof(Player.CopyPiece)), transpiler: new HarmonyMethod(typeof(LoadTests), nameof(ShorterRay)) { priority = Priority.First });
            // The finally removes the other mod's patch even when an assertion fails, because
            // patches outlive the test.
            try
            {
                using var game = new Game();
                // StartsWith is used because the error line continues past this text.
                Assert.Contains(game.Lines, line => line.StartsWith("[Error  :Valheim Build Camera] Build Camera could not install its game hooks and remains inactive."));
                // Failing on one method leaves no plugin-owned patch on any method, not just on
                // CopyPiece.
                Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(BuildCamera.PluginId));
                Assert.Contains("Ready=False; failed=True", File.ReadAllText(Path.Combine(game.ConfigPath, "valheim.buildcamera.diagnostics.txt")));
                // Pressing the toggle key still never turns the camera on.
                Assert.DoesNotContain("Build camera ON", game.Type("F6", "wait 15"));
            }
            finally { other.UnpatchAll(other.Id); }
        }

        [Fact]
        public void BatchModeBindsAndPatchesNothing()
        {
            // The callback runs before the Host is built, so batch mode is already set when the
            // plugin loads.
            using var game = new Game(() => Application.isBatchMode = true);
            Assert.False(File.Exists(game.ConfigFile));
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), method => Harmony.GetPatchInfo(method).Owners.Contains(BuildCamera.PluginId));
            Assert.Null(BuildCamera.Instance);
        }
    }
}
