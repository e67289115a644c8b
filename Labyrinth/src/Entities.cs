/*
 * Defines a small record pairing a trigger context with an anchor point, and a sprite-drawing
 * entity built on an Animator. SpriteEntity resolves named markers in the current sprite group
 * into positions, mirroring them horizontally by render facing, and draws frames offset by an
 * origin. That origin is the group's "Origin" marker or, failing that, the frame's bottom centre.
 * Animations start through PlayAnimation. An optional end trigger is kept in a field until either
 * the wrapper iterator takes it and runs it when the animation ends, or the next PlayAnimation
 * call fires it early. Every method that reads the sprite group returns early or returns null
 * while the Animator has no group.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Game.Animation;
using Squared.Task;
using Squared.Util;
using LabyrinthModel;
using Labyrinth.Render;

namespace Labyrinth {
    public class AttackImpactInfo : IHasAnchor, IHasTriggerContext {
        public String TriggerContext { get; set; }
        public Vector2 Anchor { get; set; }

        public override string ToString () {
            // Each coordinate is given with one decimal place and optional leading digits. For
            // example, an anchor of (12, 340.55) in context "Hit" gives "Hit @ (12.0, 340.6)".
            return String.Format("{0} @ ({1:#####.0}, {2:#####.0})", TriggerContext, Anchor.X, Anchor.Y);
        }
    }

    public class SpriteEntity : RuntimeEntity, ISpriteContextTarget, Framework.IAudioEmitter {
        public String SpriteName;
        public Animator Animator = new Animator();
        public SpriteContext SpriteContext;
        /// <summary>
        /// Passed as the batch layer to every draw call this entity makes.
        /// </summary>
        public int Layer = 200;
        [IsGameState]
        public int Facing = 1;
        public float Scale = 1f;
        public Color MultiplyColor = Color.White;
        public Color AddColor = Color.TransparentBlack;

        /// <summary>
        /// When set, Update skips Animator.Update, so the current frame stays on screen.
        /// </summary>
        protected bool LockAnimation;
        /// <summary>
        /// Inverts the facing used for drawing and marker resolution only; Facing itself is left
        /// unchanged.
        /// </summary>
        protected bool FlipFacing;
        private Action _AnimationEndTrigger = null;

        public SpriteEntity (RuntimeLevel runtimeLevel)
            : base(runtimeLevel) {
                // The Animator reads time from the entity's LocalTime, so animations follow that
                // clock.
                Animator.TimeProvider = LocalTime;
                // Starts with no sprite group; the Group null checks below then make drawing and
                // marker lookups do nothing.
                Animator.SetFrame(null, 0);
                this.SpriteContext = new SpriteContext(this);
        }

        /// <summary>
        /// Because this is an iterator, the trigger is read and cleared from the field only on the
        /// first MoveNext, not when the wrapper is created. Clearing it stops PlayEndTrigger from
        /// firing it again. Finally.Do runs the trigger when the using block exits, whether the
        /// inner animation finishes or the enumerator is disposed early.
        /// </summary>
        protected IEnumerator<AnimCmd> _Animation_RunTrigger (IEnumerator<AnimCmd> inner) {
            var trigger = _AnimationEndTrigger;
            _AnimationEndTrigger = null;

            using (Finally.Do(trigger))
            using (inner) {
                while (inner.MoveNext()) {
                    yield return inner.Current;
                }
            }
        }

        public override void Initialize () {
            base.Initialize();
        }

        public Sprite Sprite {
            get {
                return Game.Sprites[SpriteName];
            }
        }

        public override void Update () {
            base.Update();

            if (!LockAnimation)
                Animator.Update();
        }

        protected void SetAttackRay (string marker1, string marker2, float thickness) {
            if (Animator.Group == null)
                return;

            var origin = GetDrawOrigin(Animator.Frame);
            var point1 = ResolveMarker(marker1);
            var point2 = ResolveMarker(marker2);

            if (!(point1.HasValue && point2.HasValue))
                return;

            if (_AttackShape == null)
                _AttackShape = new DrawablePolygon(new Vector2[4]);

            // dirVec is the unit direction between the markers scaled to half the thickness. Its
            // two perpendiculars put a corner on each side of both endpoints. For example, markers
            // (0,0) and (10,0) with thickness 4 give corners 2 units above and below each end.
            // Subtracting origin makes the vertices relative to the draw origin.
            var dirVec = Vector2.Normalize(point2.Value - point1.Value) * (thickness / 2);
            _AttackShape.SetVertex(0, point1.Value + dirVec.PerpendicularLeft() - origin);
            _AttackShape.SetVertex(1, point1.Value + dirVec.Perpendicular() - origin);
            _AttackShape.SetVertex(2, point2.Value + dirVec.Perpendicular() - origin);
            _AttackShape.SetVertex(3, point2.Value + dirVec.PerpendicularLeft() - origin);
        }

        protected virtual Vector2 GetDrawPosition () {
            return Position;
        }

        public static Vector2 GetDrawOrigin (SpriteGroup group, int frameIndex, int facing) {
            var frameSize = group.FrameSizes[frameIndex];

            SpriteGroupMarker originMarker;
            // The default origin is the bottom centre of the frame; for example, a 64x96 frame
            // gives (32, 96). An "Origin" marker replaces it only if it resolves for this frame.
            var result = new Vector2(frameSize.X * 0.5f, frameSize.Y * 1.00f);
            if (group.Markers.TryGetValue("Origin", out originMarker)) {
                result = ResolveMarker(originMarker, group, frameIndex, facing) ?? result;
            }

            return result;
        }

        protected virtual Vector2 GetDrawOrigin (int frameIndex) {
            var group = (SpriteGroup)Animator.Group;
            return GetDrawOrigin(group, frameIndex, GetRenderFacing());
        }

        public static Vector2? ResolveMarker (SpriteGroupMarker marker, SpriteGroup group, int frameIndex, int facing) {
            // A marker may have no position on a given frame, in which case Resolve returns null
            // and so does this method.
            var markerPosition = marker.Resolve(frameIndex);
            if (markerPosition.HasValue) {
                var frame = group[frameIndex];
                var drawnWidth = frame.Width;
                return ToWorldSpace(facing, drawnWidth, markerPosition.Value, Vector2.Zero);
            } else
                return null;
        }

        protected Vector2? ResolveMarker (SpriteGroupMarker marker) {
            if (Animator.Group == null)
                return null;

            return ResolveMarker(marker, (SpriteGroup)Animator.Group, Animator.Frame, GetRenderFacing());
        }

        /// <summary>
        /// Renders with the opposite of Facing when FlipFacing is set.
        /// </summary>
        protected int GetRenderFacing () {
            if (FlipFacing)
                return -Facing;
            else
                return Facing;
        }

        protected Vector2? ResolveMarker (string name) {
            if (Animator.Group == null)
                return null;

            SpriteGroupMarker marker;
            if (((SpriteGroup)Animator.Group).Markers.TryGetValue(name, out marker))
                return ResolveMarker(marker);
            else
                return null;
        }

        /// <summary>
        /// For negative facing, x is mirrored within the frame. For example, width 64 and marker x
        /// = 10 give 54; y is never changed.
        /// </summary>
        private static Vector2 ToWorldSpace (int facing, int frameWidth, Vector2 markerPosition, Vector2 entityPosition) {
            var position = markerPosition;
            if (facing < 0)
                position = new Vector2(frameWidth - position.X, position.Y);

            return entityPosition + position;
        }

        Vector2 ISpriteContextTarget.ToWorldSpace (Vector2 markerPosition) {
            var group = (SpriteGroup)Animator.Group;
            var frame = group[Animator.Frame];
            var drawnWidth = frame.Width;
            var origin = GetDrawOrigin(group, Animator.Frame, GetRenderFacing());
            // Unlike the static resolver, this adds Position minus the draw origin, placing the
            // marker in world coordinates where the sprite is drawn.
            return ToWorldSpace(GetRenderFacing(), drawnWidth, markerPosition, Position - origin);
        }

        public override void Draw (DrawFlags flags) {
            var group = (SpriteGroup)Animator.Group;
            if (group == null)
                return;

            var position = GetDrawPosition();
            var origin = GetDrawOrigin(Animator.Frame);

            if (flags.Check(DrawFlags.Entities))
                this.Draw(position, origin, Scale, MultiplyColor, AddColor);

            if (flags.Check(DrawFlags.DebugEntities)) {
                using (var pb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    Primitives.OutlinedQuad(pb, Bounds, Colors.White);
                }
            }

            if (flags.Check(DrawFlags.DebugHUD)) {
                var drawColor = new Color(255, 255, 255, 127);
                using (var pb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    foreach (var kvp in group.Markers) {
                        var worldSpaceMarker = ResolveMarker(kvp.Value);
                        if (worldSpaceMarker == null)
                            continue;

                        // Markers are offset from the origin and scaled by Scale, matching how the
                        // sprite itself is drawn, so each cross lands on the drawn sprite.
                        var wsm = position + (worldSpaceMarker.Value - origin) * Scale;

                        Primitives.Line(pb,
                            new Vector2(wsm.X - 4, wsm.Y), new Vector2(wsm.X + 4, wsm.Y),
                            drawColor);
                        Primitives.Line(pb,
                            new Vector2(wsm.X, wsm.Y - 4), new Vector2(wsm.X, wsm.Y + 4),
                            drawColor);
                    }
                }
            }

            base.Draw(flags);
        }

        protected void Draw (Vector2 position, Vector2 origin, float scale, Color multiplyColor, Color addColor) {
            var group = (SpriteGroup)Animator.Group;
            if (group == null)
                return;

            var frameIndex = Animator.Frame;

            Draw(
                Game, group[frameIndex, false], GetRenderFacing(), Layer, position, origin, scale, multiplyColor, addColor
            );
        }

        /// <summary>
        /// Same placement as Draw, but sent to a glimmer batch and with no additive colour.
        /// </summary>
        public static void DrawOutline (
            Game game, Texture2D frame, int facing, int layer, 
            Vector2 position, Vector2 origin, float scale, Color multiplyColor
        ) {
            using (var bb = game.BeginGlimmerBatch(layer)) {
                var bdc = new BitmapDrawCall(
                    frame, position
                ) {
                    Origin = origin / new Vector2(frame.Width, frame.Height),
                    ScaleF = scale,
                    MultiplyColor = multiplyColor.Premultiply()
                };

                // A negative facing mirrors the bitmap horizontally, matching how markers are
                // mirrored.
                if (facing < 0)
                    bdc.Mirror(true, false);

                bb.Add(bdc);
            }
        }

        public static void Draw (
            Game game, Texture2D frame, int facing, int layer, 
            Vector2 position, Vector2 origin, float scale, Color multiplyColor, Color addColor
        ) {
            using (var bb = game.BeginBitmapBatch(true, layer, BlendModes.AlphaPremultiplied)) {
                var bdc = new BitmapDrawCall(
                    frame, position
                ) {
                    Origin = origin / new Vector2(frame.Width, frame.Height),
                    ScaleF = scale,
                    MultiplyColor = multiplyColor.Premultiply(),
                    AddColor = addColor
                };

                if (facing < 0)
                    bdc.Mirror(true, false);

                bb.Add(bdc);
            }
        }

        /// <summary>
        /// The field is cleared before invoking the trigger, so a trigger that itself starts an
        /// animation does not fire again.
        /// </summary>
        private void PlayEndTrigger () {
            if (_AnimationEndTrigger != null) {
                var temp = _AnimationEndTrigger;
                _AnimationEndTrigger = null;
                temp();
            }
        }

        protected SpriteAnimation PlayAnimation (string animationName) {
            PlayEndTrigger();
            return Sprite.PlayAnimation(Sprite, SpriteContext, Animator, animationName, null);
        }

        protected SpriteAnimation PlayAnimation (string animationName, string wrapperName) {
            PlayEndTrigger();
            return Sprite.PlayAnimation(Sprite, SpriteContext, Animator, animationName, wrapperName);
        }

        protected SpriteAnimation PlayAnimation (string animationName, Action endTrigger) {
            PlayEndTrigger();
            _AnimationEndTrigger = endTrigger;
            // The wrapper name matches the iterator method above, which takes the trigger stored
            // on the previous line.
            var result = Sprite.PlayAnimation(Sprite, SpriteContext, Animator, animationName, "_Animation_RunTrigger");
            if (result == null)
                throw new InvalidOperationException(String.Format("Could not play animation '{0}'", animationName));

            return result;
        }

        int Framework.IAudioEmitter.Facing {
            get {
                return Facing;
            }
        }

        /// <summary>
        /// The active material's name, or null when no material is active.
        /// </summary>
        public virtual String TriggerContext {
            get {
                return ActiveMaterial != null ? ActiveMaterial.Name : null;
            }
        }
    }
}
