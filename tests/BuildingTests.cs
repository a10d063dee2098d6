/*
 * Drives a whole game through typed commands and checks building from the build camera: placing
 * and removing at the edge of its 50 m reach, refusal beside another player, the collapse and
 * support previews and their config switches, and where dismantled wood ends up. Each test starts
 * a fresh Game, enters the camera with F6, acts, then asserts on the text Type returns, on pieces
 * found in the scene and on the wood count, which starts at 30. The last test leaves the camera
 * off to show the game's own reach and drops unchanged.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>Jobs 8, 12, 13 and 16: building at camera range, the collapse and support
    /// previews, and materials straight to the inventory, against the structure 5 m ahead.</summary>
    public class BuildingTests
    {
        /// <summary>
        /// The placement ghost can carry a Piece too, so pieces on it are left out; otherwise the
        /// preview would be counted as a built piece.
        /// </summary>
        private static Piece[] Pieces(Game game, string name)
        {
            return Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(p => p.m_name == name && p.gameObject != game.Player.GetPlacementGhost()).ToArray();
        }

        private static int Wood(Game game) { return game.Player.GetInventory().CountItems("Wood"); }

        [Fact]
        public void PlacesAndRemovesFromTheEdgeOfTheCameraRadius()
        {
            using var game = new Game();
            // Holding S for 600 steps at 6 m/s would carry the camera 60 m back, past the 50 m
            // radius, so it stops at the edge, more than 50 m from the focus 5 m ahead.
            game.Type("F6", "wait 15", "hold 600 S");
            Assert.True(Vector3.Distance(game.Camera.transform.position, new Vector3(0f, 1f, 5f)) > 50f);
            Assert.Equal(Player.PlacementStatus.Valid, game.Player.GetPlacementStatus());
            game.Type("Mouse0", "wait 30");
            // Aimed at the floor of the structure, the new floor goes on top of it.
            Piece placed = Pieces(game, "Wood floor").Single(p => p.transform.position.y > .1f);
            // The floor cost 2 of the 30 wood; removing it below gives both back.
            Assert.Equal(28, Wood(game));
            // The middle button replaces the wood_beam selection with the piece under the aim.
            game.Type("select wood_beam", "Mouse2", "wait 2");
            Assert.Equal("wood_floor", game.Player.GetSelectedPiece().name);
            game.Type("Mouse1", "wait 30");
            // A destroyed engine object compares as false, so this shows the placed floor is gone.
            Assert.False(placed);
            Assert.Equal(30, Wood(game));
        }

        [Fact]
        public void AGhostNextToAnotherPlayerFortyMetresAwayIsRefused()
        {
            using var game = new Game();
            // Shift-held flight right, forward and up brings the camera beside the other player
            // before the click is tried.
            string said = game.Type("F6", "wait 15", "hold 100 D LeftShift", "hold 218 W LeftShift", "hold 167 Space LeftShift", "look", "Mouse0", "wait 2");
            Assert.Equal(Player.PlacementStatus.BlockedbyPlayer, game.Player.GetPlacementStatus());
            // The refusal shows in the build log line and as a HUD message, and no wood is spent.
            Assert.Contains("Build: blocked", said);
            Assert.Contains("[HUD] Blocked by a player", said);
            Assert.Equal(30, Wood(game));
        }

        [Fact]
        public void CollapsePreviewCountsWhatWouldFallAndOutlinesIt()
        {
            using var game = new Game();
            string wall = game.Type("F6", "wait 30", "look");
            // Twelve lines are the edges of one box, drawn around the one other piece that would
            // fall.
            Assert.Contains("Destroying will affect 1 other pieces", wall);
            Assert.Contains("Drawn: BuildCamera_CollapseOutlines (12 lines) around (0.00, 2.30, 6.00)", wall);
            // Aimed where nothing else would fall, no outline is drawn at all.
            string beam = game.Type("mouse 0 8 1", "wait 30", "look");
            Assert.Contains("Destroying will affect 0 other pieces", beam);
            Assert.DoesNotContain("CollapseOutlines", beam);

            // F10 leaves the camera and reloads the file, so F6 has to enter again before the
            // preview could show.
            System.IO.File.WriteAllText(game.ConfigFile, System.IO.File.ReadAllText(game.ConfigFile).Replace("DismantleCollapsePreview = true", "DismantleCollapsePreview = false"));
            Assert.DoesNotContain("Destroying", game.Type("F10", "wait 15", "F6", "wait 30", "look"));
        }

        [Fact]
        public void SupportPreviewTellsSafeAndNotSafe()
        {
            using var game = new Game();
            // Aimed low, the ghost sits 4.5 m ahead and 0.2 m up and is called safe.
            Assert.Contains("[label at 24,165 80x45] Safe", game.Type("F6", "wait 15", "mouse 0 -5 1", "wait 30", "look"));
            Assert.True(game.Player.GetPlacementGhost().transform.position == new Vector3(0f, .2f, 4.5f));
            // F7 resets the aim before the beam is raised to 2.4 m up, 7 m ahead, where it is
            // marked not safe.
            Assert.Contains("Not safe", game.Type("select wood_beam", "F7", "wait 15", "mouse 0 11 1", "wait 30", "look"));
            Assert.True(game.Player.GetPlacementGhost().transform.position == new Vector3(0f, 2.4f, 7f));

            System.IO.File.WriteAllText(game.ConfigFile, System.IO.File.ReadAllText(game.ConfigFile).Replace("PlacementSupportPreview = true", "PlacementSupportPreview = false"));
            Assert.DoesNotContain("safe", game.Type("F10", "wait 15", "F6", "wait 15", "mouse 0 11 1", "wait 30", "look"));
        }

        [Fact]
        public void DismantledAndCollapsedMaterialsGoToTheInventory()
        {
            using var game = new Game();
            string said = game.Type("F6", "wait 30", "Mouse1", "wait 90");
            Assert.Empty(Pieces(game, "Wood wall"));
            Assert.Empty(Pieces(game, "Wood beam"));
            // Thirty plus 3 from the wall and the beam that fell with it, with a pick-up message
            // and no wood left lying.
            Assert.Equal(33, Wood(game));
            Assert.Contains("[HUD] Picked up Wood x1", said);
            Assert.DoesNotContain(Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "Wood");
        }

        [Fact]
        public void WhatDoesNotFitStaysWithAMessage()
        {
            using var game = new Game();
            string said = game.Type("E", "F6", "wait 30", "Mouse1", "wait 90");
            Assert.Contains("[HUD] Carry weight or inventory full: remaining materials are at the dismantled piece.", said);
            // Nothing is added to the 30, and all 3 wood stay as drops on the ground.
            Assert.Equal(30, Wood(game));
            Assert.Equal(3, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData.m_shared.m_name == "Wood").Sum(d => d.m_itemData.m_stack));
        }

        [Fact]
        public void WithoutTheCameraTheGamesOwnRaysAndReachHold()
        {
            using var game = new Game();
            // The game's own ray and 8 m reach: from the body's camera the wall is in reach, and
            // removing it leaves its wood on the ground, as the game does.
            game.Type("Mouse1", "wait 90");
            Assert.Empty(Pieces(game, "Wood wall"));
            Assert.Equal(30, Wood(game));
            Assert.Equal(3, Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.m_itemData.m_shared.m_name == "Wood").Sum(d => d.m_itemData.m_stack));
        }
    }
}
