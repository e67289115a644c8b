/*
 * A level rectangle that is drawn but never collides. After base setup, Initialize replaces its
 * collision list with the game's empty one, and ShouldObstruct refuses every object. Drawing fills
 * its bounds in the geometry pass, lets the base draw, then outlines the first draw polygon at
 * half opacity in the debug HUD.
 */
namespace Labyrinth
{
    public class RuntimeMask : BasicRuntimeRectangle<LevelMask>
    {
        public RuntimeMask(RuntimeLevel level, LevelMask mask)
            : base(level, mask) { }

        public override void Initialize()
        {
            base.Initialize();
            // No geometry, no collisions.
            _CollisionList = Game.NullCollisionList;
        }

        public override void Draw(DrawFlags flags, DrawParams options)
        {
            if (flags.Check(DrawFlags.Geometry))
            {
                using (var bb = Game.BeginPrimitiveBatch(true, (int)LevelGeometry.Layer, BlendModes.Alpha))
                    Labyrinth.Render.Primitives.FilledQuad(bb, Bounds, LevelGeometry.Color);
            }

            base.Draw(flags, options);

            if (flags.Check(DrawFlags.DebugHUD))
            {
                using (var bb = Game.BeginPrimitiveBatch(true, DrawLayers.Debug, BlendModes.Alpha)) {
                    _DrawList[0].DrawOutline(bb, new DrawParams {Color = Colors.White, Opacity = 0.5f});
                }
            }
        }

        public override bool ShouldObstruct(ICollidable obj)
        {
            return false;
        }
    }

    
}
