/*
 * Checks that shipped content matches names the code uses. The first test loads each level's XML
 * from the Content folder next to the test assembly. It compares the level's Script with the first
 * name in its list and looks up each remaining name with GetObjectByName. The second test checks
 * that the game's sprite dictionary holds the named sprites and that Aram has the named
 * animations. It also checks that ResolveTile returns non-null for the given tile name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Labyrinth.Tests {
    // The shipped content holds what the code asks for by name.
    public class ContentTests {
        /// <summary>
        /// In each array the first entry is the level's script name and the others are object names
        /// looked up in that level.
        /// </summary>
        static readonly Dictionary<string, string[]> ScriptNames = new Dictionary<string, string[]> {
            { "troupe.level", new[] { "Resevoir", "JumpZone", "MantleZone", "ReboundZone", "CheckpointZone", "CombatZone", "CrankGateZone",
                "SwitchPlatformZone", "PlatformCrankZone", "StalkerGroupZone", "SlideMobilityZone", "SpikeReboundZone", "AqueductsTeleport", "ExitReachedZone" } },
            { "aqueduct.level", new[] { "Aqueduct", "VerticalShaftSealZone", "QueenArenaTeleport", "VerticalShaftStartZone", "FirstGripPlateZone",
                "SecondCheckpoint", "ThirdCheckpoint", "TriangleJumpZone", "FourthCheckpoint", "DropZone", "RelativeSafetyZone" } },
            { "drowned_queen_arena.level", new[] { "DrownedQueenArena", "DrownedQueen", "IntroductionZone", "PedestalZone", "ExitZone", "LeftSideZone",
                "CenterPlatformZone", "RightSideZone", "ReturnToAqueducts", "PlatformLeftBarrier", "PlatformRightBarrier", "ExitBlock", "QueenPlatform1",
                "QueenPlatform2", "InitialBarrier", "SluiceRegion", "BelowWater", "ExitGateLower", "ExitGateUpper", "PlatformRightKimiya",
                "PlatformLeftKimiya", "LeftSideKimiya", "RightSideKimiya" } }
        };

        [Fact]
        public void EachLevelHoldsWhatItsScriptLooksUp () {
            foreach (var kvp in ScriptNames) {
                // The path comes from BaseDirectory, so the level files must be copied into the
                // test output folder.
                var level = Level.LoadFromXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", kvp.Key), Game.TypeResolver);
                Assert.Equal(kvp.Value[0], level.Script);
                // The loop starts at 1 because index 0 holds the script name, which is checked
                // separately.
                for (int i = 1; i < kvp.Value.Length; i++)
                    Assert.True(level.GetObjectByName(kvp.Value[i]) != null, kvp.Key + " lacks " + kvp.Value[i]);
            }
        }

        [Fact]
        public void TheSpritesTheCodeNamesAreLoaded () {
            var sprites = TestGame.Game.Sprites;
            foreach (var name in new[] { "Aram", "Kimiya", "Stalker", "Fish", "Drowned Queen", "Door (Prison)" })
                Assert.True(sprites.ContainsKey(name), "no sprite " + name);
            foreach (var anim in new[] { "Stand", "Jump", "Ledge Cling", "Mantle" })
                Assert.True(sprites["Aram"].Animations.ContainsKey(anim), "Aram lacks " + anim);
            Assert.NotNull(TestGame.Game.ResolveTile("Common\\missing"));
        }
    }
}
