/*
 * A level script that plays its music cue, sets up hint triggers for named zones, and subscribes
 * handlers to named objects' events when the level loads. Two properties marked as game state
 * track how many chatter lines have been shown and whether the exit zone was entered. Entering the
 * teleport zone starts a level switch, and talking to the named character cycles through dialogue
 * lines.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth.Scripts {
    public class Resevoir : RuntimeLevel {
        [IsGameState]
        public int ChatterCount { get; set; }

        [IsGameState]
        public bool ExitReached { get; set; }

        public Resevoir (Game game, Level level)
            : base(game, level) {
        }

        protected override void OnPlayBGM () {
            Game.Audio.PlayCue("Music", "Aqueducts");
        }

        public override void OnLevelLoad (RuntimeLevel oldLevel) {
            // The base load runs first, before the hint triggers and subscriptions are added.
            base.OnLevelLoad(oldLevel);

            // Each trigger pairs a zone name with a hint key, numbered 1 to 11.
            Using(new HintTrigger(this, "JumpZone", "Resevoir_Hint_1"));
            Using(new HintTrigger(this, "MantleZone", "Resevoir_Hint_2"));
            Using(new HintTrigger(this, "ReboundZone", "Resevoir_Hint_3"));
            Using(new HintTrigger(this, "CheckpointZone", "Resevoir_Hint_4"));
            Using(new HintTrigger(this, "CombatZone", "Resevoir_Hint_5"));
            Using(new HintTrigger(this, "CrankGateZone", "Resevoir_Hint_6"));
            Using(new HintTrigger(this, "SwitchPlatformZone", "Resevoir_Hint_7"));
            Using(new HintTrigger(this, "PlatformCrankZone", "Resevoir_Hint_8"));
            Using(new HintTrigger(this, "StalkerGroupZone", "Resevoir_Hint_9"));
            Using(new HintTrigger(this, "SlideMobilityZone", "Resevoir_Hint_10"));
            Using(new HintTrigger(this, "SpikeReboundZone", "Resevoir_Hint_11"));

            // Handlers are attached by object name and event name.
            SubscribeToObject("AqueductsTeleport", "Enter", AqueductsTeleport_Enter);
            SubscribeToObject("ExitReachedZone", "Enter", ExitReachedZone_Enter);

            SubscribeToObject("Kimiya", "Talk", Kimiya_Talk);
        }

        public override void OnLevelUnload (RuntimeLevel newLevel) {
            base.OnLevelUnload(newLevel);
        }

        protected void AqueductsTeleport_Enter (EventInfo e) {
            var aram = e.Arguments as Aram;
            // Only entries whose event argument is an Aram start the switch; anything else is
            // ignored.
            if (aram != null)
                Game.Scheduler.Start(Game.SwitchLevel("aqueduct.level", true));
        }

        protected void ExitReachedZone_Enter (EventInfo e) {
            var aram = e.Arguments as Aram;
            // As with the teleport, only an Aram entering sets the flag.
            if (aram != null)
                ExitReached = true;
        }

        protected void Kimiya_Talk (EventInfo e) {
            const int numLines = 6;

            Game.ShowDialogue(String.Format("Aqueducts_Chatter_{0}", (ChatterCount % numLines) + 1));
            ChatterCount += 1;
        }
    }
}
