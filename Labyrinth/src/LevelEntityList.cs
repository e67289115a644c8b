/*
 * A name-keyed dictionary of entities that is also a graph node whose children are the entities.
 * The graph reader adds each entity under its own Name. As XML, the element is skipped on read and
 * left empty on write, so the contents travel only through the graph.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Squared.Game.Graph;
using Squared.Game.Serialization;

namespace Labyrinth {
    public class LevelEntityList : Dictionary<String, LevelEntity>, INode, IXmlSerializable {
        public LevelEntityList ()
            : base () {
        }

        IEnumerable<INode> INode.GetChildren() {
            foreach (var node in Values)
                yield return node;
        }

        void INode.AddChild(INode child) {
            // A non-entity child fails the cast; a duplicate or null Name fails in Add.
            var ent = (LevelEntity)child;
            Add(ent.Name, ent);
        }

        XmlSchema IXmlSerializable.GetSchema() {
            return null;
        }

        void IXmlSerializable.ReadXml(XmlReader reader) {
            reader.Skip();
        }

        void IXmlSerializable.WriteXml(XmlWriter writer) {
        }
    }
}
