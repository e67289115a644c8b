/*
 * Placement records for a level that lazily create one runtime entity per RuntimeLevel.
 * GetRuntimeEntity rebuilds the entity when none is cached or the cached one belongs to another
 * level, and places it at Anchor. Subclasses only choose the runtime type to create. In the node
 * graph these records are leaves with no children.
 */
using System;
using System.Collections.Generic;
using Labyrinth.Monsters;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Game.Graph;

namespace Labyrinth
{
    public abstract class LevelEntity : INode, INamedObject {
        [System.Xml.Serialization.XmlIgnore]
        protected RuntimeEntity _RuntimeEntity;

        protected Vector2 _Anchor;

        public string Name { get; set; }

        public Vector2 Anchor {
            get {
                return _Anchor;
            }
            set {
                // The setter stores the result of Round(2) rather than the raw value.
                _Anchor = value.Round(2);
            }
        }

        protected abstract RuntimeEntity CreateRuntimeEntity (RuntimeLevel level);

        public void InvalidateRuntimeEntity () {
            _RuntimeEntity = null;
        }

        public RuntimeEntity GetRuntimeEntity (RuntimeLevel level) {
            if ((_RuntimeEntity == null) || (_RuntimeEntity.RuntimeLevel != level)) {
                var e = CreateRuntimeEntity(level);
                // Position is copied only at creation, so later Anchor changes reach the cached
                // entity only after InvalidateRuntimeEntity or a level change.
                e.Position = this.Anchor;
                _RuntimeEntity = e;
            }

            return _RuntimeEntity;
        }

        /// <summary>
        /// Leaf node: the enumeration is always empty, and AddChild throws.
        /// </summary>
        public IEnumerable<INode> GetChildren()
        {
            yield break;
        }

        public void AddChild(INode child)
        {
            throw new NotImplementedException();
        }
    }

    public class LevelStalker : LevelEntity {
        public GamePath PatrolPath = new GamePath();

        protected override RuntimeEntity CreateRuntimeEntity(RuntimeLevel level)
        {
            return new Stalker(level, this);
        }
    }

    public class LevelFish : LevelEntity
    {
        protected override RuntimeEntity CreateRuntimeEntity(RuntimeLevel level)
        {
            return new Fish(level, this);
        }
    }
}
