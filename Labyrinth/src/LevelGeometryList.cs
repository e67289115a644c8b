/*
 * Holds a level's geometry keyed by name and exposes it as a graph node whose children are the
 * geometry items. Every item added through this type is given the owning Level. XML reading skips
 * the element, and writing emits nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game.Graph;
using System.Xml.Serialization;
using LabyrinthModel;
using System.Xml;
using System.Xml.Schema;

namespace Labyrinth {
    using Squared.Game;
    using Microsoft.Xna.Framework.Input;

    public class LevelGeometryList : Dictionary<string, ILevelGeometry>, INode, IXmlSerializable {
        public Level Level;

        public LevelGeometryList () {
        }

        IEnumerable<INode> INode.GetChildren () {
            foreach (var item in this.Values)
                yield return item;
        }

        /// <summary>
        /// An unnamed child gets a name from the level before being stored; a duplicate key makes
        /// the dictionary throw.
        /// </summary>
        void INode.AddChild (INode child) {
            var typedChild = (ILevelGeometry)child;
            if (typedChild.Name == null)
                typedChild.Name = Level.SelectName("Geometry");
            Add(typedChild.Name, typedChild);
        }

        /// <summary>
        /// Hides the base Add only for calls made through this type; calls through a Dictionary
        /// reference skip setting Level.
        /// </summary>
        public new void Add (string key, ILevelGeometry value) {
            value.Level = Level;
            base.Add(key, value);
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
