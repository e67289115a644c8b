/*
 * Builds a tile dictionary from image strips. TileStrip children are added as nodes, and
 * Initialize prefixes their filenames with TilePath. LoadContent then loads each strip's texture
 * if it is not already present, yielding each pending load and reading its Result after resuming,
 * and has the strip cut the texture into TileInfo objects keyed by id. GenerateTiles walks a grid
 * over the texture; when randomization or animation is on, it folds tiles into groups under a root
 * tile instead of registering each one.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using Squared.Task;
using Microsoft.Xna.Framework.Content;
using Squared.Util;
using Squared.Game;
using System.Globalization;
using System.IO;
using Squared.Game.Graph;

namespace LabyrinthModel {
    public class TileSet : IContentNode {
        [XmlElement("Path")]
        public string TilePath;

        [XmlIgnore]
        public List<TileStrip> TileStrips = new List<TileStrip>();
        [XmlIgnore]
        public Dictionary<string, TileInfo> Tiles = new Dictionary<string, TileInfo>();

        public string Name { get; set; }

        IEnumerable<INode> INode.GetChildren () {
            foreach (var tileStrip in TileStrips)
                yield return tileStrip;
        }

        void INode.AddChild (INode child) {
            TileStrips.Add(child as TileStrip);
        }

        /// <summary>
        /// Each call combines TilePath onto the current filenames again, so it is meant to run
        /// once, before LoadContent.
        /// </summary>
        public void Initialize (string contentRoot) {
            if (TilePath != null) {
                foreach (var ts in TileStrips)
                    ts.Filename = Path.Combine(TilePath, ts.Filename);
            }
        }

        /// <summary>
        /// Tiles are collected into a new dictionary and assigned only after every strip succeeds;
        /// a duplicate id throws InvalidOperationException and leaves Tiles unchanged.
        /// </summary>
        public IEnumerator<object> LoadContent (IContentLoader contentLoader) {
            var tiles = new Dictionary<string, TileInfo>();

            foreach (var tileStrip in TileStrips) {
                var textureSize = tileStrip.TextureSize;
                var texture = tileStrip.Texture as Texture2D;
                var outlineTexture = tileStrip.OutlineTexture as Texture2D;

                // A texture that is already set keeps the stored TextureSize; a freshly loaded one
                // takes its size from the texture itself.
                if (texture == null) {
                    var fTileset = contentLoader.LoadContent<Texture2D>(tileStrip.Filename);

                    yield return fTileset;

                    texture = fTileset.Result;
                    textureSize = new Microsoft.Xna.Framework.Point(texture.Width, texture.Height);
                }

                tileStrip.GenerateTiles(tiles, texture, outlineTexture, textureSize);
            }

            Tiles = tiles;
        }

        /// <summary>
        /// Disposes strip textures first, then empties both collections.
        /// </summary>
        public void Dispose () {
            foreach (var ts in TileStrips)
                ts.Dispose();

            TileStrips.Clear();

            Tiles.Clear();
        }
    }

    public class TileStrip : INode, IDisposable {
        public string Filename;
        public TileSize TileSize;
        public TileBorder Border;
        public TileBorder Margin;
        public TileMirroring Mirroring;
        public TileRandomize Randomize;
        public TileAnimate Animate;
        /// <summary>
        /// "{filename}" and "{index}" are substituted per tile, so strip "walls.png" with index 3
        /// gives "walls.png3".
        /// </summary>
        public string Id = "{filename}{index}";
        public bool GenerateOutline;
        [ContentSerializer(SharedResource = true, AllowNull = true)]
        public object Texture;
        [ContentSerializer(SharedResource = true, AllowNull = true)]
        public object OutlineTexture;
        public Microsoft.Xna.Framework.Point TextureSize;

        IEnumerable<INode> INode.GetChildren () {
            yield break;
        }

        void INode.AddChild (INode child) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Nulls Texture after disposing it, so a second call does nothing.
        /// </summary>
        public void Dispose () {
            if (Texture != null) {
                var texture = (Texture2D)Texture;
                texture.Dispose();

                Texture = null;
            }
        }

        /// <summary>
        /// Both mirroring flags set give FlipHorizontally | FlipVertically.
        /// </summary>
        public SpriteEffects GetSpriteEffect () {
            return (Mirroring.X ? SpriteEffects.FlipHorizontally : SpriteEffects.None) |
                   (Mirroring.Y ? SpriteEffects.FlipVertically : SpriteEffects.None);
        }

        internal void GenerateTiles (Dictionary<string, TileInfo> tiles, Texture2D texture, Texture2D outlineTexture, Microsoft.Xna.Framework.Point textureSize) {
            // Counts from 1 and advances only when a tile is registered in the dictionary, not for
            // variations.
            var tileIndex = 1;

            var tileWidth = TileSize.Width;
            var tileHeight = TileSize.Height;

            // When a tile count is given, the opposite border is derived from it: a 256-wide
            // texture with 32-wide tiles, XTiles 6 and Left 8 gets Right = 256 - (192 + 8) = 56.
            if (Border.XTiles > 0)
                Border.Right = textureSize.X - ((tileWidth * Border.XTiles) + Border.Left);
            if (Border.YTiles > 0)
                Border.Bottom = textureSize.Y - ((tileHeight * Border.YTiles) + Border.Top);

            var firstY = Border.Top;
            var lastY = textureSize.Y - Border.Bottom;
            var firstX = Border.Left;
            var lastX = textureSize.X - Border.Right;

            // A size of zero or less makes one tile fill the space inside the borders and margins;
            // with width 256, borders 8 and 56, and margins 1 and 1, that is 190.
            if (tileWidth <= 0)
                tileWidth = textureSize.X - (Border.Left + Border.Right) - (Margin.Left + Margin.Right);
            if (tileHeight <= 0)
                tileHeight = textureSize.Y - (Border.Top + Border.Bottom) - (Margin.Top + Margin.Bottom);

            // The grid steps by tile size plus margins, and each tile rectangle is inset by the
            // left and top margins.
            var marginedWidth = tileWidth + Margin.Left + Margin.Right;
            var marginedHeight = tileHeight + Margin.Top + Margin.Bottom;

            var groups = (Randomize.XY || Randomize.X || (Animate.Type != TileAnimationType.None));

            TileInfo root = null;

            for (var y = firstY; y < lastY; y += marginedHeight) {
                for (var x = firstX; x < lastX; x += marginedWidth) {
                    var id = Id.Replace("{filename}", Filename).Replace("{index}", tileIndex.ToString());

                    var tileBounds = new Rectangle(x + Margin.Left, y + Margin.Top, tileWidth, tileHeight);

                    var tileInfo = new TileInfo(this, texture, outlineTexture, tileBounds, id);

                    // Without grouping, every tile is registered. With grouping, only the group's
                    // first tile becomes a root in the dictionary; later tiles are added to
                    // root.Variations with Root pointing back to it.
                    if ((root == null) || !groups) {
                        if (groups) {
                            tileInfo.Variations = new List<TileInfo>();

                            if (Randomize.Frequencies != null) {
                                // Frequencies are space-separated integers parsed with the
                                // invariant culture, so "3 1 1" gives [3, 1, 1]; each token must
                                // be an integer for Int32.Parse.
                                var frequencies = Randomize.Frequencies.Split(' ');
                                tileInfo.VariationFrequencies = new int[frequencies.Length];
                                for (int f = 0; f < frequencies.Length; f++)
                                    tileInfo.VariationFrequencies[f] = Int32.Parse(frequencies[f], CultureInfo.InvariantCulture);

                            }
                        }

                        if (tiles.ContainsKey(id))
                            throw new InvalidOperationException(String.Format("A tile with the id '{0}' already exists.", id));

                        tiles.Add(id, tileInfo);

                        root = tileInfo;

                        tileIndex++;
                    } else if (groups) {
                        tileInfo.Root = root;
                        root.Variations.Add(tileInfo);
                    }
                }

                // With Randomize.X, each row starts a new group; otherwise a single group spans
                // the whole strip.
                if (Randomize.X)
                    root = null;
            }
        }
    }
}
