/*
 * Runs a falling-fluid strip in a level. It draws a capped tile strip whose middle scrolls with
 * level time times the flow speed, keeps a looping flow sound playing and spawns spray particles
 * on alternate frame cycles. It never obstructs anything. The three tiles are resolved from a name
 * pattern whenever the name is set, at initialization and after tilesets reload. As an audio
 * emitter, its position is derived from its bounds, with zero velocity and facing.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util.Event;

namespace Labyrinth {
    public class RuntimeFallingFluid : BasicRuntimeRectangle<LevelFallingFluid>, IDisposable, Framework.IAudioEmitter {    
        public static Color DefaultColor = new Color(4, 46, 20, 127);

        public LabyrinthModel.TileInfo BeginTile;
        public LabyrinthModel.TileInfo MidTile;
        public LabyrinthModel.TileInfo EndTile;

        public Color Color = DefaultColor;
        public float Opacity = 1.0f;

        protected readonly Framework.LoopingCue FlowCue;

        protected string _TileName;

        public RuntimeFallingFluid (RuntimeLevel level, LevelFallingFluid fluid)
            : base(level, fluid) {
            FlowCue = new Framework.LoopingCue(Game.Audio, this, "Loops", "Water Fall");
        }

        /// <summary>
        /// Falls back to the geometry's tile name when no override is set; setting null restores
        /// that fallback and re-resolves the tiles.
        /// </summary>
        public string TileName {
            get {
                return _TileName ?? LevelGeometry.TileName;
            }
            set {
                _TileName = value;
                ResolveTiles();
            }
        }

        public override void Initialize () {
            base.Initialize();

            // A null collision list combined with ShouldObstruct returning false keeps the fluid
            // out of collisions.
            _CollisionList = Game.NullCollisionList;

            RuntimeLevel.EventBus.Subscribe(
                Game, "TilesetsReloaded", (info) => {
                    ResolveTiles();
                }
            );

            ResolveTiles();

            AllowWake = AllowSleep = true;
        }

        public override void Dispose () {
            FlowCue.Dispose();
        }

        /// <summary>
        /// The pattern's {piece} token becomes b, m or e, e.g. "falls_{piece}" resolves falls_b,
        /// falls_m and falls_e.
        /// </summary>
        private void ResolveTiles () {
            var tileName = TileName;

            BeginTile = Game.ResolveTile(tileName.Replace("{piece}", "b"));
            MidTile = Game.ResolveTile(tileName.Replace("{piece}", "m"));
            EndTile = Game.ResolveTile(tileName.Replace("{piece}", "e"));
        }

        public override void Draw (DrawFlags flags, DrawParams options) {
            _DrawList[0].Color = Color;

            if ((flags & DrawFlags.Geometry) == DrawFlags.Geometry) {
                var b = Bounds;

                // The camera bounds serve as a clip, but the strip clips only when the scroll is
                // zero, that is, when time or flow speed is zero. The negative, growing scroll is
                // wrapped inside the strip routine. Opacity fills all four channels to suit
                // premultiplied alpha.
                using (var bb = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied))
                    bb.DrawCappedBitmapStrip(
                        b, Game.Camera.Bounds, BeginTile, MidTile, EndTile,
                        (float)(-RuntimeLevel.LocalTime.Seconds * LevelGeometry.FlowSpeed),
                        RuntimeLevel.LocalTime,
                        new Color(Opacity, Opacity, Opacity, Opacity)
                    );
            }

            // Clears the debug-geometry flag so the base draw skips it.
            if ((flags & DrawFlags.DebugGeometry) == DrawFlags.DebugGeometry)
                flags = flags.Toggle(DrawFlags.DebugGeometry);

            base.Draw(flags, options);

            // The debug outline uses the fluid color at half its alpha.
            if ((flags & DrawFlags.DebugHUD) == DrawFlags.DebugHUD) {
                using (var pb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha))
                    _DrawList[0].DrawOutline(pb, new DrawParams { Color = new Color(Color.R, Color.G, Color.B, (byte)(Color.A / 2)) });
            }
        }

        public override void Update () {
            base.Update();

            var bounds = Bounds;
            // Play is called on every update while the fluid is active.
            FlowCue.Play();

            if (Game.FrameCycle(2))
                SpawnFlowParticles(bounds);
        }

        public override bool ShouldObstruct (ICollidable obj) {
            return false;
        }

        private void SpawnFlowParticles (Bounds bounds) {
            // Spray starts at a random point across the width, from 0.5 above to 3.5 below the
            // bottom edge. It moves upward (negative Y) at 1 to 1.33, drifts up to 0.66 sideways
            // and is tinted up to 40% toward white.
            var position = new Vector2(Game.RNG.NextFloat(bounds.TopLeft.X, bounds.BottomRight.X), bounds.BottomRight.Y + Game.RNG.NextFloat(-0.5f, 3.5f));
            var velocity = new Vector2(Game.RNG.NextFloat(-0.66f, 0.66f), Game.RNG.NextFloat(-1.0f, -1.33f));
            Game.SpawnSpray(position, Color.Lerp(Color, Colors.White, Game.RNG.NextFloat(0.0f, 0.4f)), velocity, 1.25f);
        }

        Vector2 Framework.IAudioEmitter.Position {
            get {
                var bounds = Bounds;
                return Framework.BoundsEmitter.ComputePosition(Game.Audio, ref bounds);
            }
        }

        Vector2 Framework.IAudioEmitter.Velocity {
            get {
                return Vector2.Zero;
            }
        }

        int Framework.IAudioEmitter.Facing {
            get {
                return 0;
            }
        }
    }
}
