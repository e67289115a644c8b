using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Squared.Game.Graph;
using Squared.Game.Serialization;

namespace Labyrinth {
    /// <summary>
    /// A name-keyed dictionary of level nodes that is also a graph node whose children are its
    /// values. The graph reader adds each child under its Name. As XML, the element is skipped on
    /// read and written empty, so the contents travel only through the graph.
    /// </summary>
    public class LevelNodeList : Dictionary<String, LevelNode>, INode, IXmlSerializable {
        public LevelNodeList ()
            : base () {
        }

        IEnumerable<INode> INode.GetChildren() {
            foreach (var node in Values)
                yield return node;
        }

        void INode.AddChild(INode child) {
            // The cast throws for other child types, and Add throws on a duplicate or null Name.
            var node = (LevelNode)child;
            Add(node.Name, node);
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
