/*
 * Moves a rectangular platform along a path of level nodes. PathEvaluator turns a node index plus
 * a fraction toward the next node into a point, wrapping or clamping the index; PathWalker
 * searches for the fraction change that moves that point a requested straight-line distance. Each
 * Update the platform reads its speed, lets the walker advance _CurrentNode and _InternodePosition
 * in place, and applies the returned displacement. Drawing uses begin, middle and end tiles chosen
 * by the platform's orientation, and can trace the sampled path with node labels.
 */
namespace Labyrinth
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Util;
    using Squared.Game;
    using Squared.Game.Graph;
    using Squared.Task;

    /// <summary>
    /// Path, repeat flag and path type are read through delegates on every call, so changes to the
    /// level data take effect without rebuilding the evaluator.
    /// </summary>
    public class PathEvaluator {
        public readonly Func<GamePath> GetPath;
        public readonly Func<Vector2> GetDefaultValue;
        public readonly Func<bool> GetRepeatPath;
        public readonly Func<PathType> GetPathType;

        public readonly InterpolatorSource<Vector2> GetPathNode;
        public readonly RuntimeLevel RuntimeLevel;

        /// <summary>
        /// Returned for an empty path, for a node that resolves to null, or when the lookup throws.
        /// </summary>
        public Vector2 DefaultValue = Vector2.Zero;

        public PathEvaluator (RuntimeLevel runtimeLevel, Func<GamePath> getPath, Func<bool> getRepeatPath, Func<PathType> getPathType) {
            RuntimeLevel = runtimeLevel;
            GetPath = getPath;
            GetRepeatPath = getRepeatPath;
            GetPathType = getPathType;
            GetPathNode = new InterpolatorSource<Vector2>(_GetPathNode);
        }

        protected Vector2 _GetPathNode (int index) {
            var path = GetPath();
            if (path.Count == 0)
                return DefaultValue;

            // Out-of-range indices wrap once when repeating and clamp otherwise: with 4 nodes, -1
            // becomes 3 and 4 becomes 0 when repeating, but 0 and 3 when not.
            if (index < 0) {
                if (GetRepeatPath())
                    index += path.Count;
                else
                    index = 0;
            } else if (index >= path.Count) {
                if (GetRepeatPath())
                    index -= path.Count;
                else
                    index = path.Count - 1;
            }

            try {
                var node = path[index].Resolve(RuntimeLevel);
                if (node != null)
                    return node.Anchor;
            } catch {
            }
            return DefaultValue;
        }

        public Vector2 Evaluate (int index, float windowPosition) {
            // A negative fraction borrows from earlier nodes, so (2, -0.25) is evaluated as (1,
            // 0.75).
            while (windowPosition < 0) {
                index -= 1;
                windowPosition += 1;
            }

            if (GetPathType() == PathType.Bezier)
                return Interpolators<Vector2>.Cubic(GetPathNode, index, windowPosition);
            else
                return Interpolators<Vector2>.Linear(GetPathNode, index, windowPosition);
        }
    }

    public class PathWalker {
        public readonly PathEvaluator Evaluator;
        public readonly float InitialStep = 0.02f, Epsilon = 0.01f;
        public readonly int MaxStepCount = 20;

        public PathWalker (PathEvaluator evaluator) {
            Evaluator = evaluator;
        }

        /// <summary>
        /// Updates the node and fraction in place and returns the displacement from the starting
        /// point; a zero distance returns zero without touching them.
        /// </summary>
        public Vector2 Advance(float distance, ref int currentNode, ref float internodePosition) {
            float currentDistance = 0f;
            int remainingSteps = MaxStepCount;
            Vector2 delta = new Vector2(0, 0);
            Vector2 value;
            bool reversed = false;
            var sign = Math.Sign(distance);
            float step = sign * InitialStep;

            if (sign == 0)
                return Vector2.Zero;

            bool repeatPath = Evaluator.GetRepeatPath();
            var pathCount = Evaluator.GetPath().Count;

            var previousValue = Evaluator.Evaluate(currentNode, internodePosition);

            // Each try steps the fraction, measures the chord from the starting point, and stops
            // once it is within Epsilon of the wanted length. After the first overshoot the step
            // flips sign and then halves after every try: a 0.02 step that overshoots is undone by
            // -0.02, and the search continues at -0.01. After MaxStepCount tries the last value is
            // kept, even if it misses.
            while (remainingSteps > 0) {
                remainingSteps -= 1;
                internodePosition += step;

                value = Evaluator.Evaluate(currentNode, internodePosition);

                delta = value - previousValue;
                currentDistance = delta.Length();

                var difference = Math.Abs(distance) - currentDistance;

                if (Math.Abs(difference) < Epsilon)
                    break;

                if (reversed)
                    step *= 0.5f;

                // step * sign is positive while the fraction moves further along the travel
                // direction, so the direction flips when the chord is too long and the step still
                // moves further, or too short and it moves back.
                if (Math.Sign(difference) != Math.Sign(step * sign)) {
                    reversed = true;
                    step = -step;
                }
            }

            // Carries whole units of fraction into the node index. With 4 nodes and repeat on,
            // node 3 at 1.3 becomes node 0 at 0.3; with repeat off it stops at node 3, fraction 0.
            // Running off the start without repeat leaves node 0 at -1, which the clamp below
            // raises to 0.
            while (Math.Abs(internodePosition) > 1) {
                var nodeStep = 1 * Math.Sign(internodePosition);

                currentNode += Math.Sign(internodePosition);
                if (currentNode < 0) {
                    if (repeatPath) {
                        internodePosition -= nodeStep;
                        currentNode = pathCount - 1;
                    } else {
                        currentNode = 0;
                        internodePosition = nodeStep;
                    }
                } else if (currentNode >= pathCount) {
                    if (repeatPath) {
                        internodePosition -= nodeStep;
                        currentNode = 0;
                    } else {
                        currentNode = pathCount - 1;
                        internodePosition = 0;
                    }
                } else {
                    internodePosition -= nodeStep;
                }
            }

            // Without repeat the platform cannot go before the first node or past the last.
            if (!repeatPath) {
                if (currentNode == 0)
                    internodePosition = Math.Max(0, internodePosition);
                else if (currentNode == pathCount - 1)
                    internodePosition = Math.Min(0, internodePosition);
            }

            // The displacement is measured after wrapping and clamping, so it matches the stored
            // state rather than the raw search result.
            value = Evaluator.Evaluate(currentNode, internodePosition);
            delta = value - previousValue;
            return delta;
        }
    }

    public class RuntimeMovingPlatform : BasicRuntimeRectangle<LevelMovingPlatform>, IRideable
    {
        public const float CurveStep = 0.02f;

        // Evaluates control nodes
        protected PathEvaluator PathEvaluator;
        protected PathWalker PathWalker;

        /// <summary>
        /// Position along the path, advanced in place by PathWalker each Update.
        /// </summary>
        [IsGameState]
        protected int _CurrentNode;
        [IsGameState]
        protected float _InternodePosition;

        public RuntimeMovingPlatform(RuntimeLevel level, LevelMovingPlatform platform)
            : base(level, platform)
        {
            PathEvaluator = new PathEvaluator(level, () => LevelGeometry.Path, () => LevelGeometry.RepeatPath, () => LevelGeometry.PathType);
            PathWalker = new PathWalker(PathEvaluator);
        }

        bool IRideable.TryBeginRiding(IRider rider)
        {
            // Dictionary.Add throws if this rider is already present.
            _Riders.Add(rider, true);
            return true;
        }

        bool IRideable.TryStopRiding(IRider rider)
        {
            return _Riders.Remove(rider);
        }

        protected Dictionary<IRider, bool> _Riders = new Dictionary<IRider, bool>();

        public override void Initialize()
        {
            base.Initialize();

            // Start our path from an appropriate location
            Anchor = PathEvaluator.Evaluate(_CurrentNode, _InternodePosition) - (LevelGeometry.Size * LevelGeometry.PathAlignment);
            // Anchor is placed so that the point Size * PathAlignment away from it lies on the
            // path: size (64, 16) with alignment (0.5, 0.5) puts the path point 32 and 8 units in
            // from the anchor. The level is then told that the bounds moved.
            RuntimeLevel.ObjectBoundsChanged(this);

            // Tile lookups are redone when tilesets reload.
            RuntimeLevel.EventBus.Subscribe(Game, "TilesetsReloaded", (e) => {
                ResolveTiles();
            });

            ResolveTiles();

            AllowWake = AllowSleep = true;
        }

        protected void ResolveTiles()
        {
            // {direction} becomes h when the platform is wider than tall and v otherwise, and
            // {piece} becomes b, m or e, so a wide platform named "plat_{direction}_{piece}"
            // resolves "plat_h_b", "plat_h_m" and "plat_h_e".
            var prebuiltTileName = LevelGeometry.TileName.Replace(
                "{direction}", 
                (Math.Abs(LevelGeometry.Size.X) > Math.Abs(LevelGeometry.Size.Y)) 
                    ? "h" : "v"
            );

            BeginTile = Game.ResolveTile(prebuiltTileName.Replace("{piece}", "b"));
            MidTile = Game.ResolveTile(prebuiltTileName.Replace("{piece}", "m"));
            EndTile = Game.ResolveTile(prebuiltTileName.Replace("{piece}", "e"));
        }

        private LabyrinthModel.TileInfo BeginTile, MidTile, EndTile;

        public override void Update()
        {
            base.Update();

            if (LevelGeometry.Speed == null)
                return;

            // Signed distance for this update; a negative value runs the path backward and zero
            // leaves the platform still.
            var distance = LevelGeometry.Speed.Evaluate(Game);
            var delta = PathWalker.Advance(distance, ref _CurrentNode, ref _InternodePosition);

            ApplyMotion(delta);
        }

        public override void Draw(DrawFlags flags, DrawParams options)
        {
            // The caller's flags are kept so the debug path below is drawn only when requested,
            // not when DebugGeometry is forced as a fallback for missing tiles.
            var sourceFlags = flags;

            var haveTiles = (BeginTile != null) && (MidTile != null) && (EndTile != null);

            if (flags.Check(DrawFlags.Geometry)) {
                if (haveTiles) {
                    using (var bb = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied)) {
                        bb.DrawCappedBitmapStrip(Bounds, null, BeginTile, MidTile, EndTile, 0, RuntimeLevel.LocalTime);
                    }
                } else {
                    // Without all three tiles, the base draw shows debug geometry instead.
                    flags |= DrawFlags.DebugGeometry;
                }
            }

            base.Draw(flags, options);

            if (sourceFlags.Check(DrawFlags.DebugGeometry) && LevelGeometry.Path.Count > 0) {
                const float unit = 0.05f;

                var debugAlpha = 1f;

                var pathPoints = new List<Microsoft.Xna.Framework.Graphics.VertexPositionColor>();
                // Lines are faint unless the platform is selected.
                var color = new Color(Colors.White, flags.Check(DrawFlags.Selected) ? debugAlpha : 0.33f);

                using (var sb = Render.StringBatch.New(Game.PendingFrame, drawOrder: DrawLayers.Debug, material: Game.Materials.ScreenSpaceBitmap[BlendModes.AlphaPremultiplied], sourceBatch: Game.SpriteBatch, defaultFont: Game.EditorFont)) {
                    var count = LevelGeometry.Path.Count;
                    // A non-repeating path has one segment fewer than it has nodes; the last
                    // node's label is added after the loop.
                    if (!(LevelGeometry.RepeatPath))
                        count -= 1;

                    for (var i = 0; i < count; i++) {
                        // Each segment is sampled at 0.05 fraction steps into one line strip.
                        for (var x = 0f; x <= 1f; x += unit) {
                            var value = PathEvaluator.Evaluate(i, x);
                            pathPoints.Add(new VertexPositionColor(new Vector3(value, 0), color));
                        }

                        // Labels sit at each node's anchor in screen space, found by subtracting
                        // the camera viewport position.
                        if (i < LevelGeometry.Path.Count)
                            sb.Add(new Labyrinth.Render.StringDrawCall(
                                LevelGeometry.Path[i].Name,
                                PathEvaluator.GetPathNode(i) - Game.Camera.ViewportPosition
                            ));
                    }

                    // Repeating the first vertex closes the loop.
                    if (LevelGeometry.RepeatPath)
                        pathPoints.Add(pathPoints[0]);

                    if (count < LevelGeometry.Path.Count)
                        sb.Add(new Labyrinth.Render.StringDrawCall(
                            LevelGeometry.Path[count].Name,
                            PathEvaluator.GetPathNode(count) - Game.Camera.ViewportPosition
                        ));
                }

                using (var bb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    bb.Add(Labyrinth.Render.PrimitiveDrawCall.New(PrimitiveType.LineStrip, pathPoints.ToArray()));
                }
            }
        }
    }
}
