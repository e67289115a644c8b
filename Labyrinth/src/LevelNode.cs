/*
 * Defines level graph nodes that keep an undirected list of links, a reference type that finds a
 * node by name in a runtime level, and a path type that turns a comma-separated string into a list
 * of those references and back. LevelNode exposes its links as graph children and reports
 * zero-size bounds at its anchor. GameNodeReference serializes as bare element text and is treated
 * as a string. GamePath joins names with ", " and splits on commas, trimming each piece.
 */
using Microsoft.Xna.Framework;
using Squared.Game.Graph;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System;
using System.Text;
using Squared.Game;

namespace Labyrinth {
    public class LevelNode : INode, IHasBounds, IHasAnchor, INamedObject {
        public string Type;

        /// <summary>
        /// XmlIgnore keeps links out of the serialized form, so they exist only in memory.
        /// </summary>
        [XmlIgnore]
        public List<LevelNode> Connections = new List<LevelNode>();

        public LevelNode () {
            Name = null;
            Anchor = new Vector2(0, 0);
            Type = null;
        }

        IEnumerable<INode> INode.GetChildren () {
            foreach (var item in Connections)
                yield return item;
        }

        /// <summary>
        /// The cast throws for any child that is not a LevelNode. Unlike AddConnection, this adds
        /// one direction only and does not skip duplicates.
        /// </summary>
        void INode.AddChild (INode child) {
            var node = (LevelNode)child;
            Connections.Add(node);
        }

        /// <summary>
        /// Keeps links symmetric. A self-link is ignored, and each side is added only if absent, so
        /// repeated calls from either end leave one entry per side.
        /// </summary>
        public void AddConnection (LevelNode node) {
            if (node == this)
                return;

            if (!Connections.Contains(node))
                Connections.Add(node);

            if (!node.Connections.Contains(this))
                node.Connections.Add(this);
        }

        /// <summary>
        /// Removes both directions. List.Remove does nothing for a side that was not linked.
        /// </summary>
        public void RemoveConnection (LevelNode node) {
            Connections.Remove(node);
            node.Connections.Remove(this);
        }

        [XmlIgnore]
        Bounds IHasBounds.Bounds {
            get {
                // Both corners sit at the anchor, so spatial queries see the node as a point.
                return new Bounds(Anchor, Anchor);
            }
        }

        public Vector2 Anchor { get; set; }

        public string Name { get; set; }
    }

    [TreatAs(typeof(string))]
    public class GameNodeReference : ICoercable<string>, IXmlSerializable {
        public GameNodeReference () {
        }

        public GameNodeReference (string nodeName) {
            Name = nodeName;
        }

        /// <summary>
        /// Returns null when the level is null, the name is null, or no node has that name, because
        /// TryGetValue leaves result null on a miss.
        /// </summary>
        public LevelNode Resolve (RuntimeLevel level) {
            if (level == null)
                return null;

            LevelNode result = null;
            if (this.Name != null)
                level.Level.Nodes.TryGetValue(this.Name, out result);
            return result;
        }

        public override string ToString () {
            return Name;
        }

        [XmlAttribute(AttributeName = "nodeName", DataType = "string")]
        public string Name { get; set; }

        XmlSchema IXmlSerializable.GetSchema () {
            return null;
        }

        /// <summary>
        /// Reads the whole element content as the name, matching WriteXml, which writes the name as
        /// bare text rather than as the nodeName attribute.
        /// </summary>
        void IXmlSerializable.ReadXml (XmlReader reader) {
            Name = reader.ReadElementContentAsString();
        }

        void IXmlSerializable.WriteXml (XmlWriter writer) {
            writer.WriteString(Name);
        }

        public void CoerceTo (out string output) {
            output = Name;
        }

        public void CoerceFrom (ref string input) {
            Name = input;
        }
    }

    [TreatAs(typeof(string))]
    public class GamePath : List<GameNodeReference>, ICoercable<string> {
        /// <summary>
        /// Names A, B, C give "A, B, C", and an empty path gives an empty string.
        /// </summary>
        public void CoerceTo (out string output) {
            var sb = new StringBuilder();

            foreach (var item in this) {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(item.Name);
            }

            output = sb.ToString();
        }

        /// <summary>
        /// Splits on ',' and then trims, so "A, B ,C" gives references A, B and C. The list is
        /// cleared first, so the parsed names replace the old ones instead of being appended.
        /// </summary>
        public void CoerceFrom (ref string input) {
            this.Clear();

            foreach (var item in input.Split(',')) {
                Add(new GameNodeReference(item.Trim()));
            }
        }
    }
}
