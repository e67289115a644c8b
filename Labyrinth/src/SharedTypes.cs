/*
 * Shared vocabulary for the game: a delegate for binary operations on value proxies, and enums for
 * blend modes, draw passes, draw-layer order, message styles and obstruction kinds. It also
 * declares the interfaces that connect entities, geometry, collision visitors, riding, menus and
 * tunable constants.
 */
using System;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Game.Graph;

namespace Labyrinth {
    public delegate T BinaryOperator<T> (IValueProxy lhs, IValueProxy rhs);

    public enum BlendModes {
        Copy,
        Alpha,
        Additive,
        Subtractive,
        AlphaPremultiplied,
        AdditivePremultiplied,
        SubtractivePremultiplied,
        /// <summary>
        /// Min and Max alias the first and last modes, so Min to Max spans all seven values, 0 to
        /// 6.
        /// </summary>
        Min = Copy,
        Max = SubtractivePremultiplied
    }

    [Flags]
    public enum DrawFlags : uint {
        None =              0,

        Tiles =        (1 << 0),
        Geometry =     (1 << 1),
        Entities =     (1 << 2),
        /// <summary>
        /// World is 7 and DebugWorld is 224 (32 + 64 + 128), so a debug pass can be tested
        /// separately from its normal pass.
        /// </summary>
        World =        (Tiles | Geometry | Entities),

        DebugTiles =   (1 << 5),
        DebugGeometry =(1 << 6),
        DebugEntities =(1 << 7),
        DebugWorld =   (DebugTiles | DebugGeometry | DebugEntities),

        HUD =          (1 << 10),
        DebugHUD =     (1 << 11),

        Selected =     (1 << 12),

        /// <summary>
        /// All sets every bit, including bits with no named flag.
        /// </summary>
        All =          0xFFFFFFFF
    }

    public static class DrawLayers {
        /// <summary>
        /// Plain ints so layers work as numbers; GeometryLayer reuses four of them, so casting a
        /// geometry layer to int gives its draw layer.
        /// </summary>
        public const int Clear = -9999;
        public const int Background = 100;
        public const int Middle = 200;
        public const int Foreground = 300;
        public const int Overlay = 400;
        public const int Debug = 500;
        public const int HUD = 1000;
        public const int Fade = 3000;
        public const int Menus = 4000;
        public const int Editor = 5000;
    }

    public enum GeometryLayer {
        Background = DrawLayers.Background,
        Middle = DrawLayers.Middle,
        Foreground = DrawLayers.Foreground,
        Overlay = DrawLayers.Overlay
    };

    public interface ICameraController {
        Vector2 GetCameraPosition (float screenWidth, float screenHeight);
        float GetWeight ();
    }

    public interface IChainable {
        float ChainInjuryAccumulator { get; set; }

        bool BeginChain (AttackChain chain);
        bool EndChain (AttackChain chain);
    }

    public interface IClingable {
        bool Clingable { get; }
    }

    public interface ICoercable<T> {
        void CoerceTo (out T output);
        void CoerceFrom (ref T input);
    }

    public interface ICollidable : IHasAnchor {
        DrawablePolygon[] GetCollisionList ();
        /// <summary>
        /// The motion resolver asks this in both directions and obstructs only if both return true.
        /// </summary>
        bool ShouldObstruct (ICollidable obj);
    }

    public interface ICollisionVisitor {
        Bounds GetBounds ();
        CollisionState VisitCollidable (ICollidable obj);
        CollisionState VisitPolygon (Polygon poly);
    }

    internal interface IGameExpression {
        void Compile (ExpressionCompiler compiler);
        string Expression { get; set; }
    }

    public interface IHasHealth {
        float Health { get; }
        bool Injure (IHasAnchor source, float damage);
    }

    public interface IInteractable {
        bool CanInteract (IHasBounds interactor);
        void BeginInteract (IHasBounds interactor);
        void EndInteract (IHasBounds interactor);
        string GetInteractLegend ();
    }

    public interface ILevelGeometry : INode, IHasAnchor {
        string Name { get; set; }
        string AttachTo { get; set; }
        string MaterialName { get; }
        Vector2 Anchor { get; set; }
        GeometryLayer Layer { get; set; }
        Level Level { get; set; }

        IRuntimeGeometry GetRuntimeGeometry (RuntimeLevel level);
        void InvalidateRuntimeGeometry ();
    }

    public interface IMenuItem {
        void Initialize ();
        void Draw (
            Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize,
            bool selected
        );
        Vector2 Measure (Game game);
        void HandleInput (Game game, Squared.Util.Event.EventInfo e);
        string GetLegendName ();
    }

    public interface INamedConstant {
        string Name { get; set; }
        object Value { get; set; }
        object DefaultValue { get; }
        Type Type { get; }
        bool Changed { get; }
        void Reset ();
        void Save ();
    }

    /// <summary>
    /// The Try methods report success as a bool, while IRider's counterparts return nothing.
    /// </summary>
    public interface IRideable : ICollidable {
        bool TryBeginRiding (IRider rider);
        bool TryStopRiding (IRider rider);
    }

    public interface IRider : ICollidable {
        void BeginRiding (IRideable riding);
        void StopRiding (IRideable riding);
    }

    public interface IRuntimeGeometry : ICollidable, IStandable, IHasBounds, IUpdateable {
        RuntimeLevel RuntimeLevel { get; }
        ILevelGeometry LevelGeometry { get; }
        SurfaceMaterial Material { get; }
        Vector2 Offset { get; set; }
        string RaceFilter { get; set; }
        bool Solid { get; set; }

        DrawablePolygon[] GetDrawList ();

        void Initialize ();

        void Draw (DrawFlags flags, DrawParams options);
    }

    public interface IStandable {
        float? ComputeStandingY (float x1, float x2, float y);
    }

    public interface IUpdateable {
        bool AllowWake { get; }
        bool AllowSleep { get; }

        void Update ();
    }

    public interface IValueProxy {
        object GetValue ();
        Type GetValueType ();
    }

    public interface IValueProxy<T> : IValueProxy {
        /// <summary>
        /// Redeclares GetValue with a typed result, hiding the object version, so an implementer
        /// must provide both, one of them explicitly.
        /// </summary>
        T GetValue ();
    }

    [Flags]
    public enum MessageStyle {
        /// <summary>
        /// ManualClose and AcceptsInput are both 0, so Default is 0 and HasFlag on either is always
        /// true; only AutoClose and Passive carry bits.
        /// </summary>
        Default = ManualClose | AcceptsInput,
        ManualClose = 0,
        AcceptsInput = 0,
        AutoClose = 1 << 0,
        Passive = 1 << 1
    }

    public delegate object NameResolver (string name);

    [Flags]
    public enum ObstructionFlags : uint {
        None = 0,
        Geometry = 1 << 0,
        Entities = 1 << 1,
        /// <summary>
        /// All is 3, covering both kinds.
        /// </summary>
        All = Geometry | Entities
    }
}
