// Stand-in for Squared.Game.Graph and Squared.Game.Serialization: node graphs, type names, the XML graph reader and writer, member access and StringValueDictionary.
//
// XML graph format (ReadGraph reads it, XmlGraphWriter writes it). A graph is a tree of <node> elements:
//   - type="Name": the node's class, named through the ITypeResolver (by default the class's short name);
//   - the node's value: the other attributes and all elements except <node> and <ref>, exactly as
//     XmlSerializer writes an object of that class (public fields and properties; XmlIgnore'd ones left out);
//   - its children, in order: a <node> element is a child written in place; <ref id="x"/> adds again the
//     node whose id attribute is x, wherever in the document that node is written (before or after).
// Reading creates every node first, then adds children with AddChild in document order, a parent before
// its own children. The caller may wrap the root node in an element of its own (<level>, <tileset> ...);
// ReadGraph can start on that wrapper or on the root node.
//   <tileset>
//     <node type="TileSet">
//       <Path>tiles</Path>
//       <Name>cave</Name>
//       <node type="TileStrip">
//         <Filename>rock.png</Filename>
//         <TileSize width="16" height="16" />
//       </node>
//     </node>
//   </tileset>
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Squared.Game.Graph;
using Squared.Game.Serialization;

namespace Squared.Game.Graph {
    public interface INode {
        IEnumerable<INode> GetChildren ();
        void AddChild (INode child);
    }

    public interface IGraphWriter {
        void Write (INode root);
    }

    // The graph in breadth-first order: each node once, owned by the first (parent, position) that reached it.
    internal class GraphLayout {
        public readonly List<INode> Nodes = new List<INode>();
        public readonly List<List<int>> Children = new List<List<int>>();
        public readonly List<int> OwnerParent = new List<int>(), OwnerPosition = new List<int>(), References = new List<int>();
        readonly Dictionary<INode, int> _Index = new Dictionary<INode, int>(new ReferenceComparer<INode>());

        public GraphLayout (INode root) {
            Add(root, -1, -1);
            for (int i = 0; i < Nodes.Count; i++) {
                var list = new List<int>();
                foreach (var child in Nodes[i].GetChildren()) {
                    int j;
                    if (_Index.TryGetValue(child, out j))
                        References[j] += 1;
                    else
                        j = Add(child, i, list.Count);
                    list.Add(j);
                }
                Children.Add(list);
            }
        }

        int Add (INode node, int parent, int position) {
            _Index[node] = Nodes.Count;
            Nodes.Add(node);
            OwnerParent.Add(parent);
            OwnerPosition.Add(position);
            References.Add(1);
            return Nodes.Count - 1;
        }

        public bool IsOwner (int parent, int position) {
            var child = Children[parent][position];
            return (OwnerParent[child] == parent) && (OwnerPosition[child] == position);
        }
    }

    public class XmlGraphWriter : IGraphWriter {
        public readonly XmlWriter Writer;
        public readonly SerializationContext Context;
        GraphLayout _Layout;

        public XmlGraphWriter (XmlWriter writer, ITypeResolver typeResolver) {
            Writer = writer;
            Context = new SerializationContext { TypeResolver = typeResolver, Serializers = SerializationExtensions.DefaultContext.Serializers };
        }

        public void Write (INode root) {
            _Layout = new GraphLayout(root);
            WriteNode(0);
        }

        void WriteNode (int index) {
            var node = _Layout.Nodes[index];
            var value = Context.ToXml(node);
            Writer.WriteStartElement("node");
            Writer.WriteAttributeString("type", Context.GetTypeName(node.GetType()));
            if (_Layout.References[index] > 1)
                Writer.WriteAttributeString("id", index.ToString());
            foreach (var a in value.Attributes())
                if (a.IsNamespaceDeclaration)
                    Writer.WriteAttributeString("xmlns", a.Name.LocalName, null, a.Value);
                else
                    Writer.WriteAttributeString(a.Name.LocalName, a.Name.NamespaceName, a.Value);
            foreach (var n in value.Nodes())
                n.WriteTo(Writer);

            var children = _Layout.Children[index];
            for (int i = 0; i < children.Count; i++) {
                if (_Layout.IsOwner(index, i)) {
                    WriteNode(children[i]);
                } else {
                    Writer.WriteStartElement("ref");
                    Writer.WriteAttributeString("id", children[i].ToString());
                    Writer.WriteEndElement();
                }
            }
            Writer.WriteEndElement();
        }
    }

    internal class XmlGraphReader {
        readonly SerializationContext _Context;
        readonly Dictionary<XElement, INode> _Nodes = new Dictionary<XElement, INode>();
        readonly Dictionary<string, INode> _Ids = new Dictionary<string, INode>();

        public XmlGraphReader (SerializationContext context) {
            _Context = context;
        }

        public INode Read (XElement root) {
            Create(root);
            Link(root);
            return _Nodes[root];
        }

        static bool IsGraphElement (XNode n) {
            var e = n as XElement;
            return (e != null) && ((e.Name == "node") || (e.Name == "ref"));
        }

        void Create (XElement e) {
            var value = new XElement("node");
            foreach (var a in e.Attributes())
                if ((a.Name != "type") && (a.Name != "id"))
                    value.Add(new XAttribute(a));
            foreach (var n in e.Nodes())
                if (!IsGraphElement(n))
                    value.Add(n);

            var node = (INode)_Context.FromXml(value, _Context.GetType((string)e.Attribute("type")));
            _Nodes[e] = node;
            var id = (string)e.Attribute("id");
            if (id != null)
                _Ids[id] = node;

            foreach (var c in e.Elements("node"))
                Create(c);
        }

        void Link (XElement e) {
            var parent = _Nodes[e];
            foreach (var c in e.Elements()) {
                if (c.Name == "node") {
                    parent.AddChild(_Nodes[c]);
                    Link(c);
                } else if (c.Name == "ref") {
                    INode target;
                    var id = (string)c.Attribute("id");
                    if (!_Ids.TryGetValue(id ?? "", out target))
                        throw new System.IO.InvalidDataException(String.Format("No node has the id '{0}'", id));
                    parent.AddChild(target);
                }
            }
        }
    }
}

namespace Squared.Game.Serialization {
    public interface ITypeResolver {
        string TypeToName (Type type);
        Type NameToType (string name);
    }

    // Names the types of one assembly by their short name (Outer+Inner for nested types); a name two types share falls back to the full name.
    public class AssemblyTypeResolver : ITypeResolver {
        public readonly Assembly Assembly;
        Dictionary<string, Type> _Types;

        public AssemblyTypeResolver (Assembly assembly) {
            Assembly = assembly;
        }

        static string ShortName (Type t) {
            return (t.Namespace == null) ? t.FullName : t.FullName.Substring(t.Namespace.Length + 1);
        }

        Dictionary<string, Type> Types {
            get {
                lock (this)
                    if (_Types == null) {
                        _Types = new Dictionary<string, Type>();
                        foreach (var t in Assembly.GetTypes())
                            if (!_Types.ContainsKey(ShortName(t)))
                                _Types.Add(ShortName(t), t);
                    }
                return _Types;
            }
        }

        public string TypeToName (Type type) {
            Type found;
            if (type.Assembly != Assembly)
                return null;
            if (Types.TryGetValue(ShortName(type), out found) && (found == type))
                return ShortName(type);
            return type.FullName;
        }

        public Type NameToType (string name) {
            Type result;
            if (Types.TryGetValue(name, out result))
                return result;
            return Assembly.GetType(name);
        }
    }

    // Asks each resolver in turn; the first answer wins.
    public class TypeResolverChain : ITypeResolver {
        public readonly List<ITypeResolver> Resolvers = new List<ITypeResolver>();

        public TypeResolverChain (params ITypeResolver[] resolvers) {
            Resolvers.AddRange(resolvers);
        }

        public string TypeToName (Type type) {
            foreach (var r in Resolvers) {
                var result = r.TypeToName(type);
                if (result != null)
                    return result;
            }
            return null;
        }

        public Type NameToType (string name) {
            foreach (var r in Resolvers) {
                var result = r.NameToType(name);
                if (result != null)
                    return result;
            }
            return null;
        }
    }

    // Serializers caches one XmlSerializer per value type, each reading and writing a root element named "node".
    public class SerializationContext {
        public ITypeResolver TypeResolver;
        public Dictionary<Type, XmlSerializer> Serializers;

        static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { new XmlQualifiedName("", "") });

        public XmlSerializer GetSerializer (Type type) {
            lock (Serializers) {
                XmlSerializer result;
                if (!Serializers.TryGetValue(type, out result))
                    Serializers[type] = result = new XmlSerializer(type, new XmlRootAttribute("node"));
                return result;
            }
        }

        public string GetTypeName (Type type) {
            var result = TypeResolver.TypeToName(type);
            if (result == null)
                throw new InvalidOperationException(String.Format("The type resolver has no name for {0}", type));
            return result;
        }

        public Type GetType (string name) {
            var result = (name != null) ? TypeResolver.NameToType(name) : null;
            if (result == null)
                throw new InvalidOperationException(String.Format("The type resolver knows no type named '{0}'", name));
            return result;
        }

        public XElement ToXml (object value) {
            return ToXml(value, GetSerializer(value.GetType()));
        }

        public static XElement ToXml (object value, XmlSerializer serializer) {
            var doc = new XDocument();
            using (var writer = doc.CreateWriter())
                serializer.Serialize(writer, value, NoNamespaces);
            var result = doc.Root;
            result.Remove();
            // Declares xsi (for xsi:nil and xsi:type) once on the root, so it keeps its usual prefix.
            XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
            var attributes = result.DescendantsAndSelf().Attributes().ToList();
            foreach (var a in attributes.Where((a) => a.IsNamespaceDeclaration && (a.Value == xsi.NamespaceName)))
                a.Remove();
            if (attributes.Any((a) => a.Name.Namespace == xsi))
                result.SetAttributeValue(XNamespace.Xmlns + "xsi", xsi.NamespaceName);
            return result;
        }

        public object FromXml (XElement element, Type type) {
            return FromXml(element, GetSerializer(type));
        }

        public static object FromXml (XElement element, XmlSerializer serializer) {
            using (var reader = element.CreateReader())
                return serializer.Deserialize(reader);
        }
    }

    public static class SerializationExtensions {
        public static readonly SerializationContext DefaultContext = new SerializationContext {
            Serializers = new Dictionary<Type, XmlSerializer>()
        };

        public static void Serialize (this INode node, IGraphWriter writer) {
            writer.Write(node);
        }

        // Reads the graph whose root node is the reader's current element, or that element's first <node> child.
        public static object ReadGraph (this XmlReader reader, ITypeResolver typeResolver) {
            reader.MoveToContent();
            var root = (XElement)XNode.ReadFrom(reader);
            if (root.Name != "node")
                root = root.Element("node");
            var context = new SerializationContext { TypeResolver = typeResolver, Serializers = DefaultContext.Serializers };
            return new XmlGraphReader(context).Read(root);
        }
    }

    public class SerializedMember {
        public readonly string Name;
        public readonly Type Type;
        readonly FieldInfo _Field;
        readonly PropertyInfo _Property;

        public SerializedMember (MemberInfo member) {
            Name = member.Name;
            _Field = member as FieldInfo;
            _Property = member as PropertyInfo;
            Type = (_Field != null) ? _Field.FieldType : _Property.PropertyType;
        }

        public object GetValue (object obj) {
            return (_Field != null) ? _Field.GetValue(obj) : _Property.GetValue(obj, null);
        }

        public void SetValue (object obj, object value) {
            if (_Field != null)
                _Field.SetValue(obj, value);
            else
                _Property.SetValue(obj, value, null);
        }
    }

    // The members XmlSerializer writes for a type: public writable fields and public get/set properties not marked XmlIgnore
    // (none for a type that serializes itself through IXmlSerializable).
    public class SerializationHelper {
        public readonly Type Type;
        public readonly Dictionary<string, SerializedMember> SerializedMembers = new Dictionary<string, SerializedMember>();

        static readonly Dictionary<Type, SerializationHelper> Cache = new Dictionary<Type, SerializationHelper>();

        SerializationHelper (Type type) {
            Type = type;
            if (typeof(IXmlSerializable).IsAssignableFrom(type))
                return;
            foreach (var m in type.GetMembers(BindingFlags.Public | BindingFlags.Instance)) {
                if (m.IsDefined(typeof(XmlIgnoreAttribute), true) || SerializedMembers.ContainsKey(m.Name))
                    continue;
                var f = m as FieldInfo;
                var p = m as PropertyInfo;
                if (((f != null) && !f.IsInitOnly) ||
                    ((p != null) && (p.GetGetMethod() != null) && (p.GetSetMethod() != null) && (p.GetIndexParameters().Length == 0)))
                    SerializedMembers.Add(m.Name, new SerializedMember(m));
            }
        }

        public static SerializationHelper Create (Type type) {
            lock (Cache) {
                SerializationHelper result;
                if (!Cache.TryGetValue(type, out result))
                    Cache[type] = result = new SerializationHelper(type);
                return result;
            }
        }
    }

    // A string-keyed dictionary XmlSerializer can write and read, one <Item key="..."> per entry holding the value as
    // XmlSerializer writes it; a value whose type is not T names its type in a type attribute, and a null value is an empty Item.
    public class StringValueDictionary<T> : Dictionary<string, T>, IXmlSerializable {
        static readonly Dictionary<Type, XmlSerializer> Serializers = new Dictionary<Type, XmlSerializer>();

        static XmlSerializer GetSerializer (Type type) {
            lock (Serializers) {
                XmlSerializer result;
                if (!Serializers.TryGetValue(type, out result))
                    Serializers[type] = result = new XmlSerializer(type, new XmlRootAttribute("Item"));
                return result;
            }
        }

        XmlSchema IXmlSerializable.GetSchema () {
            return null;
        }

        void IXmlSerializable.ReadXml (XmlReader reader) {
            reader.MoveToContent();
            if (reader.IsEmptyElement) {
                reader.Read();
                return;
            }
            reader.ReadStartElement();
            while (reader.MoveToContent() == XmlNodeType.Element) {
                var item = (XElement)XNode.ReadFrom(reader);
                var key = (string)item.Attribute("key");
                var typeName = (string)item.Attribute("type");
                item.SetAttributeValue("key", null);
                item.SetAttributeValue("type", null);
                if ((typeName == null) && item.IsEmpty && !item.HasAttributes)
                    this[key] = default(T);
                else
                    this[key] = (T)SerializationContext.FromXml(item, GetSerializer((typeName != null) ? Type.GetType(typeName, true) : typeof(T)));
            }
            reader.ReadEndElement();
        }

        void IXmlSerializable.WriteXml (XmlWriter writer) {
            foreach (var kvp in this) {
                object value = kvp.Value;
                var item = new XElement("Item");
                var attributes = new List<object> { new XAttribute("key", kvp.Key) };
                if (value != null) {
                    var type = value.GetType();
                    item = SerializationContext.ToXml(value, GetSerializer(type));
                    if (type != typeof(T))
                        attributes.Add(new XAttribute("type", (type.Assembly == typeof(object).Assembly) ? type.FullName : type.FullName + ", " + type.Assembly.GetName().Name));
                    attributes.AddRange(item.Attributes());
                }
                item.ReplaceAttributes(attributes.ToArray());
                item.WriteTo(writer);
            }
        }
    }
}
