/*
 * Level placement that produces an ExperienceOrb from the runtime level and this placement.
 */
using Microsoft.Xna.Framework;
using Squared.Game;

namespace Labyrinth {
    public class LevelExperienceOrb : LevelEntity {
        protected override RuntimeEntity CreateRuntimeEntity (RuntimeLevel level) {
            return new ExperienceOrb(level, this);
        }
    }
}
