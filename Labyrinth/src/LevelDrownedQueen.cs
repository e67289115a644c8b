/*
 * Level placement whose runtime entity is a DrownedQueen built from the runtime level and this
 * placement.
 */
using Microsoft.Xna.Framework;
using Squared.Game;
using Labyrinth.Monsters;

namespace Labyrinth {
    public class LevelDrownedQueen : LevelEntity {
        protected override RuntimeEntity CreateRuntimeEntity (RuntimeLevel level) {
            return new DrownedQueen(level, this);
        }
    }
}
