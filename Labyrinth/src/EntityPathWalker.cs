/*
 * Moves an entity along a path of named nodes. The PathEvaluator reads Path, RepeatPath and
 * PathType through lambdas. Update advances the PathWalker by Speed, applies the motion to the
 * entity and undoes the step when the entity could not move as asked. Reaching the last node
 * completes any future handed out by WaitUntilFinished.
 */
namespace Labyrinth {
    using System;
    using Microsoft.Xna.Framework;
    using Squared.Task;
    using Squared.Util;

    public class EntityPathWalker {
        public readonly RuntimeEntity       Entity;
        public readonly PathEvaluator       Evaluator;
        public readonly PathWalker          Walker;

        public GamePath                     Path;
        public bool                         RepeatPath;
        public PathType                     PathType;

        public float                        Speed;

        protected int                       _CurrentPathNode;
        protected float                     _InternodePosition;

        public EntityPathWalker (RuntimeEntity entity) {
            Entity = entity;

            var level = entity.RuntimeLevel;

            // Lambdas let the evaluator see later changes to these fields without being rebuilt.
            Evaluator = new PathEvaluator(level,
                () => Path,
                () => RepeatPath,
                () => PathType
            );
            Walker = new PathWalker(Evaluator);
        }

        public void SetPath (params string[] nodeNames) {
            var gpath = new GamePath();

            foreach (var name in nodeNames) {
                gpath.Add(new GameNodeReference(name));
            }

            Path = gpath;
            // A new path always starts again at its first node.
            Reset();
        }

        public void Reset () {
            _CurrentPathNode = 0;
            _InternodePosition = 0;
        }

        public Vector2 Update () {
            if (Path == null)
                return Vector2.Zero;

            var previousPathNode = _CurrentPathNode;
            var previousInternodePosition = _InternodePosition;

            // Advance moves the node index and inter-node position through ref; the copies above
            // allow a rollback.
            var desiredMotion = Walker.Advance(Speed, ref _CurrentPathNode, ref _InternodePosition);
            var actualMotion = Entity.ApplyMotion(desiredMotion);

            // If the actual squared length differs from the desired one by more than 0.25, the
            // move counts as blocked; progress is restored so the same step is tried next update.
            if (Math.Abs(desiredMotion.LengthSquared() - actualMotion.LengthSquared()) > 0.25f) {
                _CurrentPathNode = previousPathNode;
                _InternodePosition = previousInternodePosition;
                return Vector2.Zero;
            } else {
                // Fires only on the update that reaches the last node, not on later updates that
                // stay there.
                if ((_CurrentPathNode == Path.Count - 1) &&
                    (previousPathNode < (Path.Count - 1))
                ) {
                    // The field is cleared before Complete, so a WaitUntilFinished call made
                    // afterwards gets a fresh future.
                    var os = _OnFinish;
                    if (os != null) {
                        _OnFinish = null;
                        os.Complete();
                    }
                }
            }

            return actualMotion;
        }

        protected IFuture _OnFinish;

        /// <summary>
        /// Every caller gets the same pending future until it completes.
        /// </summary>
        public IFuture WaitUntilFinished () {
            if (_OnFinish == null)
                _OnFinish = new SignalFuture();

            return _OnFinish;
        }
    }
}
