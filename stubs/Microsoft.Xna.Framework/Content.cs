// Stand-in for XNA 3.1's content runtime (Microsoft.Xna.Framework.Content): loads assets from plain files instead of .xnb.
//
// ContentManager.Load<T>(name) reads <title location>/<RootDirectory>/<name> plus an extension chosen by T:
//   Texture2D   <name>.png     an image (see Texture2D.FromFile); the texture takes its width and height.
//   SpriteFont  <name>.font    text lines "LineSpacing <int>", "CharacterWidth <float>", "Spacing <float>" (default 0).
//   Effect      <name>.effect  text lines "technique <name>" (each has one pass) and "parameter <name>".
//   other T     <name>.xml     XNA's intermediate XML:
//     <XnaContent xmlns:Model="LabyrinthModel">
//       <Asset Type="Model:ImageSet"> ...members... </Asset>
//       <Resources><Resource ID="#Resource1" Type="Model:ImageRef"> ...members... </Resource></Resources>
//     </XnaContent>
//     Members are child elements named after public fields, public get/set properties and non-public members marked
//     [ContentSerializer], skipping [ContentSerializerIgnore]. Values: text for strings, numbers, bools and enums (flags
//     space separated); "x y ..." for structs of numbers (Vector2, Point, Rectangle...); child <Item> elements for arrays
//     and lists (or space separated numbers); <Item><Key/><Value/></Item> for dictionaries; Null="true" for null; a
//     Type="..." attribute picks a derived type. Text "#ResourceN" refers to a shared resource. A Texture2D value or
//     resource is the asset name of a texture, loaded with this manager.
// In text files, blank lines and lines starting with '#' are skipped. Backslashes in names are taken as '/'.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Microsoft.Xna.Framework.Graphics;

namespace Microsoft.Xna.Framework.Content {
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ContentSerializerAttribute : Attribute {
        public bool SharedResource { get; set; }
        public bool AllowNull { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ContentSerializerIgnoreAttribute : Attribute {
    }

    public class ContentLoadException : Exception {
        internal ContentLoadException (string message)
            : base(message) {
        }

        internal ContentLoadException (string message, Exception innerException)
            : base(message, innerException) {
        }
    }

    public sealed class ContentReader : BinaryReader {
        /// <summary>
        /// Only a BinaryReader over the stream here; XNA's ContentReader also reads objects, shared
        /// resources and external references.
        /// </summary>
        internal ContentReader (Stream input)
            : base(input) {
        }
    }

    public abstract class ContentTypeReader<T> {
        protected abstract T Read (ContentReader input, T existingInstance);
    }

    public class ContentManager : IDisposable {
        private readonly Dictionary<string, object> _Loaded = new Dictionary<string, object>();
        private readonly IServiceProvider _Services;

        public string RootDirectory { get; set; }

        /// <summary>
        /// Internal here, while XNA's one-argument constructor is public, so code in other
        /// assemblies must use the two-argument one.
        /// </summary>
        internal ContentManager (IServiceProvider serviceProvider)
            : this(serviceProvider, "") {
        }

        public ContentManager (IServiceProvider serviceProvider, string rootDirectory) {
            if (serviceProvider == null)
                throw new ArgumentNullException("serviceProvider");
            _Services = serviceProvider;
            RootDirectory = rootDirectory;
        }

        // Assets are cached by name and file, so "hud" the texture and "hud" the image set are two assets.
        public T Load<T> (string assetName) {
            if (String.IsNullOrEmpty(assetName))
                throw new ArgumentNullException("assetName");
            var key = assetName + Extension(typeof(T));
            object result;
            lock (_Loaded) {
                if (_Loaded.TryGetValue(key, out result)) {
                    if (!(result is T))
                        throw new ContentLoadException(String.Format("Asset \"{0}\" was loaded as {1} and cannot be loaded as {2}.", assetName, result.GetType(), typeof(T)));
                    return (T)result;
                }
            }
            result = ReadAsset<T>(assetName);
            lock (_Loaded)
                _Loaded[key] = result;
            return (T)result;
        }

        private static string Extension (Type type) {
            if (typeof(Texture).IsAssignableFrom(type))
                return ".png";
            if (type == typeof(SpriteFont))
                return ".font";
            if (type == typeof(Effect))
                return ".effect";
            return ".xml";
        }

        private Stream OpenStream (string assetName) {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RootDirectory ?? "", assetName).Replace('\\', '/');
            try {
                return File.OpenRead(path);
            } catch (FileNotFoundException exc) {
                throw new ContentLoadException(String.Format("Error loading \"{0}\". File not found.", assetName), exc);
            } catch (DirectoryNotFoundException exc) {
                throw new ContentLoadException(String.Format("Error loading \"{0}\". File not found.", assetName), exc);
            }
        }

        private GraphicsDevice Device {
            get {
                // The device is looked up as a GraphicsDeviceManager and a missing one gives a
                // null device; XNA's ContentManager asks the services for an
                // IGraphicsDeviceService and fails the load when none is registered.
                var manager = (GraphicsDeviceManager)_Services.GetService(typeof(GraphicsDeviceManager));
                return (manager != null) ? manager.GraphicsDevice : null;
            }
        }

        private T ReadAsset<T> (string assetName) {
            var type = typeof(T);
            using (var stream = OpenStream(assetName + Extension(type))) {
                try {
                    if (typeof(Texture).IsAssignableFrom(type))
                        return (T)(object)Texture2D.FromFile(Device, stream);
                    if (type == typeof(SpriteFont) || type == typeof(Effect)) {
                        var lines = ReadLines(stream);
                        if (type == typeof(Effect))
                            return (T)(object)new Effect(Device,
                                lines.Where((l) => l.Key == "technique").Select((l) => l.Value).ToArray(),
                                lines.Where((l) => l.Key == "parameter").Select((l) => l.Value).ToArray());
                        Func<string, float> get = (key) => float.Parse(lines.Where((l) => l.Key == key).Select((l) => l.Value).DefaultIfEmpty("0").Last(), CultureInfo.InvariantCulture);
                        return (T)(object)new SpriteFont((int)get("LineSpacing"), get("Spacing"), get("CharacterWidth"));
                    }
                    return (T)new IntermediateReader(this, XDocument.Load(stream).Root).ReadAsset(type);
                } catch (ContentLoadException) {
                    throw;
                } catch (Exception exc) {
                    throw new ContentLoadException(String.Format("Error loading \"{0}\": {1}", assetName, exc.Message), exc);
                }
            }
        }

        private static List<KeyValuePair<string, string>> ReadLines (Stream stream) {
            var result = new List<KeyValuePair<string, string>>();
            using (var reader = new StreamReader(stream)) {
                string line;
                while ((line = reader.ReadLine()) != null) {
                    line = line.Trim();
                    if ((line.Length == 0) || line.StartsWith("#"))
                        continue;
                    int space = line.IndexOf(' ');
                    result.Add((space < 0)
                        ? new KeyValuePair<string, string>(line, "")
                        : new KeyValuePair<string, string>(line.Substring(0, space), line.Substring(space + 1).Trim()));
                }
            }
            return result;
        }

        public void Dispose () {
            lock (_Loaded) {
                foreach (var asset in _Loaded.Values.OfType<IDisposable>())
                    asset.Dispose();
                _Loaded.Clear();
            }
        }
    }

    internal class IntermediateReader {
        private readonly ContentManager _Content;
        private readonly XElement _Root;
        private readonly Dictionary<string, object> _Resources = new Dictionary<string, object>();

        public IntermediateReader (ContentManager content, XElement root) {
            if (root.Name.LocalName != "XnaContent")
                throw new InvalidDataException("The root element must be XnaContent.");
            _Content = content;
            _Root = root;
        }

        public object ReadAsset (Type type) {
            return ReadValue(_Root.Element("Asset"), type);
        }

        private Type ResolveType (XElement e, Type type) {
            var attr = e.Attribute("Type");
            if (attr == null)
                return type;
            var name = attr.Value;
            int colon = name.IndexOf(':');
            if (colon >= 0) {
                var ns = _Root.GetNamespaceOfPrefix(name.Substring(0, colon));
                if (ns == null)
                    throw new InvalidDataException("Unknown namespace prefix in " + name);
                name = ns.NamespaceName + "." + name.Substring(colon + 1);
            }
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
                var result = assembly.GetType(name);
                if (result != null)
                    return result;
            }
            throw new InvalidDataException("Unknown type " + name);
        }

        private object GetResource (string id) {
            object result;
            if (_Resources.TryGetValue(id, out result))
                return result;
            var element = _Root.Elements("Resources").Elements("Resource").FirstOrDefault((r) => (string)r.Attribute("ID") == id);
            if (element == null)
                throw new InvalidDataException("Unknown resource " + id);
            return _Resources[id] = ReadValue(element, typeof(object));
        }

        private object ReadReference (XElement e, Type type, bool shared) {
            var text = e.Value.Trim();
            // Any text starting with '#' in a member that is not a string is read as a resource
            // reference, whether or not the member is marked SharedResource; XNA's intermediate
            // format resolves resource IDs only for SharedResource members.
            if (!e.HasElements && text.StartsWith("#") && (shared || (type != typeof(string))))
                return GetResource(text);
            return ReadValue(e, type);
        }

        private object ReadValue (XElement e, Type type) {
            type = ResolveType(e, type);
            if ((string)e.Attribute("Null") == "true")
                return null;
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
                type = underlying;
            if (!e.HasElements && ((type == typeof(string)) || type.IsPrimitive || type.IsEnum || typeof(Texture).IsAssignableFrom(type)))
                return ParseText(e.Value, type);
            if (type.IsArray) {
                var items = ReadItems(e, type.GetElementType());
                var array = Array.CreateInstance(type.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++)
                    array.SetValue(items[i], i);
                return array;
            }
            var result = (type.IsValueType || type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                ? Activator.CreateInstance(type, true)
                : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            var dictionary = result as IDictionary;
            if (dictionary != null) {
                var args = type.GetGenericArguments();
                foreach (var item in e.Elements("Item"))
                    dictionary.Add(ReadReference(item.Element("Key"), args[0], false), ReadReference(item.Element("Value"), args[1], false));
                return result;
            }
            var list = result as IList;
            if (list != null) {
                foreach (var item in ReadItems(e, type.GetGenericArguments()[0]))
                    list.Add(item);
                return result;
            }
            var members = Members(type);
            var fields = members.Where((m) => m.IsField).ToList();
            if (!e.HasElements && type.IsValueType && (fields.Count > 0) && fields.All((m) => m.Type.IsPrimitive)) {
                var parts = e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < fields.Count; i++)
                    fields[i].Set(result, ParseText(parts[i], fields[i].Type));
                return result;
            }
            foreach (var member in members) {
                // Children are looked up by name, so their order does not matter and a missing one
                // leaves the member as constructed; XNA's intermediate serializer expects members
                // in declared order and fails on a missing one unless it is marked Optional.
                var child = e.Element(member.Name);
                if (child != null)
                    member.Set(result, ReadReference(child, member.Type, member.Shared));
            }
            return result;
        }

        private List<object> ReadItems (XElement e, Type itemType) {
            if (e.HasElements)
                return e.Elements().Select((item) => ReadReference(item, itemType, false)).ToList();
            return e.Value.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select((s) => ParseText(s, itemType)).ToList();
        }

        private object ParseText (string text, Type type) {
            if (type == typeof(string))
                return text;
            text = text.Trim();
            if (typeof(Texture).IsAssignableFrom(type))
                return (text.Length == 0) ? null : _Content.Load<Texture2D>(text);
            if (type.IsEnum)
                return Enum.Parse(type, text.Replace(' ', ','));
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private class Member {
            public string Name;
            public Type Type;
            public bool Shared, IsField;
            public Action<object, object> Set;
        }

        private static List<Member> Members (Type type) {
            var result = new List<Member>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; (t != null) && (t != typeof(object)) && (t != typeof(ValueType)); t = t.BaseType) {
                var members = new List<Member>();
                foreach (var m in t.GetMembers(flags)) {
                    var field = m as FieldInfo;
                    var property = m as PropertyInfo;
                    if ((field == null) && ((property == null) || (property.GetIndexParameters().Length > 0) || !property.CanWrite || !property.CanRead))
                        continue;
                    if (m.IsDefined(typeof(ContentSerializerIgnoreAttribute), true))
                        continue;
                    var attr = (ContentSerializerAttribute)Attribute.GetCustomAttribute(m, typeof(ContentSerializerAttribute));
                    var isPublic = (field != null) ? (field.IsPublic && !field.IsInitOnly) : (property.GetGetMethod() != null && property.GetSetMethod() != null);
                    if (!isPublic && (attr == null))
                        continue;
                    members.Add(new Member {
                        Name = m.Name,
                        Type = (field != null) ? field.FieldType : property.PropertyType,
                        Shared = (attr != null) && attr.SharedResource,
                        IsField = field != null,
                        Set = (field != null) ? (Action<object, object>)field.SetValue : (o, v) => property.SetValue(o, v, null)
                    });
                }
                result.InsertRange(0, members);
            }
            return result;
        }
    }
}
