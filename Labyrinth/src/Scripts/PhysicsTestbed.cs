/*
 * Sets up a test level that always draws geometry and debug geometry and plays the "Aqueducts"
 * music cue; loading and unloading just defer to RuntimeLevel.
 */
namespace Labyrinth.Scripts {
    using Labyrinth;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Util;

    public class PhysicsTestbed : RuntimeLevel {
        public PhysicsTestbed (Labyrinth.Game game, Level level)
            : base (game, level) {

            // These flags are forced on for this level whatever the game's draw settings.
            ForcedDrawFlags = DrawFlags.Geometry | DrawFlags.DebugGeometry;
        }

        protected override void OnPlayBGM () {
            Game.Audio.PlayCue("Music", "Aqueducts");
        }

        public override void OnLevelLoad (RuntimeLevel oldLevel) {
            base.OnLevelLoad(oldLevel);
        }

        public override void OnLevelUnload (RuntimeLevel newLevel) {
            base.OnLevelUnload(newLevel);
        }
    }
}
