/*
 * Holds loaded text and image data: image sets map names to texture regions, and extended strings
 * turn markup into a flat list of text, image, line break, tab and space items. Parse splits the
 * input with one regex and turns brace specifiers into image items whose names may carry a
 * category, an alignment and tail text. String tables receive entries as graph children, normalize
 * the lines of each page and parse them into string groups looked up by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Content;
using Squared.Game;
using Squared.Game.Graph;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using System.Text.RegularExpressions;

namespace LabyrinthModel {
	public class ImageSet {
		[ContentSerializerAttribute(SharedResource = true)]
		public Dictionary<string, ImageRef> Images = new Dictionary<string, ImageRef>();

		public ImageSet () {
		}

		/// <summary>
		/// Returns null instead of throwing when the key is absent.
		/// </summary>
		public ImageRef this[string key] {
			get {
				ImageRef result = null;
				Images.TryGetValue(key, out result);
				return result;
			}
		}
	}

	public class ImageRef {
		/// <summary>
		/// Stored as object and cast on every read of Texture, so a stored value that is not a
		/// Texture2D makes that read throw.
		/// </summary>
		[ContentSerializer(SharedResource = true)]
		private object _Texture;
		[ContentSerializerIgnoreAttribute]
		public Texture2D Texture {
			get {
				return (Texture2D)_Texture;
			}
		}

		[ContentSerializer]
		public Point Size;
		[ContentSerializer]
		public Squared.Game.Bounds TextureRegion;

		protected ImageRef () {
			_Texture = null;
		}

		public ImageRef (object texture, Point size, Bounds textureRegion) {
			_Texture = texture;
			Size = size;
			TextureRegion = textureRegion;
		}
	}

	public struct ImageKey {
		/// <summary>
		/// Category is null when the image name has no backslash prefix.
		/// </summary>
		public string Category, Name;

		public ImageKey (string category, string name) {
			Category = category;
			Name = name;
		}

		public ImageKey (string name) {
			Category = null;
			Name = name;
		}
	}

	public enum ExtendedStringItemType {
		Text,
		Image,
		LineBreak,
		Tab,
		Space
	}

	public class ExtendedString {
		/// <summary>
		/// For image items, Text holds the tail text after ';' and Alignment holds the part after
		/// ':'; the other item kinds leave Images and Alignment null.
		/// </summary>
		public struct Item {
			[ContentSerializer]
			public ExtendedStringItemType Type;
			[ContentSerializer]
			public string Text;
			[ContentSerializer]
			public ImageKey[] Images;
			[ContentSerializer]
			public string Alignment;

			public Item (ExtendedStringItemType type) {
				Type = type;
				Text = null;
				Images = null;
				Alignment = null;
			}

			public Item (string text) {
				Type = ExtendedStringItemType.Text;
				Text = text;
				Images = null;
				Alignment = null;
			}

			public Item (ImageKey[] images, string alignment, string tailText) {
				Type = ExtendedStringItemType.Image;
				Text = tailText;
				Images = images;
				Alignment = alignment;
			}
		}

		[ContentSerializerAttribute]
		private Item[] _Items;
		[XmlIgnore]
		[ContentSerializerIgnore]
		public Item[] Items {
			get {
				return _Items;
			}
		}

		protected ExtendedString () {
		}

		protected ExtendedString (Item[] items) {
			_Items = items;
		}

		public ExtendedString (string text) {
			_Items = Parse(text);
		}

		/// <summary>
		/// Splits at the last backslash, so a\b\c gives category a\b and name c.
		/// </summary>
		protected static ImageKey ParseImageName (string imageName) {
			// Prefixes like x\ are used to specify atlased textures. It's up to the user
			//  code to load these textures and create the atlases, etc.
			int slashIndex = imageName.LastIndexOf('\\');
			if (slashIndex >= 0) {
				return new ImageKey(
					imageName.Substring(0, slashIndex),
					imageName.Substring(slashIndex + 1)
				);
			} else {
				return new ImageKey(imageName);
			}
		}

		/// <summary>
		/// Walks the regex matches in order and appends the items for each one, so the item order
		/// follows the source text.
		/// </summary>
		public static Item[] Parse (string text) {
			var items = new List<Item>();
			var matches = ExtendedString.Regex.Matches(text);

			foreach (Match m in matches) {
				if (m.Groups["image"].Success) {
					string alignment = null, tailText = null;
					var imageNames = m.Groups["image"].Value;

					// The tail is cut off before the colon is searched for, so a colon inside the
					// tail stays in the tail. Example: {x\icon+star:center;Go} gives tail Go,
					// alignment center, and the keys (x, icon) and (null, star).
					int semicolonIndex = imageNames.IndexOf(';');
					if (semicolonIndex >= 0) {
						tailText = imageNames.Substring(semicolonIndex + 1);
						imageNames = imageNames.Substring(0, semicolonIndex);
					};

					int colonIndex = imageNames.IndexOf(':');
					if (colonIndex >= 0) {
						alignment = imageNames.Substring(colonIndex + 1);
						imageNames = imageNames.Substring(0, colonIndex);
					};

					var splitNames = imageNames.Split(new char[]{ '+' });
					var imageKeys = (from imageName in splitNames select ParseImageName(imageName)).ToArray();

					items.Add(new Item(imageKeys, alignment, tailText));
				} else if (m.Groups["text"].Success) {
					// The text is split at every space and the space is kept on each fragment but
					// the last, so "to the door" yields "to ", "the " and "door" as separate
					// items.
					var str = m.Groups["text"].Value;
					var fragments = str.Split(new char[]{' '});
					for (int i = 0; i < fragments.Length; i++) {
						var frag = fragments[i];
						if (i < fragments.Length - 1)
							frag += " ";
						items.Add(new Item(frag));
					}
				} else if (m.Groups["lf"].Success) {
					items.Add(new Item(ExtendedStringItemType.LineBreak));
				} else if (m.Groups["escape"].Success) {
					// The escape is lowercased, so \N, \T and \S act like \n, \t and \s; any other
					// escaped character adds no item.
					var escapeStr = m.Groups["escape"].Value.ToLower();

					switch (escapeStr) {
						case "\\n":
							items.Add(new Item(ExtendedStringItemType.LineBreak));
							break;
						case "\\t":
							items.Add(new Item(ExtendedStringItemType.Tab));
							break;
						case "\\s":
							items.Add(new Item(ExtendedStringItemType.Space));
							break;
					}
				}
			}

			return items.ToArray();
		}

		/// <summary>
		/// Skips Parse, so braces and backslashes in the text stay literal inside a single Text
		/// item.
		/// </summary>
		public static ExtendedString Verbatim (string text) {
			return new ExtendedString(new Item[] { new Item(text) });
		}

		[ContentSerializerIgnore]
		public static Regex Regex = new Regex(
			// Line break
			"((?'lf'\\r\\n)|" +
			// Escape sequence
			"(?'escape'\\\\.)|" +
			// Format specifier in curly braces
			"(\\{(?'image'.*?)\\})|" +
			// Literal text outside of curly braces, up to the next escape
			"(?'text'[^{}\\\\\\r\\n]*))",
			RegexOptions.Multiline | RegexOptions.ExplicitCapture | RegexOptions.Compiled
		);
	}

	public class StringGroup {
		public ExtendedString[] Pages;

		[XmlIgnore]
		[ContentSerializerIgnore]
		public ExtendedString Text {
			// Returns the first page only, so Pages must be set and non-empty.
			get {
				return Pages[0];
			}
		}

		public StringGroup () {
		}
	}

	/// <summary>
	/// A leaf node read from XML: it has no children and rejects AddChild. StringTable uses Pages
	/// when they are present and otherwise Text.
	/// </summary>
	public class StringTableEntry : INamedObject, INode {
		public StringTableEntry () {
			Name = null;
			Text = null;
			Pages = null;
		}

		public string Name { get; set; }
		public string Text { get; set; }
		[System.Xml.Serialization.XmlArrayItem(ElementName = "Page")]
		[System.Xml.Serialization.XmlArray(ElementName = "Pages")]
		public string[] Pages { get; set; }

		IEnumerable<INode> INode.GetChildren () {
			yield break;
		}

		void INode.AddChild (INode child) {
			throw new NotImplementedException();
		}
	}

	public class StringTable : INode, INamedObject {
		[XmlIgnore]
		public Dictionary<string, StringGroup> Strings = new Dictionary<string, StringGroup>();

		public StringTable () {
		}

		[XmlIgnore]
		[ContentSerializerIgnoreAttribute]
		public StringGroup this[string key] {
			get {
				// A null key returns null here, because a Dictionary lookup throws on a null key.
				if (key == null)
					return null;

				StringGroup result = null;
				Strings.TryGetValue(key, out result);
				return result;
			}
		}

		[XmlIgnore]
		[ContentSerializerIgnoreAttribute]
		public string Name {
			get {
				return "StringTable";
			}
		}

		IEnumerable<INode> INode.GetChildren () {
			yield break;
		}

		/// <summary>
		/// Trims the page, splits it on LF, trims every line (which drops the CR and any
		/// indentation) and rejoins the lines with CRLF so that Parse emits LineBreak items.
		/// Example: "\n  Hi\r\n  there\n" becomes "Hi\r\nthere", which parses to Hi, LineBreak,
		/// there.
		/// </summary>
		protected ExtendedString FormatPage (string text) {
			var lines = text.Trim().Split(new char[] {'\n' });
			for (int i = 0; i < lines.Length; i++) {
				lines[i] = lines[i].Trim();
			}

			return new ExtendedString(string.Join("\r\n", lines));
		}

		protected ExtendedString[] FormatPages (string[] pages) {
			var result = new ExtendedString[pages.Length];
			for (int i = 0; i < pages.Length; i++)
				result[i] = FormatPage(pages[i]);
			return result;
		}

		/// <summary>
		/// The child must be a StringTableEntry. Pages take priority over Text, and a repeated Name
		/// makes Dictionary.Add throw.
		/// </summary>
		void INode.AddChild (INode child) {
			var t = child as StringTableEntry;

			if (t.Pages != null)
				Strings.Add(t.Name, new StringGroup {
					Pages = FormatPages(t.Pages)
				});
			else
				Strings.Add(t.Name, new StringGroup {
					Pages = FormatPages(new string[] { t.Text })
				});
		}
	}
}
