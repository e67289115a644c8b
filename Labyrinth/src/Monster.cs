/*
 * Shared base for scripted enemy entities built from a level entity. It places the monster at the
 * entity's anchor, gives it health and flinch behavior, and makes it face -1. It also keeps the
 * entity's name, tints it while chain-locked and records when each attack starts.
 */
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public abstract class Monster<T> : ScriptedEntity<T>
        where T : LevelEntity {

        protected string _Name;

        [IsGameState]
        public long LastAttack = -9999 * Time.SecondInTicks;

        public Monster (RuntimeLevel runtimeLevel, T entity)
            : base(runtimeLevel, entity) {
            // Runs after the base constructor, so the anchor overrides any position the base may
            // have set.
            Position = entity.Anchor;
            CreateHealthPool();
            CreateFlinch();

            Facing = -1;
            _Name = entity.Name;
            PostUpdate(Obstruction.X);
        }

        public override void Draw (DrawFlags flags) {
            if (ChainLock != null)
                AddColor = ChainLock.GetColor();
            base.Draw(flags);
        }

        public override string ToString () {
            return _Name;
        }

        public override bool ShouldAttackHit(RuntimeEntity e) {
            // Attacks from a monster never hit a Kimiya; every other target is decided by the base
            // class.
            if (e is Kimiya)
                return false;

            return base.ShouldAttackHit(e);
        }

        protected override void OnAttackBegin() {
            base.OnAttackBegin();
            LastAttack = LocalTime.Ticks;
        }

        public override string Name {
            get { return _Name; }
        }
    }
}
