/*
 * Builds a strip of triangular spike teeth across a level rectangle; each tooth fills a square
 * whose side is the rectangle's shorter extent and points along Direction. The constructor
 * generates the tooth polygons once, and UpdateLists shifts them whenever Anchor has moved,
 * lazily, from the list getters. Outside Update the strip exposes an empty collision list; Update
 * swaps the teeth in only for the obstruction search that injures objects with health. Drawing
 * uses a cached set of tooth centres, scale, origin and rotation for the tile bitmap, rebuilt
 * after tilesets reload, and a random tooth tip occasionally glints.
 */
namespace Labyrinth
{
    using System;
    using System.Linq;
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Squared.Game;
    using Squared.Task;
    using Squared.Game.Graph;
    using Squared.Util;
    using Labyrinth.Render;

    public class RuntimeSpikeStrip : RuntimeGeometry<LevelSpikeStrip>
    {
        public static Constant<float> GlintChance = 0.01f;

        public LabyrinthModel.TileInfo Tile;

        /// <summary>
        /// Teeth are laid side by side across Direction and centred in the rectangle. With size
        /// (16, 50) and direction (1, 0), the tooth side is 16 and the count is floor(50 / 16) = 3,
        /// giving a strip 16 by 48; the 2 leftover units are split so the teeth start at y 1, 17
        /// and 33.
        /// </summary>
        protected DrawablePolygon[] GenerateStrip (LevelSpikeStrip rect)
        {
            var direction = LevelGeometry.Direction;
            var poly = GeneratePolygon(rect);

            var size = Math.Min(Math.Abs(rect.Size.X), Math.Abs(rect.Size.Y));
            if (size <= 0)
                return new DrawablePolygon[0];

            Vector2 stripSize, offset = Vector2.Zero, stepSize = Vector2.Zero;
            int count;

            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
            {
                count = (int)Math.Floor(Math.Abs(rect.Size.Y) / size);
                stripSize = new Vector2(size, size * count);
                stepSize.Y = size * Math.Sign(rect.Size.Y);
                offset.Y += Math.Abs(rect.Size.Y - stripSize.Y) * Math.Sign(rect.Size.Y) * 0.5f;
                // A negative width means the rectangle reaches left of the anchor, so the teeth
                // start from that far edge.
                if (Math.Sign(rect.Size.X) == -1)
                    offset.X += rect.Size.X;
            }
            else
            {
                count = (int)Math.Floor(Math.Abs(rect.Size.X) / size);
                stripSize = new Vector2(size * count, size);
                stepSize.X = size * Math.Sign(rect.Size.X);
                offset.X += Math.Abs(rect.Size.X - stripSize.X) * Math.Sign(rect.Size.X) * 0.5f;
                if (Math.Sign(rect.Size.Y) == -1)
                    offset.Y += rect.Size.Y;
            }

            var result = new DrawablePolygon[count];
            // The anchor recorded here is the baseline that UpdateLists shifts from.
            _LastPosition = Anchor;
            for (var i = 0; i < count; i++)
            {
                var c = poly.ShallowCopy();
                c.Position = _LastPosition + offset;
                result[i] = c;

                offset += stepSize;
            }

            return result;
        }

        /// <summary>
        /// Moves every tooth by the anchor change since the last call. The collision list needs no
        /// separate shift, because it is either the game's empty list or, during Update, this same
        /// array.
        /// </summary>
        private void UpdateLists ()
        {
            var newAnchor = Anchor;
            if (_LastPosition == newAnchor)
                return;

            var delta = newAnchor - _LastPosition;

            for (int i = 0; i < _DrawList.Length; i++)
            {
                _DrawList[i].Position += delta;
            }
            _LastPosition = newAnchor;
        }

        public override DrawablePolygon[] GetCollisionList ()
        {
            UpdateLists();
            return _CollisionList;
        }

        public override DrawablePolygon[] GetDrawList ()
        {
            UpdateLists();
            return _DrawList;
        }

        private class _Cache
        {
            public float rotation;
            public Vector2 scale, origin;
            public Vector2[] positions;
        }

        private System.Action<ICollidable> InflictDamage;

        private _Cache Cache = null;

        private Vector2 _LastPosition;

        /// <summary>
        /// The triangle's base lies on one side of a square and its tip on the opposite side along
        /// Direction. For size 16 and direction (-1, 0), offset is 16, giving (16, 0), (0, 8) and
        /// (16, 16): base on the right edge, tip on the left.
        /// </summary>
        protected DrawablePolygon GeneratePolygon (LevelSpikeStrip rect)
        {
            var direction = LevelGeometry.Direction;
            var points = new Vector2[3];
            var size = Math.Min(Math.Abs(rect.Size.X), Math.Abs(rect.Size.Y));
            float offset = 0;

            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
            {
                if (direction.X < 0)
                    offset = size;
                points[0] = new Vector2(offset, 0);
                points[1] = new Vector2((size * Math.Sign(direction.X)) + offset, size * 0.5f);
                points[2] = new Vector2(offset, size);
            }
            else
            {
                if (direction.Y < 0)
                    offset = size;
                points[0] = new Vector2(0, offset);
                points[1] = new Vector2(size * 0.5f, (size * Math.Sign(direction.Y)) + offset);
                points[2] = new Vector2(size, offset);
            }

            return new DrawablePolygon(points);
        }

        public override void Draw (DrawFlags flags, DrawParams options)
        {
            if (flags.Check(DrawFlags.Geometry))
            {
                // Built on the first draw and cleared when tilesets reload.
                if (Cache == null)
                    Cache = BuildCache();

                var texture = Tile.Texture;
                var scale = Cache.scale;
                var textureRegion = Tile.Bounds;
                var anchor = Anchor;

                using (var bb = Game.BeginBitmapBatch(true, (int)LevelGeometry.Layer, BlendModes.AlphaPremultiplied))
                {
                    // Cached positions are relative, so adding the current anchor follows the
                    // strip without a rebuild.
                    foreach (var position in Cache.positions)
                    {
                        bb.Add(new BitmapDrawCall(
                            texture, position + anchor,
                            textureRegion,
                            Colors.White, scale, Cache.origin, Cache.rotation
                        ));
                    }
                }
            }

            base.Draw(flags, options);
        }

        public override void Update ()
        {
            base.Update();

            // The teeth act as collision shapes only for this search; outside it _CollisionList
            // stays the empty list.
            _CollisionList = _DrawList;
            FindObstructions(InflictDamage);
            _CollisionList = Game.NullCollisionList;

            float chance = Game.RNG.NextFloat(0.0f, 1.0f);
            // Fires when the roll lands in the top GlintChance of [0, 1], so roughly one frame in
            // a hundred at 0.01; a strip with no teeth has no points to glint.
            if ((_DrawList.Length > 0) && (chance >= (1.0f - (float)GlintChance)))
            {
                // Index 1 is the tip vertex from GeneratePolygon.
                int index = Game.RNG.Next() % _DrawList.Length;
                var pt = _DrawList[index][1];
                Game.SpawnGlint(pt);
            }
        }

        public RuntimeSpikeStrip (RuntimeLevel level, LevelSpikeStrip spike)
            : base (level, spike)
        {
            InflictDamage = _InflictDamage;

            _CollisionList = Game.NullCollisionList;

            _DrawList = GenerateStrip(spike);
        }

        public override void Initialize ()
        {
            base.Initialize();

            // Scale and origin depend on the tile rectangle, so the cache is dropped along with
            // the old tile.
            RuntimeLevel.EventBus.Subscribe(Game, "TilesetsReloaded", (e) => {
                ResolveTile();

                Cache = null;
            });

            ResolveTile();

            AllowWake = AllowSleep = true;
        }

        protected void ResolveTile ()
        {
            Tile = Game.ResolveTile(LevelGeometry.TileName);
        }

        protected override Squared.Game.Bounds GetBounds()
        {
            return new Squared.Game.Bounds(Anchor, Anchor + LevelGeometry.Size);
        }

        /// <summary>
        /// Injures any object with health that the search reports, then sprays at the centre of its
        /// overlap with the strip's rectangle, jittered up to 3 units per axis and moving along the
        /// normalised Size at 1 to 1.5 times that length.
        /// </summary>
        private void _InflictDamage (ICollidable obj) {
            var damagable = obj as IHasHealth;
            if (damagable == null)
                return;

            damagable.Injure(this, LevelGeometry.Damage);

            var bounded = obj as IHasBounds;
            if (bounded == null)
                return;

            var stripBounds = Bounds.FromPoints(Anchor, (Anchor + LevelGeometry.Size));
            var otherBounds = bounded.Bounds;
            var isect = Bounds.FromIntersection(ref stripBounds, ref otherBounds);

            // Damage is already applied; only the spray needs an overlap.
            if (!isect.HasValue)
                return;

            Game.SpawnSpray(
                isect.Value.Center + new Vector2(
                    Game.RNG.NextFloat(-3f, 3f), Game.RNG.NextFloat(-3f, 3f)
                ),
                new Color(0.66f, 0, 0, 0.4f),
                Vector2.Normalize(LevelGeometry.Size) * Game.RNG.NextFloat(1f, 1.5f),
                1.0f
            );
        }

        private void _PaintBounds (ICollidable obj)
        {
            var shape = obj.GetCollisionList();
            foreach (var p in shape)
            {
                p.DrawOutline(Game.GraphicsDevice, new DrawParams
                {
                    Color = Color.Red
                });
            }
        }

        /// <summary>
        /// Repeats GenerateStrip's layout but records tooth centres relative to the anchor for the
        /// bitmap draw.
        /// </summary>
        private _Cache BuildCache ()
        {
            var geo = LevelGeometry;

            var direction = LevelGeometry.Direction;

            var size = Math.Min(Math.Abs(geo.Size.X), Math.Abs(geo.Size.Y));
            // As in GenerateStrip, a strip with no area has no teeth to draw.
            if (size <= 0)
                return new _Cache { positions = new Vector2[0] };

            Vector2 stripSize, offset = Vector2.Zero, stepSize = Vector2.Zero;
            int count;

            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
            {
                count = (int)Math.Floor(Math.Abs(geo.Size.Y) / size);
                stripSize = new Vector2(size, size * count);
                stepSize.Y = size * Math.Sign(geo.Size.Y);
                offset.Y += Math.Abs(geo.Size.Y - stripSize.Y) * Math.Sign(geo.Size.Y) * 0.5f;
                if (Math.Sign(geo.Size.X) == -1)
                    offset.X += geo.Size.X;
            }
            else
            {
                count = (int)Math.Floor(Math.Abs(geo.Size.X) / size);
                stripSize = new Vector2(size * count, size);
                stepSize.X = size * Math.Sign(geo.Size.X);
                offset.X += Math.Abs(geo.Size.X - stripSize.X) * Math.Sign(geo.Size.X) * 0.5f;
                if (Math.Sign(geo.Size.Y) == -1)
                    offset.Y += geo.Size.Y;
            }
            
            // Scales the tile rectangle onto one tooth: a 32 by 32 tile on 16-unit teeth gives 0.5
            // on each axis.
            var scale = new Vector2(size / (float)Tile.Rectangle.Width, size / (float)Tile.Rectangle.Height);
            Vector2 origin;

            origin = new Vector2(Tile.Rectangle.Left + (Tile.Rectangle.Width * 0.5f), Tile.Rectangle.Top + (Tile.Rectangle.Height * 0.5f));

            var positions = new Vector2[count];

            for (int i = 0; i < count; i++)
            {
                // Centres rather than corners are stored, so rotating about the origin keeps each
                // tooth in its square.
                positions[i] = offset + new Vector2(size * 0.5f, size * 0.5f);
                offset += stepSize;
            }

            // A horizontal direction gives a quarter turn toward its X sign, so (1, 0) gives pi/2
            // and (-1, 0) gives -pi/2; positive Y gives pi, and anything else gives no turn.
            float rotation = 0.0f;
            if (Math.Abs(direction.X) > Math.Abs(direction.Y))
            {
                rotation = (float)(Math.PI / 2) * Math.Sign(direction.X);
            }
            else
            {
                if (Math.Sign(direction.Y) > 0)
                    rotation += (float)Math.PI;
            }

            // The scale vector is rotated with the tile, then made positive, because the rotation
            // can flip its signs.
            scale = scale.Rotate(rotation);
            if (scale.X < 0)
                scale.X = -scale.X;
            if (scale.Y < 0)
                scale.Y = -scale.Y;

            // The origin becomes a fraction of the tile's Width and Height rather than a pixel
            // offset.
            origin.X /= (float)Tile.Width;
            origin.Y /= (float)Tile.Height;

            return new _Cache {
                origin = origin, rotation = rotation, scale = scale, positions = positions
            };
        }
    }
}
