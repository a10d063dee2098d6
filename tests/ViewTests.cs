/*
 * Drives a Game through text commands (key presses, waits, clicks, equip and look) and checks the
 * text each Type call returns, to test what the camera draws: the own character and its light, a
 * helmet light placed on the camera, a cape's mist, and a clear weather view. Each test builds its
 * own Game in a using declaration, which disposes it when the test ends. Later steps depend on
 * earlier ones, because toggles such as F6 and F11 carry their state forward.
 */
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 9, 10, 11 and 15: what the camera shows.</summary>
    public class ViewTests
    {
        [Fact]
        public void HidesTheOwnCharacterAndRestoresItExactly()
        {
            using var game = new Game();
            // F6 with a long wait is expected to hide the body, its effect and its torch light
            // together.
            string hidden = game.Type("F6", "wait 20", "look");
            Assert.Contains("Own visual: Body not drawn", hidden);
            Assert.Contains("Own visual: vfx_Rested not drawn", hidden);
            Assert.Contains("Own light: Torch light off", hidden);
            // A second F6 with only a short wait should bring each item back to how it was.
            string shown = game.Type("F6", "wait 2", "look");
            Assert.Contains("Own visual: Body drawn", shown);
            Assert.Contains("Own visual: vfx_Rested drawn", shown);
            Assert.Contains("Own light: Torch light shining", shown);

            // A light that was already off before stays off afterwards.
            game.Player.transform.Find("Torch light").GetComponent<UnityEngine.Light>().enabled = false;
            // The torch is off before hiding, so restoring must leave it off rather than switching
            // it on.
            Assert.Contains("Own light: Torch light off", game.Type("F6", "wait 20", "F6", "wait 2", "look"));
            game.Player.transform.Find("Torch light").GetComponent<UnityEngine.Light>().enabled = true;

            game.Type("F6", "wait 20");
            File.WriteAllText(game.ConfigFile, File.ReadAllText(game.ConfigFile).Replace("HideLocalPlayer = true", "HideLocalPlayer = false"));
            // With the setting now false, the body must be drawn after F10 and F6.
            Assert.Contains("Own visual: Body drawn", game.Type("F10", "wait 15", "F6", "wait 20", "look"));
        }

        [Fact]
        public void TheCircletLightRidesOnTheCameraWhileEquipped()
        {
            using var game = new Game();
            Assert.Contains("Light on the camera: BuildCamera_CircletLight (Spot, range 35)", game.Type("equip HelmetDverger", "F6", "wait 20", "look"));
            // Unequipping while the view is active takes the light off the camera, and equipping
            // again puts it back.
            Assert.DoesNotContain("Light on the camera", game.Type("unequip HelmetDverger", "wait 20", "look"));
            Assert.Contains("Light on the camera", game.Type("equip HelmetDverger", "wait 20", "look"));
            // Leaving the view with F6 removes the camera light even though the helmet stays
            // equipped.
            Assert.DoesNotContain("Light on the camera", game.Type("F6", "wait 2", "look"));
        }

        [Fact]
        public void TheFeatherCapeMistIsHiddenWhileActive()
        {
            using var game = new Game();
            game.Type("equip CapeFeather");
            Assert.Contains("Mist: Mist (particles) drawn", game.Look());
            Assert.Contains("Mist: Mist (particles) not drawn", game.Type("F6", "wait 20", "look"));
            Assert.Contains("Mist: Mist (particles) drawn", game.Type("F6", "wait 2", "look"));
        }

        [Fact]
        public void ClearViewGivesSunnyNoonWithoutFogOrMistAndGivesTheWeatherBack()
        {
            using var game = new Game();
            // F11 alone, before F6, must not turn clear view on.
            Assert.DoesNotContain("Clear building view ON", game.Type("F11", "wait 2"));
            string clear = game.Type("F6", "wait 20", "F11", "wait 2", "look");
            Assert.Contains("[HUD] Clear building view ON: sunny noon, mist hidden (only you).", clear);
            Assert.Contains("Environment: Clear; fog 0.000; sun at 90 degrees", clear);
            Assert.Contains("Mist: mist not drawn by the main camera", clear);
            Assert.Contains("Mist: fog not drawn by the main camera", clear);
            // A second F11 gives back the earlier weather, with fog 0.050.
            Assert.Contains("Environment: Misty; fog 0.050", game.Type("F11", "wait 2", "look"));
            Assert.Contains("Clear building view: ON", game.Type("click 960 93", "look"));
            // The hold command on the left stick and north pad buttons is expected to turn clear
            // view off.
            Assert.Contains("Clear building view OFF", game.Type("wait 2", "hold 2 pad.leftStickButton pad.buttonNorth"));
            game.Type("wait 2", "F11", "wait 2");
            // Leaving with F6 must leave fog and mist as they were before clear view.
            string after = game.Type("F6", "wait 2", "look");
            Assert.Contains("Environment: Misty; fog 0.050", after);
            Assert.Contains("Mist: mist drawn by the main camera", after);
        }
    }
}
