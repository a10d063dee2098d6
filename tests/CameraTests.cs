/*
 * Plays the build camera through typed keys and pad buttons and checks what it says and what it
 * changes: entering sets a 50° pitch, a 45° view and a 50 m reach, and leaving puts back 65°, 8 m
 * and the body's camera pose. Other tests cover refusals, flight within the radius, the F7 reset,
 * F10's report and reload of edited config, exits on damage, death, teleport, disabling and
 * errors, and the shielding of the body and the game's own input while active. Config edits are
 * plain text replacements in the file, applied only after F10.
 */
using System.IO;
using UnityEngine;
using ValheimBuildCamera;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 2-7: entering and leaving, flying, resetting, report and reload, leaving by
    /// itself, and shielding the body, all from typed input.</summary>
    public class CameraTests
    {
        /// <summary>
        /// Shared entry step; it fails the calling test at once if the ON message is missing.
        /// </summary>
        private static void Enter(Game game)
        {
            Assert.Contains("[HUD] Build camera ON", game.Type("F6", "wait 15"));
        }

        [Fact]
        public void F6EntersTheAngledViewAndLeavesRestoringEverything()
        {
            using var game = new Game();
            Vector3 pose = game.Camera.transform.position;
            Enter(game);
            // eulerAngles.x comes back in 0–360, so DeltaAngle turns it into a signed pitch before
            // the comparison to one decimal.
            Assert.Equal(50f, Mathf.DeltaAngle(0f, game.Camera.transform.eulerAngles.x), 1);
            Assert.Equal(45f, game.Camera.fieldOfView);
            // 5 m ahead and 1 m up is the focus; the camera backs off 12 m from it.
            Assert.Equal(12f, Vector3.Distance(game.Camera.transform.position, new Vector3(0f, 1f, 5f)), 2);
            Assert.Equal(50f, game.Player.m_maxPlaceDistance);
            // The banner is read through Look, which gives the texts now shown.
            Assert.Contains("BUILD CAMERA  |  F6 / press both stick clicks to exit", game.Look());
            Assert.Contains("[HUD] Build camera OFF: Toggled off.", game.Type("F6", "wait 2"));
            Assert.Equal(8f, game.Player.m_maxPlaceDistance);
            Assert.Equal(65f, game.Camera.fieldOfView);
            Assert.Equal(.3f, game.Camera.nearClipPlane);
            // Leaving puts the camera back within 1 cm of where the body's camera was before
            // entering.
            Assert.True(Vector3.Distance(pose, game.Camera.transform.position) < .01f);
            Assert.DoesNotContain("BUILD CAMERA", game.Look());
        }

        [Fact]
        public void TheStickChordTogglesAndEscapeLeaves()
        {
            using var game = new Game();
            // Holding both stick buttons for 2 frames enters just as F6 does; Escape leaves with
            // its own reason.
            Assert.Contains("Build camera ON", game.Type("hold 2 pad.leftStickButton pad.rightStickButton", "wait 15"));
            Assert.Contains("Build camera OFF: Escape.", game.Type("Escape"));
        }

        [Fact]
        public void RefusesWithoutHammerInTheAirSwimmingOrWithTheInventoryOpen()
        {
            using var game = new Game();
            Assert.Contains("Equip your hammer or another building tool first.", game.Type("unequip Hammer", "F6", "wait 2"));
            game.Type("equip Hammer");
            // Space jumps, so F6 comes while in the air; the wait of 90 then lands before the
            // inventory check.
            Assert.Contains("Stand on solid ground to enter the build camera.", game.Type("Space", "F6", "wait 2"));
            // With the inventory open F6 gives no message at all, neither ON nor a refusal.
            string inventory = game.Type("wait 90", "Tab", "F6", "wait 2");
            Assert.DoesNotContain("Build camera", inventory);
            // Tab closes the inventory and walking left long enough reaches water, so the last
            // refusal is for swimming.
            game.Type("Tab", "hold 260 A");
            Assert.True(game.Player.IsSwimming());
            Assert.Contains("Stand on solid ground to enter the build camera.", game.Type("F6", "wait 2"));
            Assert.False(game.Plugin.Active);
        }

        [Fact]
        public void FliesWithinTheRadiusWhileTheBodyStaysPut()
        {
            using var game = new Game();
            Enter(game);
            Vector3 start = game.Camera.transform.position;
            game.Type("hold 60 Space");
            // Sixty frames at 6 m/s climb 6 m; the .1 m taken off is one frame's travel (6 ×
            // 1/60), and precision 0 compares to whole metres.
            Assert.Equal(start.y + 6f - .1f, game.Camera.transform.position.y, 0);
            game.Type("hold 60 Space LeftShift");
            // With LeftShift the next 60 frames add 12 m, twice the speed, for 18 m above the
            // start.
            Assert.Equal(start.y + 18f - .1f, game.Camera.transform.position.y, 0);
            // The mouse turns the yaw to 30°, and PageUp, pressed then held, narrows the view
            // below 45°.
            game.Type("mouse 30 0 1", "PageUp", "hold 30 PageUp");
            Assert.Equal(30f, game.Camera.transform.eulerAngles.y, 1);
            Assert.True(game.Camera.fieldOfView < 45f);
            // 900 frames at 12 m/s would be 180 m, so the camera stops on the 50 m radius,
            // measured from 1 m above the body at the origin.
            game.Type("hold 900 S LeftShift");
            Assert.Equal(50f, Vector3.Distance(game.Camera.transform.position, Vector3.up), 1);
            // Flying neither moved nor turned the body.
            Assert.Equal(Vector3.zero, game.Player.transform.position);
            Assert.Equal(0f, game.Player.transform.eulerAngles.y);
        }

        [Fact]
        public void F7ResetsTheView()
        {
            using var game = new Game();
            Enter(game);
            Vector3 start = game.Camera.transform.position;
            // Strafing and looking away, then F7, bring back the entry position within 1 cm and
            // yaw 0.
            game.Type("hold 30 D", "mouse 10 5 1", "F7", "wait 2");
            Assert.True(Vector3.Distance(start, game.Camera.transform.position) < .01f);
            Assert.Equal(0f, game.Camera.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void F10ReportsLeavesAndReloadsClampedSettings()
        {
            using var game = new Game();
            Enter(game);
            // Only MoveSpeed, FieldOfView and ShowIndicator change; the edits take effect at the
            // F10 below.
            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("MoveSpeed = 6", "MoveSpeed = 99").Replace("FieldOfView = 45", "FieldOfView = 30")
                .Replace("ShowIndicator = true", "ShowIndicator = false"));
            string said = game.Type("F10", "wait 2");
            Assert.Contains("[HUD] Build camera settings reloaded; diagnostic report saved.", said);
            Assert.False(game.Plugin.Active);
            string report = File.ReadAllText(Path.Combine(game.ConfigPath, "valheim.buildcamera.diagnostics.txt"));
            // The report is written before the reload, so it still shows the 45° view and 50 m
            // reach in force at the time.
            Assert.Contains("Reason: F10 before reload", report);
            Assert.Contains("Camera distance from body=", report);
            Assert.Contains("Pitch=50; FOV=45; temporary reach=50", report);
            Enter(game);
            Assert.Equal(30f, game.Camera.fieldOfView);
            // ShowIndicator false hides the banner while the camera is on.
            Assert.DoesNotContain("BUILD CAMERA", game.Look());
            Vector3 start = game.Camera.transform.position;
            // Sixty frames at the clamped 15 m/s climb 15 m, less one frame's .25 m (15 × 1/60).
            game.Type("hold 60 Space");
            // 99 m/s was clamped to the 15 m/s ceiling.
            Assert.Equal(start.y + 15f - .25f, game.Camera.transform.position.y, 0);
        }

        [Fact]
        public void LeavesByItselfAndRestores()
        {
            using var game = new Game();
            Enter(game);
            Assert.Contains("Build camera OFF: You took damage.", game.Type("damage 5"));
            // Leaving on damage restores the 8 m reach at once.
            Assert.Equal(8f, game.Player.m_maxPlaceDistance);

            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("ExitOnDamage = true", "ExitOnDamage = false"));
            // F10 also leaves the camera, so Enter is needed again after the reload.
            game.Type("F10", "wait 15");
            Enter(game);
            game.Type("damage 5", "wait 2");
            Assert.True(game.Plugin.Active);
            // With the camera on, the hit causes no pad rumble and no camera shake.
            Assert.Equal(0f, ZInput.instance.m_rumble);
            Assert.Equal(0f, game.Host.World.Camera.ShakeIntensity);
            // Death ends the camera even with ExitOnDamage off, and the reach is restored.
            Assert.Contains("Build Camera stopped: Player died", game.Type("damage 200", "wait 2"));
            Assert.Equal(8f, game.Player.m_maxPlaceDistance);
        }

        [Fact]
        public void LeavesOnTeleportAndWhenDisabled()
        {
            using var game = new Game();
            Enter(game);
            // A teleporting player makes the camera leave within one frame.
            game.Player.m_teleporting = true;
            Assert.Contains("Build camera OFF: Player changed activity.", game.Type("wait 1"));
            game.Player.m_teleporting = false;
            Enter(game);
            // Disabling the component stops the camera with no typed input, so the message is read
            // from all printed Lines.
            game.Plugin.enabled = false;
            Assert.Contains("Build Camera stopped: Plugin disabled", string.Join("\n", game.Lines));
            Assert.Equal(65f, game.Camera.fieldOfView);
        }

        [Fact]
        public void AnErrorStopsThePluginUntilF10()
        {
            using var game = new Game();
            Enter(game);
            Transform eye = game.Player.m_eye;
            // Without an eye the F7 reset fails; the error stops the plugin and restores its
            // changes.
            game.Player.m_eye = null;
            string said = game.Type("F7", "wait 2");
            Assert.Contains("Build Camera stopped: Stopped after an error", said);
            Assert.Contains("Build Camera stopped and restored its local changes.", said);
            game.Player.m_eye = eye;
            // After the error F6 does nothing until F10 reloads.
            Assert.DoesNotContain("Build camera ON", game.Type("F6", "wait 15"));
            game.Type("F10", "wait 15");
            Enter(game);
        }

        [Fact]
        public void ShieldsTheBodyAndTheGamesInput()
        {
            using var game = new Game();
            // F by itself starts the guardian power here, so the later chord check shows the
            // camera holding it back.
            Assert.Contains("Guardian power activated", game.Type("F", "wait 1"));
            Enter(game);
            // Walking, turning, jumping and waiting while the camera is on leave the body at the
            // origin facing 0°.
            game.Type("hold 30 W", "mouse 40 0 3", "Space", "wait 60");
            Assert.Equal(Vector3.zero, game.Player.transform.position);
            Assert.Equal(0f, game.Player.transform.eulerAngles.y);
            // The stick chord leaves the camera, but the guardian power it shares does not start.
            string chord = game.Type("F", "wait 1", "hold 2 pad.leftStickButton pad.rightStickButton");
            Assert.DoesNotContain("Guardian power activated", chord);
            Assert.Contains("Build camera OFF", chord);
            game.Type("wait 15");
            Enter(game);
            // The D-pad right does not move the hotbar selection while the camera is on.
            game.Type("pad.dpad.right", "wait 2");
            Assert.Equal(0, Hud.instance.GetComponentInChildren<HotkeyBar>().m_selected);
            // TakeInput stays true with the camera on, but an open popup still turns it false; the
            // finally resets the static flag so it does not leak into later tests.
            Assert.True(game.Player.TakeInput());
            UnifiedPopup.m_visible = true;
            try { Assert.False(game.Player.TakeInput()); }
            finally { UnifiedPopup.m_visible = false; }
            // Just after the multi-build chord, a container cannot open and Escape does not open the menu.
            game.Type("hold 2 pad.leftShoulder pad.buttonNorth");
            InventoryGui.instance.Show(null, 1);
            Assert.False(InventoryGui.IsVisible());
            Assert.Contains("Build camera OFF: Escape.", game.Type("Escape"));
            Assert.False(Menu.IsVisible());
        }
    }
}
