/*
 * Drives multi-build from the build camera with typed commands. F6 enters the camera, then F9 or
 * the LB+Y chord opens the grid, the arrows or d-pad resize it and Shift+F9 or LB plus d-pad down
 * changes its layout. Mouse0 starts the build. The tests check the printed hint and progress
 * lines, and through Floors the Wood floor pieces in the scene, plus the wood left and the tool's
 * durability. They also cover how a run ends: an existing piece, missing wood, low stamina or a
 * broken tool.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Job 14: multi-build from the camera, keyboard and gamepad.</summary>
    public class MultiBuildTests
    {
        /// <summary>
        /// Finds every Piece named Wood floor in the scene but skips the player's placement ghost,
        /// so only pieces that really exist are counted.
        /// </summary>
        private static Piece[] Floors(Game game)
        {
            return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.m_name == "Wood floor" && p.gameObject != game.Player.GetPlacementGhost()).ToArray();
        }

        [Fact]
        public void BuildsEveryCellThroughThePlacementOfTheGame()
        {
            using var game = new Game();
            string hint = game.Type("F6", "wait 15", "mouse -10 0 1", "F9", "wait 20", "look");
            Assert.Contains("1 × 1 · Ground", hint);
            // Two RightArrow presses and one UpArrow take the grid from 1 × 1 to 3 × 2.
            string grown = game.Type("RightArrow", "wait 2", "RightArrow", "wait 2", "UpArrow", "wait 20", "look");
            Assert.Contains("3 × 2 · Ground", grown);
            Assert.Equal(5, grown.Split('\n').Count(line => line.StartsWith("Drawn: wood_floor at")));
            Assert.Contains("Drawn: wood_floor at (2.50, 0.00, 7.50) with wood", grown);
            // The hint keeps clear of the hotbar along the top left (20 to 90 pixels down).
            Assert.Contains("[Build camera live controls at 34,188] 3 × 2 · Ground", grown);
            // First throws unless a printed line shows 3 × 2 · Upright, which is what this check
            // depends on, since the appended text always satisfies Contains.
            Assert.Contains("Shift + F9", game.Type("hold 2 LeftShift F9", "wait 20", "look").Split('\n').First(line => line.Contains("3 × 2 · Upright")) + "Shift + F9");
            // Two more Shift+F9 presses move the layout on again before building.
            game.Type("hold 2 LeftShift F9", "wait 2", "hold 2 LeftShift F9", "wait 20");

            // After 60 waits only 2 of the 6 pieces exist, so building is spread over time.
            string built = game.Type("Mouse0", "wait 60", "look");
            Assert.Contains("Built 2 / 6", built);
            Assert.Contains("Finished: 6 pieces built.", game.Type("wait 240", "look"));
            // Seven against six built: the count also holds a floor the grid did not place.
            Assert.Equal(7, Floors(game).Length);
            Assert.Contains(Floors(game), p => p.transform.position == new Vector3(2.5f, 0f, 7.5f));
            Assert.Equal(18, game.Player.GetInventory().CountItems("Wood"));
            // Durability falls below 100, so building with the grid wears the held tool.
            Assert.True(game.Player.RightItem.m_durability < 100f);

            // A second grid overlapping the first stops at the piece already there.
            string again = game.Type("LeftArrow", "wait 20", "mouse -13 1.2 1", "wait 5", "Mouse0", "wait 120", "look");
            Assert.Contains("Stopped: a piece is already here.", again);
            // One floor more than before: the second grid placed a piece before reaching the
            // occupied cell.
            Assert.Equal(8, Floors(game).Length);
        }

        [Fact]
        public void StopsWhenTheWoodRunsOut()
        {
            using var game = new Game();
            game.Player.GetInventory().RemoveItem("Wood", 26);
            // Holding RightArrow for 100 widens the grid through repeat, asking for more floors
            // than the remaining wood covers.
            string said = game.Type("F6", "wait 15", "mouse -10 0 1", "F9", "wait 20", "hold 100 RightArrow", "wait 20", "Mouse0", "wait 200", "look");
            Assert.Contains("Stopped: blocked, or missing materials/station.", said);
            Assert.Equal(3, Floors(game).Length);
        }

        [Fact]
        public void WaitsForStaminaAndStopsOnABrokenTool()
        {
            using var game = new Game();
            game.Type("F6", "wait 15", "mouse -10 0 1", "F9", "wait 20", "RightArrow", "wait 20");
            // Spends all current stamina so the run must wait before placing.
            game.Player.UseStamina(game.Player.m_stamina);
            string said = game.Type("Mouse0", "wait 40", "look");
            Assert.Contains("Waiting for stamina…", said);
            Assert.Contains("Finished: 2 pieces built.", game.Type("wait 200", "look"));
            // Zero durability makes the next run stop at once with the repair message.
            game.Player.RightItem.m_durability = 0f;
            Assert.Contains("Stopped: repair your tool.", game.Type("mouse 0 -5 1", "wait 5", "Mouse0", "wait 40", "look"));
        }

        [Fact]
        public void AWallIsLaidUprightAndTheGamepadWorksToo()
        {
            using var game = new Game();
            // With a wall selected, the LB+Y chord opens the grid in the Upright layout.
            string said = game.Type("select wood_wall", "F6", "wait 15", "mouse -10 0 1", "hold 2 pad.leftShoulder pad.buttonNorth", "wait 20", "look");
            Assert.Contains("1 × 1 · Upright", said);
            Assert.Contains("LB + Y  Leave multi-build mode", said);
            // Two LB plus d-pad down presses cycle the layout on to Ground.
            said = game.Type("pad.dpad.right", "wait 2", "pad.dpad.up", "wait 2", "hold 2 pad.leftShoulder pad.dpad.down", "wait 2",
                "hold 2 pad.leftShoulder pad.dpad.down", "wait 20", "look");
            Assert.Contains("2 × 2 · Ground", said);
            // The d-pad presses used by the grid left the hotbar selection on slot 0.
            Assert.Equal(0, Hud.instance.GetComponentInChildren<HotkeyBar>().m_selected);
            Assert.Contains("Enter multi-build mode", game.Type("hold 2 pad.leftShoulder pad.buttonNorth", "wait 20", "look"));
        }
    }
}
