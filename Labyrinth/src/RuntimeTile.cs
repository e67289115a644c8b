/*
 * Builds the runtime form of level tiles, plus the spatial collections that hold level objects.
 * FromLevelTile resolves a tile's TileInfo from the game's tilesets, links the level tile and
 * runtime tile both ways, and places the bounds in the tile's layer. Later changes to TileId or
 * Variation override the level values and resolve TileInfo again.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Xml.Serialization;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Event;

namespace Labyrinth {
    public class RuntimeTile : IHasBounds, INamedObject {
        public LevelTile LevelTile;
        public RuntimeLayer Layer;
        public LabyrinthModel.TileInfo TileInfo;
        public Bounds Bounds;
        protected int? VariationOverride;
        protected string TileIdOverride;

        public string Name {
            get {
                return LevelTile.Name;
            }
        }

        Bounds IHasBounds.Bounds {
            get {
                return Bounds;
            }
        }

        public int Variation {
            get {
                return VariationOverride.GetValueOrDefault(LevelTile.Variation);
            }
            set {
                VariationOverride = value;
                // Only TileInfo is refreshed here; Bounds keep the previous size until SetPosition
                // runs again.
                TileInfo = ResolveTileInfo(Layer.Level.Game, LevelTile.TilesetId, TileId, value);
            }
        }

        public string TileId {
            get {
                return TileIdOverride ?? LevelTile.TileId;
            }
            set {
                TileIdOverride = value;
                TileInfo = ResolveTileInfo(Layer.Level.Game, LevelTile.TilesetId, value, Variation);
            }
        }

        protected static LabyrinthModel.TileInfo ResolveTileInfo (Game game, string tilesetId, string tileId, int variation) {
            LabyrinthModel.TileSet tileset = null;
            // Lookups fall back step by step. An unknown tileset uses "Common", and an unknown
            // tile id uses that tileset's "missing" tile and then Common's. The chosen tile then
            // picks the requested variation.
            if (!game.Tilesets.TryGetValue(tilesetId, out tileset))
                tileset = game.Tilesets["Common"];

            LabyrinthModel.TileInfo tileInfo = null;

            if (!tileset.Tiles.TryGetValue(tileId, out tileInfo))
                if (!tileset.Tiles.TryGetValue("missing", out tileInfo))
                    tileInfo = game.Tilesets["Common"].Tiles["missing"];

            return tileInfo.GetVariation(variation);
        }

        public static RuntimeTile FromLevelTile (Game game, RuntimeLayer layer, LevelTile tile) {
            LabyrinthModel.TileInfo tileInfo;
            var position = new Vector2(tile.Position.X, tile.Position.Y);

            tileInfo = ResolveTileInfo(game, tile.TilesetId, tile.TileId, tile.Variation);

            // TileInfo must be set before SetPosition, whose bounds take their size from it, and
            // Layer must be set because SetPosition reports to it.
            RuntimeTile result = new RuntimeTile {
                Layer = layer,
                LevelTile = tile,
                TileInfo = tileInfo
            };
            result.SetPosition(position);

            tile.RuntimeTile = result;

            return result;
        }

        /// <summary>
        /// A 16 by 8 tile placed at (32, 48) gets bounds from (32, 48) to (48, 56), and the layer
        /// is told to update the tile's bounds.
        /// </summary>
        public void SetPosition (Vector2 position) {
            Bounds = new Bounds(
                position, position + new Vector2(TileInfo.Width, TileInfo.Height)
            );
            Layer.UpdateItemBounds(this);
        }
    }

    public class RuntimeLayer : SpatialCollection<RuntimeTile> {
        public RuntimeLevel Level;
    }

    public class RuntimeLayerList : List<RuntimeLayer> {
    }

    /// <summary>
    /// Each of these collections passes 256 to the SpatialCollection constructor.
    /// </summary>
    public class RuntimeGeometryList : SpatialCollection<IRuntimeGeometry> {
        public RuntimeGeometryList ()
            : base(256) {
        }
    }

    public class RuntimeEntityList : SpatialCollection<RuntimeEntity> {
        public RuntimeEntityList ()
            : base(256.0f) {
        }
    }

    public class RuntimeNodeList : SpatialCollection<LevelNode> {
        public RuntimeNodeList ()
            : base(256.0f) {
        }
    }

    public class RuntimeRegionList : SpatialCollection<RuntimeRegion> {
        public RuntimeRegionList ()
            : base(256.0f) {
        }
    }
}
