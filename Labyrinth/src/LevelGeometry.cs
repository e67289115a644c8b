/*
 * Defines the editable, XML-serializable description of each kind of level shape or device, and
 * the factory that turns it into a runtime object. The shared base holds the name, material, draw
 * layer, a rounded anchor and an optional parent to attach to. It also caches the runtime object
 * per RuntimeLevel. Each subclass adds its own tuning fields and overrides CreateRuntimeGeometry
 * to build its matching Runtime type. Static FromPair and FromTriplet helpers turn points picked
 * in an editor into an anchor plus a size or offsets.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Game.Graph;
using Squared.Util;

namespace Labyrinth {
    public abstract class LevelGeometry : ILevelGeometry {
        /// <summary>
        /// The XmlIgnore fields and Level hold runtime state and links and are left out of
        /// serialized level data; the public properties carry the saved values.
        /// </summary>
        [XmlIgnore]
        protected IRuntimeGeometry _RuntimeGeometry = null;
        [XmlIgnore]
        protected Vector2 _Anchor = Vector2.Zero;
        [XmlIgnore]
        protected string _AttachTo = null;

        [XmlIgnore]
        public Level Level { get; set; }
        public string Name { get; set; }
        public string MaterialName { get; set;  }
        public GeometryLayer Layer { get; set; }
        /// <summary>
        /// Anchor is stored relative to the parent. Changing the parent first adds the old parent's
        /// anchor back, then subtracts the new one. For example, anchor (10,10) with the old parent
        /// at (4,0) becomes (14,10), and with the new parent at (20,5) it becomes (-6,5).
        /// </summary>
        public string AttachTo {
            get {
                return _AttachTo;
            }
            set {
                object parentObject;
                // A step is skipped when Level is null or the name is not found, and the anchor is
                // then kept as given.
                if ((Level != null) &&
                    (Level.GetObjectByName(_AttachTo, out parentObject)))
                    Anchor += (parentObject as IHasAnchor).Anchor;

                if ((Level != null) &&
                    (Level.GetObjectByName(value, out parentObject)))
                    Anchor -= (parentObject as IHasAnchor).Anchor;

                _AttachTo = value;
            }
        }
        public Vector2 Anchor { 
            get {
                return _Anchor;
            }
            set {
                // Every assigned anchor goes through Round(2) before it is stored, and that
                // includes the adjustments made by AttachTo.
                _Anchor = value.Round(2);
            }
        }

        /// <summary>
        /// Call this if you modify the geometry's core properties.
        /// </summary>
        public void InvalidateRuntimeGeometry () {
            _RuntimeGeometry = null;
        }

        public IRuntimeGeometry GetRuntimeGeometry (RuntimeLevel level) {
            // The cache is tied to one RuntimeLevel. Asking with a different level builds a new
            // object, and the old one is dropped.
            if ((_RuntimeGeometry == null) || (_RuntimeGeometry.RuntimeLevel != level))
                _RuntimeGeometry = CreateRuntimeGeometry(level);

            // If a subclass factory returns null, this throws here at once instead of handing null
            // to callers.
            if (_RuntimeGeometry == null)
                throw new NullReferenceException();

            return _RuntimeGeometry;
        }

        protected abstract IRuntimeGeometry CreateRuntimeGeometry (RuntimeLevel level);

        /// <summary>
        /// Geometry is a leaf in the node graph: it reports no children and does not accept any.
        /// </summary>
        public System.Collections.Generic.IEnumerable<INode> GetChildren () {
            yield break;
        }

        public void AddChild (INode child) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The base constructor runs before each subclass constructor, so a subclass that sets
        /// Layer overrides this Middle default.
        /// </summary>
        public LevelGeometry () {
            Layer = GeometryLayer.Middle;
        }
    }

    /// <summary>
    /// Anchor is the first corner, and B and C are the other two corners as offsets from it.
    /// </summary>
    public class LevelTriangle : LevelGeometry {
        public Vector2 B;
        public Vector2 C;

        public static LevelTriangle FromTriplet (Vector2 a, Vector2 b, Vector2 c) {
            // For example, a=(10,10), b=(20,10), c=(10,30) give Anchor (10,10), B (10,0) and C
            // (0,20).
            return new LevelTriangle {
                Anchor = a,
                B      = b - a,
                C      = c - a
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry (RuntimeLevel level) {
            return new RuntimeTriangle(level, this);
        }
    }

    /// <summary>
    /// Reuses the triangle's three points and adds the curve's Subdivision and Concave settings,
    /// which are handed to RuntimeCurve.
    /// </summary>
    public class LevelCurve : LevelTriangle {
        public float Subdivision;
        public bool Concave;

        public static LevelCurve FromTriplet(Vector2 a, Vector2 b, Vector2 c, float subdivision, bool concave) {
            return new LevelCurve {
                Anchor = a,
                B      = b - a,
                C      = c - a,
                Subdivision = subdivision,
                Concave = concave
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeCurve(level, this);
        }
    }

    public class LevelRectangle : LevelGeometry {
        public Vector2 Size;

        public LevelRectangle () {
            // Plain rectangles default to the background layer; derived plates and doors set their
            // own layer after this constructor runs.
            Layer = GeometryLayer.Background;
        }

        public static LevelRectangle FromPair (Vector2 tl, Vector2 br) {
            // Corners are swapped per axis so that Size is never negative. For example, tl=(50,10)
            // and br=(20,40) become (20,10) and (50,40), with Size (30,30).
            if (tl.X > br.X) {
                var t = br.X;
                br.X = tl.X;
                tl.X = t;
            }
            if (tl.Y > br.Y) {
                var t = br.Y;
                br.Y = tl.Y;
                tl.Y = t;
            }

            return new LevelRectangle {
                Anchor = tl,
                Size = br - tl
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry (RuntimeLevel level) {
            return new RuntimeRectangle(level, this);
        }
    }

    public class LevelClingPlate : LevelRectangle {
        public string TileName = "Aqueduct\\mg_gripstone";

        public LevelClingPlate () {
            // Runs after LevelRectangle's constructor, so it moves the plate from Background back
            // to Middle.
            Layer = GeometryLayer.Middle;
        }

        /// <summary>
        /// Unlike LevelRectangle.FromPair, this does not reorder the corners, so Size is negative
        /// on any axis where tl is past br. The same holds for the other FromPair helpers below
        /// that compute br - tl.
        /// </summary>
        public static LevelClingPlate FromPair(Vector2 tl, Vector2 br) {
            return new LevelClingPlate {
                Anchor = tl,
                Size = br - tl
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeClingPlate(level, this);
        }
    }

    public class LevelOneWayRectangle : LevelRectangle {
        public GameExpression<Vector2> PassableAxis = new GameExpression<Vector2>();
        public bool Inverse = false;
        public bool AttractCamera = true;

        public static LevelOneWayRectangle FromPair(Vector2 tl, Vector2 br, string passableAxis) {
            return new LevelOneWayRectangle {
                Anchor = tl,
                Size = br - tl,
                PassableAxis = new GameExpression<Vector2>(passableAxis)
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeOneWayRectangle(level, this);
        }
    }

    public class LevelSwitch : LevelGeometry {
        public string TileName = "Aqueduct\\mg_switch_{piece}";

        public LevelSwitch () {
            Layer = GeometryLayer.Foreground;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeSwitch(level, this);
        }
    }

    public class LevelCrank : LevelGeometry {
        public string TileName = "Aqueduct\\mg_crank_{piece}";
        public float WindSpeed = 0.1f;
        public float UnwindSpeed = 0.1f;
        public float MinValue = 0.0f;
        public float MaxValue = 1.0f;
        public bool WrapValue = false;
        public Vector2 HandleAnchor = new Vector2(31, 27);

        public LevelCrank() {
            Layer = GeometryLayer.Foreground;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeCrank(level, this);
        }
    }

    public class LevelPressurePlate : LevelRectangle {
        public float PressSpeed = 0.025f;
        public float RiseSpeed = 0.01f;

        public static LevelPressurePlate FromPair(Vector2 tl, Vector2 br) {
            // The height is made positive and the anchor takes the upper Y of the two corners. For
            // example, tl=(0,40) and br=(30,10) give height 30 and anchor Y 40-30=10. Width is
            // br.X - tl.X and keeps its sign.
            float height = Math.Abs(br.Y - tl.Y);

            return new LevelPressurePlate {
                Anchor = new Vector2(
                    tl.X,
                    Math.Max(tl.Y, br.Y) - height
                ),
                Size = new Vector2(
                    br.X - tl.X,
                    height
                )
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimePressurePlate(level, this);
        }
    }

    public class LevelPivotPlatform : LevelRectangle {
        public GameExpression<float> Tilt = new GameExpression<float>();
        public float TiltSpeed = 0.1f;
        public float MinTilt = -1f;
        public float MaxTilt = 1.0f;
        public bool AttractCamera = true;

        public static LevelPivotPlatform FromPair(Vector2 tl, Vector2 br) {
            return new LevelPivotPlatform {
                Anchor = tl,
                Size = br - tl
            };
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimePivotPlatform(level, this);
        }
    }

    public class LevelHingedDoor : LevelGeometry {
        public GameExpression<bool> Locked = new GameExpression<bool>();
        public int Facing = 1;

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeHingedDoor(level, this);
        }
    }

    public class LevelRetractableDoor : LevelRectangle {
        public string TileName = "Aqueduct\\mg_movingblock_{direction}_{piece}";
        public Vector2 OpenDirection;
        public GameExpression<float> State = new GameExpression<float>();
        public bool Clingable = false;
        public float CrushingDamage = 1f;
        public float OpenSpeed = 0.01f;
        public float CloseSpeed = 0.01f;
        public bool AttractCamera = true;
        public bool EmitGroundDust = true;

        public LevelRetractableDoor() {
            Layer = GeometryLayer.Foreground;
        }

        public static LevelRetractableDoor FromPair(Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelRetractableDoor {
                Anchor = tl,
                Size = size
            };

            // The door opens along its longer side, with that side's signed length. Size (100,20)
            // gives (100,0), while a tie such as (20,20) goes to Y and gives (0,20).
            if (Math.Abs(size.X) > Math.Abs(size.Y))
                result.OpenDirection = new Vector2(size.X, 0);
            else
                result.OpenDirection = new Vector2(0, size.Y);

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeRetractableDoor(level, this);
        }
    }

    public class LevelSpikeStrip : LevelRectangle {
        public Vector2 Direction;
        public string TileName = "Aqueduct\\mg_spike";
        public float Damage = 1f;

        public LevelSpikeStrip() {
            Layer = GeometryLayer.Foreground;
        }

        public static LevelSpikeStrip FromPair(Vector2 tl, Vector2 br, Vector2? direction) {
            var size = br - tl;
            Vector2 actualDirection;

            // An explicit direction always wins. Otherwise the strip points across its longer
            // side: a wide strip gets (0,1), and a tall or square one gets (1,0).
            if (direction != null)
                actualDirection = direction.Value;
            else if (Math.Abs(size.X) > Math.Abs(size.Y))
                actualDirection = new Vector2(0, 1);
            else
                actualDirection = new Vector2(1, 0);

            var result = new LevelSpikeStrip {
                Anchor      = tl,
                Size        = size,
                Direction   = actualDirection,
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeSpikeStrip(level, this);
        }
    }

    public class LevelMovingPlatform : LevelRectangle {
        public string TileName = "Aqueduct\\mg_movingblock_{direction}_{piece}";
        public GamePath Path = new GamePath();
        public PathType PathType = PathType.Bezier;
        public Vector2 PathAlignment = new Vector2(0.5f, 0.5f);
        public bool RepeatPath = true;
        /// <summary>
        /// Path, PathType, PathAlignment, RepeatPath and Speed are passed as they are to
        /// RuntimeMovingPlatform through this object.
        /// </summary>
        public GameExpression<float> Speed = new GameExpression<float>();

        public LevelMovingPlatform() {
            Layer = GeometryLayer.Foreground;
        }

        public static LevelMovingPlatform FromPair(Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelMovingPlatform {
                Anchor = tl,
                Size = size,
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeMovingPlatform(level, this);
        }
    }

    public class LevelGradientMask : LevelRectangle {
        /// <summary>
        /// The four corner colors default to black and are given to RuntimeGradientMask, which sits
        /// on the overlay layer.
        /// </summary>
        public Color ColorTopLeft = Color.Black;
        public Color ColorTopRight = Color.Black;
        public Color ColorBottomLeft = Color.Black;
        public Color ColorBottomRight = Color.Black;

        public LevelGradientMask() {
            Layer = GeometryLayer.Overlay;
        }

        public static LevelGradientMask FromPair(Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelGradientMask {
                Anchor = tl,
                Size = size
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeGradientMask(level, this);
        }
    }

    public class LevelMask : LevelRectangle {
        public Color Color = Color.Black;

        public LevelMask() {
            Layer = GeometryLayer.Overlay;
        }

        public static LevelMask FromPair(Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelMask {
                Anchor = tl,
                Size = size
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeMask(level, this);
        }
    }

    public class LevelFallingFluid : LevelRectangle {
        public string TileName = "Aqueduct\\wfall_flat_{piece}";
        public float TileMargin = 0f;
        public float FlowSpeed = 90f;

        public LevelFallingFluid() {
            Layer = GeometryLayer.Middle;
        }

        public static LevelFallingFluid FromPair(Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelFallingFluid {
                Anchor = tl,
                Size = size
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeFallingFluid(level, this);
        }
    }

    public class LevelFluid : LevelRectangle {
        public string FluidName = "Aqueduct\\mg_water1";
        public float FlowSpeed = 35f;
        public bool FlowHorizontally = true;
        public bool FlowDownLeft = false;
        public bool FlowDownRight = false;
        public bool RequiresSource = false;
        public bool ApplyForce = true;
        public float CrushDamage = 0f;
        public float SurfaceSway = 6f;
        /// <summary>
        /// Null means no fall distance is set; RuntimeFluid reads the value from this object.
        /// </summary>
        public float? MaxFallDistance = null;

        public LevelFluid () {
            Layer = GeometryLayer.Foreground;
        }

        public static LevelFluid FromPair (Vector2 tl, Vector2 br) {
            var size = br - tl;
            var result = new LevelFluid {
                Anchor = tl,
                Size = size,
                MaterialName = "Water"
            };

            return result;
        }

        protected override IRuntimeGeometry CreateRuntimeGeometry(RuntimeLevel level) {
            return new RuntimeFluid(level, this);
        }
    }
}
