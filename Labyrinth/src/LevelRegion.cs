/*
 * Defines the serialized region data placed in a level and the runtime region built from it. The
 * LevelRegion subclasses carry per-kind settings. RuntimeRegion links back to one of them, counts
 * entities through OnEntityEnter and OnEntityLeave, and broadcasts Enter and Leave on the level's
 * event bus. For a reunion region it emits sparkles at the reunion node until Aram arrives, then
 * hands that node to Kimiya; it also acts as an audio emitter placed from its bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using LabyrinthModel;
using Squared.Task;

namespace Labyrinth {
    public abstract class LevelRegion : Squared.Game.Graph.INode, IHasBounds, IHasAnchor, INamedObject {
        public Bounds Bounds;

        /// <summary>
        /// Set by the RuntimeRegion constructor; XmlIgnore keeps this runtime link out of
        /// serialization.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public RuntimeRegion RuntimeRegion;

        public LevelRegion () {
            Name = null;
        }

        /// <summary>
        /// Regions are leaves in the object graph: they report no children and throw if one is
        /// added.
        /// </summary>
        IEnumerable<Squared.Game.Graph.INode> Squared.Game.Graph.INode.GetChildren () {
            yield break;
        }

        void Squared.Game.Graph.INode.AddChild (Squared.Game.Graph.INode child) {
            throw new InvalidOperationException();
        }

        [System.Xml.Serialization.XmlIgnore]
        Bounds IHasBounds.Bounds {
            get {
                return Bounds;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Vector2 Anchor {
            get {
                return Bounds.TopLeft;
            } set {
                var size = Bounds.BottomRight - Bounds.TopLeft;
                Bounds.TopLeft = value;
                Bounds.BottomRight = value + size;
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public Vector2 Size {
            get {
                return Bounds.BottomRight - Bounds.TopLeft;
            } set {
                // Resizing keeps the top-left corner fixed and moves only the bottom-right.
                Bounds.BottomRight = Bounds.TopLeft + value;
            }
        }

        public string Name {
            get;
            set;
        }
    }

    public class LevelCameraRegion : LevelRegion {
        public float? MinX, MaxX, MinY, MaxY;
        [System.Xml.Serialization.XmlIgnore]
        public long LastActive;

        public LevelCameraRegion () {
        }
    }

    public class LevelReunionRegion : LevelRegion {
        public string ReunionNodeName;

        public LevelReunionRegion () {
        }
    }

    public class LevelTriggerRegion : LevelRegion {
        public LevelTriggerRegion () {
        }
    }

    public class RuntimeRegion : IHasBounds, IHasAnchor, INamedObject, Labyrinth.Framework.IAudioEmitter, IUpdateable {
        public readonly RuntimeLevel RuntimeLevel;
        public readonly LevelRegion LevelRegion;
        [IsGameState]
        protected bool _EmitSparklies = false;
        protected LevelNode ReunionNode;
        protected int _EntitiesInside;

        protected Bounds _Bounds;
        public Bounds Bounds {
            get {
                return _Bounds;
            }
            set {
                // Every assignment is reported to RuntimeLevel.ObjectBoundsChanged; the
                // constructor writes _Bounds directly, which skips that report.
                _Bounds = value;
                RuntimeLevel.ObjectBoundsChanged(this);
            }
        }

        public Vector2 Anchor {
            get {
                return Bounds.TopLeft;
            }
        }

        public string Name {
            get {
                if (LevelRegion != null)
                    return LevelRegion.Name;
                return null;
            }
        }

        public Game Game {
            get {
                return RuntimeLevel.Game;
            }
        }

        /// <summary>
        /// Regions start as not wakeable and sleepable. Initialize turns waking on for a reunion
        /// region with a valid node, and Aram entering turns it off again.
        /// </summary>
        public bool AllowWake {
            get;
            set;
        }

        public bool AllowSleep {
            get;
            set;
        }

        /// <summary>
        /// levelRegion must not be null, because its Bounds is read before this body runs.
        /// </summary>
        public RuntimeRegion (RuntimeLevel runtimeLevel, LevelRegion levelRegion)
            : this(runtimeLevel, levelRegion.Bounds) {

            LevelRegion = levelRegion;
            LevelRegion.RuntimeRegion = this;
        }

        public RuntimeRegion (RuntimeLevel runtimeLevel, Bounds bounds) {
            RuntimeLevel = runtimeLevel;
            _Bounds = bounds;
            AllowWake = false;
            AllowSleep = true;
        }

        public void Initialize () {
            var lrr = LevelRegion as LevelReunionRegion;
            object reunionNode;
            if (lrr != null && RuntimeLevel.Level.GetObjectByName(lrr.ReunionNodeName, out reunionNode)) {
                ReunionNode = reunionNode as LevelNode;
                // Sparkles and waking start together and stay on until Aram enters. Update relies
                // on ReunionNode being set whenever sparkles are on, so a name that is no node
                // leaves both off.
                _EmitSparklies = AllowWake = (ReunionNode != null);
            }
        }

        public void OnEntityEnter (RuntimeEntity entity) {
            // Listeners run before the count changes, so during Enter, State and Count still show
            // the value from before this entity arrived; Leave works the same way.
            RuntimeLevel.EventBus.Broadcast(this, "Enter", entity);
            _EntitiesInside++;
            // Every later entry by Aram repeats the hand-off to Kimiya; only the sparkles and
            // waking stay off.
            if ((ReunionNode != null) && (entity is Aram)) {
                RuntimeLevel.Players.Kimiya.SetReunionNode(ReunionNode);
                _EmitSparklies = AllowWake = false;
            }
        }

        public void OnEntityLeave (RuntimeEntity entity) {
            RuntimeLevel.EventBus.Broadcast(this, "Leave", entity);
            // Enter and Leave must pair up: the count is not clamped, so an unmatched Leave makes
            // it negative and State false.
            _EntitiesInside--;
        }

        public bool State {
            get {
                return _EntitiesInside > 0;
            }
        }

        public int Count {
            get {
                return _EntitiesInside;
            }
        }

        public void Update () {
            // Each sparkle starts within 6 units of the node's anchor on both axes, with a
            // horizontal speed between -1 and 1 and a vertical speed between -1 and -0.5.
            if (_EmitSparklies && Game.FrameCycle(6))
                Game.SpawnSparkle(
                    ReunionNode.Anchor + new Vector2(Game.RNG.NextFloat(-6, 6), Game.RNG.NextFloat(-6, 6)),
                    new Vector2(Game.RNG.NextFloat(-1, 1), Game.RNG.NextFloat(-1, -0.5f))
                );
        }

        Vector2 Labyrinth.Framework.IAudioEmitter.Position {
            get {
                var bounds = Bounds;
                // The position is computed from a copy of the bounds passed by reference; the
                // region reports no motion and a facing of 0.
                return Labyrinth.Framework.BoundsEmitter.ComputePosition(Game.Audio, ref bounds);
            }
        }

        Vector2 Labyrinth.Framework.IAudioEmitter.Velocity {
            get {
                return Vector2.Zero;
            }
        }

        int Labyrinth.Framework.IAudioEmitter.Facing {
            get {
                return 0;
            }
        }
    }
}
