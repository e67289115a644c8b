/*
 * Scripts the aqueduct level: it plays its music cue, wires zone and character events to handlers
 * when the level loads, and keeps two values marked as game state. Aram entering the seal zone
 * sets VerticalShaftSealed. Aram entering the teleport zone starts a background switch to the
 * queen arena level, and talking to Kimiya shows the next chatter line.
 */
using System;
using Microsoft.Xna.Framework;
using LabyrinthModel;
using Squared.Game;
using Squared.Task;
using Squared.Util.Event;
using Microsoft.Xna.Framework.Graphics;

namespace Labyrinth.Scripts {
    public class Aqueduct : RuntimeLevel {
        [IsGameState]
        public bool VerticalShaftSealed { get; set; }
        [IsGameState]
        public int ChatterCount { get; set; }

        public Aqueduct (Game game, Level level)
            : base(game, level) {
        }

        protected override void OnPlayBGM () {
            Game.Audio.PlayCue("Music", "Aqueducts");
        }

        public override void OnLevelLoad (RuntimeLevel oldLevel) {
            base.OnLevelLoad(oldLevel);

            SubscribeToObject("VerticalShaftSealZone", "Enter", VerticalShaftSealZone_Enter);
            SubscribeToObject("QueenArenaTeleport", "Enter", QueenArenaTeleport_Enter);

            // Triggers with a null alignment use the HintTrigger default, and two are placed at
            // (0.8, 0.85). A zone name that the level lacks yields a trigger that never fires.
            Using(new HintTrigger(this, "VerticalShaftStartZone", "Aqueducts_Hint_1", null));
            Using(new HintTrigger(this, "FirstGripPlateZone", "Aqueducts_Hint_2", new Vector2(0.8f, 0.85f)));
            Using(new HintTrigger(this, "SecondCheckpoint", "Aqueducts_Hint_5", null));
            Using(new HintTrigger(this, "ThirdCheckpoint", "Aqueducts_Hint_7", null));
            Using(new HintTrigger(this, "TriangleJumpZone", "Aqueducts_Hint_8", null));
            Using(new HintTrigger(this, "FourthCheckpoint", "Aqueducts_Hint_9", new Vector2(0.8f, 0.85f)));
            Using(new HintTrigger(this, "DropZone", "Aqueducts_Hint_10", null));
            Using(new HintTrigger(this, "RelativeSafetyZone", "Aqueducts_Hint_11", null));

            SubscribeToObject("Kimiya", "Talk", Kimiya_Talk);
        }

        public override void OnLevelUnload (RuntimeLevel newLevel) {
            base.OnLevelUnload(newLevel);
        }

        protected void Kimiya_Talk (EventInfo e) {
            const int chatterCount = 6;

            // Lines cycle through six strings: ChatterCount 0 shows Aqueducts_Chatter_1, 5 shows
            // Aqueducts_Chatter_6, and 6 wraps back to Aqueducts_Chatter_1.
            Game.ShowDialogue(
                String.Format("Aqueducts_Chatter_{0}", (ChatterCount % chatterCount) + 1)
            );

            ChatterCount += 1;
        }

        protected void VerticalShaftSealZone_Enter (EventInfo e) {
            var aram = e.Arguments as Aram;
            // Only Aram sets the flag, and nothing in this level script clears it.
            if (aram != null)
                VerticalShaftSealed = true;
        }

        protected void QueenArenaTeleport_Enter (EventInfo e) {
            var aram = e.Arguments as Aram;
            if (aram != null) {
                Game.Scheduler.Start(
                    Game.SwitchLevel("drowned_queen_arena.level", true), TaskExecutionPolicy.RunAsBackgroundTask
                );
            }
        }
    }
}
