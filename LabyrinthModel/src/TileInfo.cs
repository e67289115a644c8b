/*
 * Describes tiles cut from a texture strip. Small XML-attribute structs carry the settings of a
 * strip, such as mirroring and animation, and TileInfo stores the pixel rectangle of one tile, its
 * normalized texture bounds and its variations. Variation lookup and random selection share one
 * numbering, where 0 is the tile itself and k is Variations[k-1]. Tiles without their own
 * variation list defer to Root, and animated strips pick a variation from the current time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;

namespace LabyrinthModel {
	public struct TileSize {
		[System.Xml.Serialization.XmlAttribute("width")]
		public int Width;
		[System.Xml.Serialization.XmlAttribute("height")]
		public int Height;
	}

	public struct TileBorder {
		[System.Xml.Serialization.XmlAttribute("left")]
		public int Left;
		[System.Xml.Serialization.XmlAttribute("top")]
		public int Top;
		[System.Xml.Serialization.XmlAttribute("right")]
		public int Right;
		[System.Xml.Serialization.XmlAttribute("bottom")]
		public int Bottom;
		[System.Xml.Serialization.XmlAttribute("xtiles")]
		public int XTiles;
		[System.Xml.Serialization.XmlAttribute("ytiles")]
		public int YTiles;
	}

	public struct TileMirroring {
		[System.Xml.Serialization.XmlAttribute("x")]
		public bool X;
		[System.Xml.Serialization.XmlAttribute("y")]
		public bool Y;
	}

	public struct TileRandomize {
		[System.Xml.Serialization.XmlAttribute("on")]
		public bool XY;
		[System.Xml.Serialization.XmlAttribute("x")]
		public bool X;
		[System.Xml.Serialization.XmlAttribute("frequencies")]
		public string Frequencies;
	}

	public enum TileAnimationType {
		None,
		Random
	}

	public struct TileAnimate {
		[System.Xml.Serialization.XmlAttribute("type")]
		public TileAnimationType Type;
		[System.Xml.Serialization.XmlAttribute("delay")]
		public int Delay;
	}

	public class TileInfo {
		[ContentSerializerIgnore]
		public Texture2D Texture;
		[ContentSerializerIgnore]
		public Texture2D OutlineTexture;
		[ContentSerializerIgnore]
		private Squared.Game.Bounds _Bounds;
		[ContentSerializerIgnore]
		private Microsoft.Xna.Framework.Rectangle _Rectangle;
		public string Id;
		[ContentSerializer(SharedResource=true, AllowNull=false)]
		public TileStrip Strip;
		/// <summary>
		/// Root is consulted by SelectVariation and GetVariation when this tile has no Variations
		/// list of its own.
		/// </summary>
		[ContentSerializer(SharedResource = true, AllowNull = true)]
		public TileInfo Root;
		[ContentSerializer(SharedResource = true, AllowNull = true)]
		public List<TileInfo> Variations;
		/// <summary>
		/// Optional weights indexed by variation number, with index 0 for the tile itself; when
		/// null, every index is equally likely.
		/// </summary>
		[ContentSerializer(AllowNull = true)]
		public int[] VariationFrequencies;

		[ContentSerializerIgnore]
		public Bounds Bounds {
			get {
				return _Bounds;
			}
		}

		public Microsoft.Xna.Framework.Rectangle Rectangle {
			get {
				return _Rectangle;
			}
		}

		[ContentSerializerIgnore]
		public int Width {
			get {
				return _Rectangle.Width;
			}
		}

		[ContentSerializerIgnore]
		public int Height {
			get {
				return _Rectangle.Height;
			}
		}

		[ContentSerializerIgnore]
		public Microsoft.Xna.Framework.Vector2 Size {
			get {
				return new Microsoft.Xna.Framework.Vector2(_Rectangle.Width, _Rectangle.Height);
			}
		}

		/// <summary>
		/// For animated strips, the frame is the elapsed milliseconds divided by Delay, added to
		/// the requested variation. Example: 2,500 ms with Delay 500 gives frame 5, so variation 1
		/// shows GetVariation(6). A null time provider keeps the frame at 0.
		/// </summary>
		public Bounds GetBounds (int variation, ITimeProvider timeProvider) {
			if (Strip.Animate.Type != TileAnimationType.None) {
				int animationFrame = 0;
				if (timeProvider != null)
					animationFrame = (int)((timeProvider.Ticks / TimeSpan.TicksPerMillisecond) / Strip.Animate.Delay);

				var tilemapVariation = GetVariation(variation + animationFrame);
				return tilemapVariation.Bounds;
			} else {
				return Bounds;
			}
		}

		public TileInfo (
			TileStrip strip, 
			Texture2D texture, Texture2D outlineTexture,
			Microsoft.Xna.Framework.Rectangle rectangle,
			string id
		) {
			Strip = strip;
			Texture = texture;
			OutlineTexture = outlineTexture;
			_Rectangle = rectangle;

			var textureSize = new Microsoft.Xna.Framework.Vector2(texture.Width, texture.Height);
			// The bounds are the rectangle divided by the texture size, giving 0–1 coordinates:
			// (32,0)-(64,32) on a 128x64 texture gives (0.25,0)-(0.5,0.5). Because of this the
			// texture must be non-null.
			var bounds = _Bounds = new Bounds(new Microsoft.Xna.Framework.Vector2(rectangle.Left, rectangle.Top) / textureSize, new Microsoft.Xna.Framework.Vector2(rectangle.Right, rectangle.Bottom) / textureSize);
			// Mirroring swaps the two edges on that axis, so the region is sampled in reverse
			// along it.
			if (strip.Mirroring.X) {
				_Bounds.TopLeft.X = bounds.BottomRight.X;
				_Bounds.BottomRight.X = bounds.TopLeft.X;
			};
			if (strip.Mirroring.Y) {
				_Bounds.TopLeft.Y = bounds.BottomRight.Y;
				_Bounds.BottomRight.Y = bounds.TopLeft.Y;
			}

			Id = id;
		}

		/// <summary>
		/// Maps the same strip mirroring onto SpriteBatch flip flags.
		/// </summary>
		public Microsoft.Xna.Framework.Graphics.SpriteEffects GetSpriteEffect () {
			Microsoft.Xna.Framework.Graphics.SpriteEffects result = 0;
			if (Strip.Mirroring.X)
				result |= Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally;
			if (Strip.Mirroring.Y)
				result |= Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipVertically;
			return result;
		}

		public int SelectVariation (Random rng) {
			if (Variations == null) {
				if (Root != null)
					return Root.SelectVariation(rng);
				else
					return 0;
			}

			// Without weights there are Count+1 choices, the tile itself plus each variation, and
			// the draw is returned directly as the index.
			int totalFrequencies = Variations.Count;
			var frequencies = VariationFrequencies;
			if (totalFrequencies < 1)
				return 0;

			if (frequencies != null) {
				totalFrequencies = 0;
				for (int i = 0; i < frequencies.Length; i++)
					totalFrequencies += frequencies[i];
			} else {
				totalFrequencies += 1;
			}

			// The weighted case walks cumulative sums. Example: weights [3,1] give a total of 4;
			// sel 0–2 returns 0 and sel 3 returns 1. The exception is reached only if no
			// cumulative sum exceeds sel.
			int sel = rng.Next() % totalFrequencies;
			if (frequencies != null) {
				int o = 0;
				for (int i = 0; i < frequencies.Length; i++) {
					o += frequencies[i];
					if (sel < o)
						return i;
				}
				throw new System.IO.InvalidDataException();
			} else {
				return sel;
			}
		}

		public TileInfo GetVariation (int index) {
			if (Variations == null) {
				if (Root != null)
					return Root.GetVariation(index);
				else
					return this;
			}

			// Wrap folds the index into a range bounded by Variations.Count, which also absorbs
			// the growing frame offsets from GetBounds; index 0 then maps to this tile.
			index = Arithmetic.Wrap(index, 0, Variations.Count);
			if (index == 0)
				return this;

			return Variations[index - 1];
		}
	}
}
