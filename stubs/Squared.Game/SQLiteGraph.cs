// Stand-in for Squared.Game.Serialization's SQLite graph reader and writer: a node graph stored in tables of a SQLite database.
//
// Table layout (the writer drops every table in the database first):
//   nodes (id INTEGER PRIMARY KEY, type TEXT)         one row per node; id 0 is the root; type as the ITypeResolver names it
//   edges (parent INTEGER, position INTEGER, child INTEGER)   the children of each node, in order (position 0, 1, ...)
//   "<type>" (node INTEGER PRIMARY KEY, "<member>" ...)   one table per node type holding the node values: a column per
//       member XmlSerializer writes (SerializationHelper); strings, numbers and bools as themselves, enums by name, null as
//       NULL, anything else as the member's XmlSerializer XML. A type that serializes itself (IXmlSerializable) has one
//       column "Value" with the node's XML.
// Reading creates every node, then adds children with AddChild in order, a parent before the children it owns (those it
// reaches first, breadth-first from the root), as the XML reader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using CS_SQLite3;
using Squared.Game.Graph;

namespace Squared.Game.Serialization {
    internal static class SQLiteGraph {
        public static List<KeyValuePair<string, SerializedMember>> GetColumns (Type type) {
            var result = SerializationHelper.Create(type).SerializedMembers.ToList();
            if (typeof(IXmlSerializable).IsAssignableFrom(type))
                result.Add(new KeyValuePair<string, SerializedMember>("Value", null));
            return result;
        }

        public static string Quote (string name) {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        public static object ToColumn (SerializationContext context, object value, Type type) {
            if (value == null)
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if ((type == typeof(string)) || type.IsPrimitive)
                return value;
            if (type.IsEnum)
                return value.ToString();
            return SerializationContext.ToXml(value, context.GetSerializer(type)).ToString(SaveOptions.DisableFormatting);
        }

        public static object FromColumn (SerializationContext context, object value, Type type) {
            if ((value == null) || (value is DBNull))
                return null;
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, (string)value);
            if ((type == typeof(string)) || type.IsPrimitive)
                return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            return SerializationContext.FromXml(XElement.Parse((string)value), context.GetSerializer(type));
        }
    }

    public class SQLiteGraphWriter : IGraphWriter, IDisposable {
        public readonly SQLiteDatabase Database;
        public readonly SerializationContext Context;

        public SQLiteGraphWriter (SQLiteDatabase database, SerializationContext context) {
            Database = database;
            Context = context;
        }

        public void Write (INode root) {
            var layout = new GraphLayout(root);
            var db = Database;
            db.ExecuteNonQuery("BEGIN");
            foreach (var row in db.ExecuteQuery("SELECT name FROM sqlite_master WHERE type = 'table'"))
                db.ExecuteNonQuery("DROP TABLE " + SQLiteGraph.Quote((string)row[0]));
            db.ExecuteNonQuery("CREATE TABLE nodes (id INTEGER PRIMARY KEY, type TEXT)");
            db.ExecuteNonQuery("CREATE TABLE edges (parent INTEGER, position INTEGER, child INTEGER)");

            var tables = new Dictionary<Type, string>();
            for (int i = 0; i < layout.Nodes.Count; i++) {
                var node = layout.Nodes[i];
                var type = node.GetType();
                var typeName = Context.GetTypeName(type);
                var columns = SQLiteGraph.GetColumns(type);
                string insert;
                if (!tables.TryGetValue(type, out insert)) {
                    var names = String.Concat(columns.Select((c) => ", " + SQLiteGraph.Quote(c.Key)).ToArray());
                    db.ExecuteNonQuery("CREATE TABLE " + SQLiteGraph.Quote(typeName) + " (node INTEGER PRIMARY KEY" + names + ")");
                    tables[type] = insert = "INSERT INTO " + SQLiteGraph.Quote(typeName) + " (node" + names + ") VALUES (" +
                        String.Join(", ", Enumerable.Range(0, columns.Count + 1).Select((j) => "@p" + j).ToArray()) + ")";
                }

                var values = new List<object> { i };
                foreach (var c in columns)
                    values.Add((c.Value != null)
                        ? SQLiteGraph.ToColumn(Context, c.Value.GetValue(node), c.Value.Type)
                        : SQLiteGraph.ToColumn(Context, node, type));
                db.ExecuteNonQuery("INSERT INTO nodes (id, type) VALUES (@p0, @p1)", i, typeName);
                db.ExecuteNonQuery(insert, values.ToArray());

                var children = layout.Children[i];
                for (int j = 0; j < children.Count; j++)
                    db.ExecuteNonQuery("INSERT INTO edges (parent, position, child) VALUES (@p0, @p1, @p2)", i, j, children[j]);
            }
            db.ExecuteNonQuery("COMMIT");
        }

        public void Dispose () {
        }
    }

    public class SQLiteGraphReader : IDisposable {
        public readonly SQLiteDatabase Database;
        public readonly SerializationContext Context;
        readonly Dictionary<long, INode> _Nodes = new Dictionary<long, INode>();
        readonly Dictionary<long, List<long>> _Children = new Dictionary<long, List<long>>();
        readonly HashSet<KeyValuePair<long, int>> _Owned = new HashSet<KeyValuePair<long, int>>();

        public SQLiteGraphReader (SQLiteDatabase database, SerializationContext context) {
            Database = database;
            Context = context;
        }

        public object Read () {
            var db = Database;
            foreach (var typeRow in db.ExecuteQuery("SELECT DISTINCT type FROM nodes")) {
                var typeName = (string)typeRow[0];
                var type = Context.GetType(typeName);
                var members = SQLiteGraph.GetColumns(type).ToDictionary((c) => c.Key, (c) => c.Value);
                var table = SQLiteGraph.Quote(typeName);
                var stored = db.ExecuteQuery("PRAGMA table_info(" + table + ")").Select((r) => (string)r[1]).Where(members.ContainsKey).ToList();
                var columns = String.Concat(stored.Select((c) => ", " + SQLiteGraph.Quote(c)).ToArray());

                foreach (var row in db.ExecuteQuery("SELECT node" + columns + " FROM " + table)) {
                    object node = null;
                    var value = stored.IndexOf("Value");
                    if ((value >= 0) && (members["Value"] == null))
                        node = SQLiteGraph.FromColumn(Context, row[value + 1], type);
                    if (node == null)
                        node = Activator.CreateInstance(type, true);
                    for (int i = 0; i < stored.Count; i++) {
                        var member = members[stored[i]];
                        if (member != null)
                            member.SetValue(node, SQLiteGraph.FromColumn(Context, row[i + 1], member.Type));
                    }
                    _Nodes[Convert.ToInt64(row[0])] = (INode)node;
                }
            }

            foreach (var row in db.ExecuteQuery("SELECT parent, child FROM edges ORDER BY parent, position")) {
                List<long> list;
                var parent = Convert.ToInt64(row[0]);
                if (!_Children.TryGetValue(parent, out list))
                    _Children[parent] = list = new List<long>();
                list.Add(Convert.ToInt64(row[1]));
            }

            var seen = new HashSet<long> { 0 };
            var queue = new Queue<long>();
            queue.Enqueue(0);
            while (queue.Count > 0) {
                var parent = queue.Dequeue();
                var children = GetChildren(parent);
                for (int i = 0; i < children.Count; i++)
                    if (seen.Add(children[i])) {
                        _Owned.Add(new KeyValuePair<long, int>(parent, i));
                        queue.Enqueue(children[i]);
                    }
            }

            Link(0);
            return _Nodes[0];
        }

        List<long> GetChildren (long parent) {
            List<long> result;
            return _Children.TryGetValue(parent, out result) ? result : new List<long>();
        }

        void Link (long parent) {
            var children = GetChildren(parent);
            for (int i = 0; i < children.Count; i++) {
                _Nodes[parent].AddChild(_Nodes[children[i]]);
                if (_Owned.Contains(new KeyValuePair<long, int>(parent, i)))
                    Link(children[i]);
            }
        }

        public void Dispose () {
        }
    }
}
