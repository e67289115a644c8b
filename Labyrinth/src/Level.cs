/*
 * Level holds ten layers and name-keyed dictionaries of geometry, entities, nodes, regions and
 * named tiles. It is read from and written to XML or SQLite through the graph serializers, which
 * reach the collections through INode. After any load, Initialize pads and renumbers the layers
 * and registers named tiles, so tile lookups work only after it has run. ObjectNameChanged keeps
 * each dictionary keyed by current names, and GetObjectByName, IsNameInUse and SelectName all
 * search those five dictionaries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using CS_SQLite3;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Game.Graph;
using Squared.Game.Serialization;
using Squared.Util;
using System.Xml.Serialization;

namespace Labyrinth {
    public class Level : INode {
        /// <summary>
        /// The constructor and Initialize both use this array's length, ten, as the layer count.
        /// </summary>
        public static readonly String[]
            LayerNames = new[] {
                "B1", "B2", "B3", "B4", "B5",
                "F1", "F2", "F3", "F4", "F5"
            };

        public String Title = "Untitled";
        public String Script;

        public Vector2 DefaultSpawnLocation = new Vector2(0, 0);

        /// <summary>
        /// XmlSerializer skips these collections; they travel as graph children through INode
        /// instead.
        /// </summary>
        [XmlIgnore]
        public LevelLayerList Layers = new LevelLayerList();

        [XmlIgnore]
        public String Filename;
        [XmlIgnore]
        public LevelGeometryList Geometry = new LevelGeometryList();
        [XmlIgnore]
        public LevelEntityList Entities = new LevelEntityList();
        [XmlIgnore]
        public LevelNodeList Nodes = new LevelNodeList();
        [XmlIgnore]
        public LevelRegionList Regions = new LevelRegionList();
        /// <summary>
        /// NamedTiles is not yielded as a graph child; Initialize rebuilds it from the tile names.
        /// </summary>
        [XmlIgnore]
        public LevelNamedTileList NamedTiles = new LevelNamedTileList();

        /// <summary>
        /// Each layer gets its Index from its position, 0 to 9. Geometry keeps a back-reference to
        /// this level.
        /// </summary>
        public Level () {
            for (int i = 0; i < LayerNames.Length; i++)
                Layers.Add(new LevelLayer { Index = i });

            Geometry.Level = this;
        }

        public Object GetObjectByName (String name) {
            Object result;
            GetObjectByName(name, out result);
            return result;
        }

        /// <summary>
        /// The dictionaries are searched in a fixed order, geometry, entities, nodes, regions, then
        /// named tiles, and the first match wins. A null name returns false before any dictionary
        /// sees it.
        /// </summary>
        public Boolean GetObjectByName (String name, out Object result) {
            if (name == null) {
                result = null;
                return false;
            }

            ILevelGeometry geom = null;
            if (Geometry.TryGetValue(name, out geom)) {
                result = geom;
                return true;
            }

            LevelEntity entity = null;
            if (Entities.TryGetValue(name, out entity)) {
                result = entity;
                return true;
            }

            LevelNode node = null;
            if (Nodes.TryGetValue(name, out node)) {
                result = node;
                return true;
            }

            LevelRegion region = null;
            if (Regions.TryGetValue(name, out region)) {
                result = region;
                return true;
            }

            LevelTile tile = null;
            if (NamedTiles.TryGetValue(name, out tile)) {
                result = tile;
                return true;
            }
            result = null;
            return false;
        }

        /// <summary>
        /// The old key is removed before the new one is added. A null oldName only registers the
        /// object, and a null newName only unregisters it. Dictionary.Add throws if newName is
        /// already a key of the same kind. Objects of any other type are ignored.
        /// </summary>
        public void ObjectNameChanged (Object obj, String oldName, String newName) {
            if (obj is ILevelGeometry) {
                if (oldName != null)
                    Geometry.Remove(oldName);
                if (newName != null)
                    Geometry.Add(newName, obj as ILevelGeometry);
            } else if (obj is LevelEntity) {
                if (oldName != null)
                    Entities.Remove(oldName);
                if (newName != null)
                    Entities.Add(newName, obj as LevelEntity);
            } else if (obj is LevelNode) {
                if (oldName != null)
                    Nodes.Remove(oldName);
                if (newName != null)
                    Nodes.Add(newName, obj as LevelNode);
            } else if (obj is LevelRegion) {
                if (oldName != null)
                    Regions.Remove(oldName);
                if (newName != null)
                    Regions.Add(newName, obj as LevelRegion);
            } else if (obj is LevelTile) {
                if (oldName != null)
                    NamedTiles.Remove(oldName);
                if (newName != null)
                    NamedTiles.Add(newName, obj as LevelTile);
            }
        }

        /// <summary>
        /// SelectName relies on this check; it spans all five dictionaries, so names stay unique
        /// across kinds.
        /// </summary>
        public Boolean IsNameInUse (String name) {
            return Geometry.ContainsKey(name) ||
                    Entities.ContainsKey(name) ||
                    Nodes.ContainsKey(name) ||
                    Regions.ContainsKey(name) ||
                    NamedTiles.ContainsKey(name);
        }

        IEnumerable<INode> INode.GetChildren () {
            yield return Layers;
            yield return Geometry;
            yield return Entities;
            yield return Nodes;
            yield return Regions;
        }

        /// <summary>
        /// Each list the reader supplies replaces the one the constructor made. Geometry must have
        /// its back-reference set again. Any other child type throws.
        /// </summary>
        void INode.AddChild (INode child) {
            if (child is LevelLayerList) {
                Layers = (LevelLayerList)child;
            } else if (child is LevelGeometryList) {
                Geometry = (LevelGeometryList)child;
                Geometry.Level = this;
            } else if (child is LevelEntityList) {
                Entities = (LevelEntityList)child;
            } else if (child is LevelNodeList) {
                Nodes = (LevelNodeList)child;
            } else if (child is LevelRegionList) {
                Regions = (LevelRegionList)child;
            } else {
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Comments, whitespace and validation are skipped; the reader moves to the first "level"
        /// element and reads the graph from there.
        /// </summary>
        public static Level LoadFromXml (String filename, ITypeResolver typeResolver) {
            var settings = new XmlReaderSettings {
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                IgnoreWhitespace = true,
                CheckCharacters = false,
                ConformanceLevel = ConformanceLevel.Document,
                ValidationFlags = XmlSchemaValidationFlags.None,
                ValidationType = ValidationType.None
            };

            using (var reader = XmlReader.Create(filename, settings)) {
                reader.ReadToDescendant("level");
                var level = (Level)reader.ReadGraph(typeResolver);
                level.Initialize(filename);
                return level;
            }
        }

        /// <summary>
        /// The default serializers are reused, paired with the caller's type resolver.
        /// </summary>
        public static Level LoadFromDatabase (String filename, ITypeResolver typeResolver) {
            using (var db = new SQLiteDatabase(filename, true)) {
                var context = new SerializationContext {
                    TypeResolver = typeResolver,
                    Serializers = SerializationExtensions.DefaultContext.Serializers
                };
                using (var reader = new SQLiteGraphReader(db, context)) {
                    var result = (Level)reader.Read();
                    result.Initialize(filename);
                    return result;
                }
            }
        }

        /// <summary>
        /// The output path is level.Filename, so it must be set first, as Initialize does.
        /// </summary>
        public static void SaveToXml (Level level, ITypeResolver typeResolver) {
            var settings = new XmlWriterSettings {
                Indent = true,
                Encoding = System.Text.Encoding.UTF8,
                CloseOutput = true,
                NewLineChars = "\r\n",
                IndentChars = "  "
            };

            using (var writer = XmlWriter.Create(level.Filename, settings)) {
                writer.WriteStartElement("level");
                level.Serialize(new XmlGraphWriter(writer, typeResolver));
                writer.WriteEndElement();
            }
        }

        public static void SaveToDatabase (Level level, String filename, ITypeResolver typeResolver) {
            using (var db = new SQLiteDatabase(filename)) {
                db.ExecuteNonQuery("PRAGMA synchronous=0");
                db.ExecuteNonQuery("PRAGMA auto_vacuum=0");
                db.ExecuteNonQuery("PRAGMA journal_mode=OFF");
                db.ExecuteNonQuery("PRAGMA read_uncommitted=1");
                var context = new SerializationContext {
                    TypeResolver = typeResolver,
                    Serializers = SerializationExtensions.DefaultContext.Serializers
                };
                using (var writer = new SQLiteGraphWriter(db, context))
                    level.Serialize(writer);
            }
        }

        public void Initialize (String filename) {
            Filename = filename;

            // Older files with fewer layers get padding: each pass inserts at index 3 and appends
            // one, growing the back and front halves evenly. With 8 layers one pass gives
            // 10.
            while (Layers.Count < LayerNames.Length) {
                Layers.Insert(3, new LevelLayer());
                Layers.Add(new LevelLayer());
            }
            // Inserting at 3 shifts the later layers, so every Index is reassigned to match its
            // position.
            for (int i = 0; i < Layers.Count; i++)
                Layers[i].Index = i;

            // Tiles are registered with Add, so two tiles with the same name throw here.
            foreach (var layer in Layers)
            foreach (var tile in layer)
                if (tile.Name != null)
                    ObjectNameChanged(tile, null, tile.Name);
        }

        /// <summary>
        /// This tries prefix1, prefix2 and so on, returning the first name unused in any
        /// dictionary. With "Door1" and "Door2" taken, "Door" yields "Door3".
        /// </summary>
        public string SelectName (string prefix) {
            var id = 1;
            string name = null;
            while (true) {
                name = String.Format("{0}{1}", prefix, id);
                if (!IsNameInUse(name))
                    return name;

                id += 1;
            }
        }
    }
}
