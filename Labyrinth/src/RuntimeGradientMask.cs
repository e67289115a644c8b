/*
 * Draws a rectangle filled with a four-corner colour gradient and takes no part in collisions.
 * Initialize installs the null collision list, and Draw paints the gradient quad itself, then
 * hands the remaining flags to the base draw and adds a debug outline when the HUD flag is set.
 */
namespace Labyrinth
{
    public class RuntimeGradientMask : BasicRuntimeRectangle<LevelGradientMask>
    {
        public RuntimeGradientMask(RuntimeLevel level, LevelGradientMask mask)
            : base(level, mask) { }

        public override void Initialize()
        {
            // The collision list is replaced after base.Initialize, so the null list is the one
            // left in place.
            base.Initialize();
            // No geometry, no collisions.
            _CollisionList = Game.NullCollisionList;
        }

        public override void Draw(DrawFlags flags, DrawParams options)
        {
            var geo = LevelGeometry;
            // Fully transparent corners mean nothing is drawn.
            var alphaSum = geo.ColorTopLeft.A + geo.ColorTopRight.A +
                geo.ColorBottomLeft.A + geo.ColorBottomRight.A;

            if (flags.Check(DrawFlags.Geometry))
            {
                // Alpha channels are bytes, so the sum runs from 0 to 1020, and one corner with
                // alpha 1 is enough to draw.
                if (alphaSum > 0)
                    using (var bb = Game.BeginPrimitiveBatch(true, (int)LevelGeometry.Layer, BlendModes.Alpha))
                        Labyrinth.Render.Primitives.GradientFilledQuad(
                            bb, 
                            Anchor, Anchor + LevelGeometry.Size, 
                            LevelGeometry.ColorTopLeft, LevelGeometry.ColorTopRight, 
                            LevelGeometry.ColorBottomLeft, LevelGeometry.ColorBottomRight
                        );

                // Geometry is cleared so the base draw does not paint this rectangle again.
                flags = flags.Toggle(DrawFlags.Geometry);
            }

            base.Draw(flags, options);

            if (flags.Check(DrawFlags.DebugHUD))
            {
                using (var bb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    _DrawList[0].DrawOutline(bb, new DrawParams {Color = Colors.White, Opacity = 0.5f});
                }
            }
        }

        /// <summary>
        /// Never obstructs anything, so the gradient is visual only.
        /// </summary>
        public override bool ShouldObstruct(ICollidable obj)
        {
            return false;
        }
    }
}
