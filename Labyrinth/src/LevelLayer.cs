/*
 * Describes a level's tile layout as a three-level graph: a layer list holds layers, each layer
 * holds tiles, and tiles have no children. A tile names its tileset and tile, a variation and
 * colors, and keeps a back-reference to its layer, which is set when it is added to a layer. Once
 * a runtime tile is attached, position changes are pushed to it. Layers added through the graph
 * interface get their index from their order. XML reading of layers and layer lists skips the
 * element, and writing emits nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Game.Graph;
using System.Xml;
using System.Xml.Schema;

namespace Labyrinth {
    public class LevelTile : Squared.Game.Graph.INode, Squared.Game.INamedObject {
        public string TilesetId;
        public string TileId;
        public int Variation;
        public bool Blur;

        public Color MultiplyColor = Color.White;
        public Color AddColor = Color.TransparentBlack;

        [XmlIgnore]
        public LevelLayer Layer;
        [XmlIgnore]
        public RuntimeTile RuntimeTile;

        public string Name { get; set; }

        [XmlIgnore]
        private Point _Position;

        /// <summary>
        /// Setting the position also moves the attached runtime tile, if any, so the two stay in
        /// step.
        /// </summary>
        public Point Position {
            get {
                return _Position;
            }
            set {
                _Position = value;
                if (RuntimeTile != null)
                    RuntimeTile.SetPosition(new Vector2(_Position.X, _Position.Y));
            }
        }

        IEnumerable<INode> INode.GetChildren () {
            yield break;
        }

        /// <summary>
        /// Tiles are leaves; adding a child always throws.
        /// </summary>
        void INode.AddChild (INode child) {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Width and height come from the runtime tile's source rectangle, so this throws until a
        /// runtime tile is attached.
        /// </summary>
        public Rectangle GetRect (Game game) {
            if (RuntimeTile == null)
                throw new InvalidOperationException();

            var tileInfo = RuntimeTile.TileInfo;
            return new Rectangle(Position.X, Position.Y, tileInfo.Rectangle.Width, tileInfo.Rectangle.Height);
        }
    }

    public class LevelLayer : List<LevelTile>, Squared.Game.Graph.INode, IXmlSerializable {
        public int Index;

        IEnumerable<INode> INode.GetChildren () {
            foreach (var item in this)
                yield return item;
        }

        /// <summary>
        /// Hides the base Add for calls through this type so the tile's Layer is set; the graph
        /// interface routes here too.
        /// </summary>
        public new void Add (LevelTile item) {
            item.Layer = this;
            base.Add(item);
        }

        void INode.AddChild (INode child) {
            var typedChild = (LevelTile)child;
            Add(typedChild);
        }

        XmlSchema IXmlSerializable.GetSchema () {
            return null;
        }

        void IXmlSerializable.ReadXml (XmlReader reader) {
            reader.Skip();
        }

        void IXmlSerializable.WriteXml (XmlWriter writer) {
        }
    }

    public class LevelLayerList : List<LevelLayer>, Squared.Game.Graph.INode, IXmlSerializable {
        IEnumerable<INode> INode.GetChildren () {
            foreach (var item in this)
                yield return item;
        }

        void INode.AddChild (INode child) {
            var typedChild = (LevelLayer)child;
            // The index is the count before insertion, so the first layer gets 0 and each later
            // one its position in the list.
            typedChild.Index = this.Count;
            base.Add(typedChild);
        }

        XmlSchema IXmlSerializable.GetSchema () {
            return null;
        }

        void IXmlSerializable.ReadXml (XmlReader reader) {
            reader.Skip();
        }

        void IXmlSerializable.WriteXml (XmlWriter writer) {
        }
    }
}
