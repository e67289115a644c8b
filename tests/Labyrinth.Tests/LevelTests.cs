/*
 * Checks level loading and saving. The first test writes a small hand-written level to a temporary
 * directory and loads it with types resolved from the Level assembly. It then checks the named
 * objects, the node links and the layer numbering. The second test loads a shipped content level,
 * adds a tinted tile and saves it both as XML and as a database. Each reloaded copy is compared
 * with the original through string projections of its objects.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Game.Serialization;
using Xunit;

namespace Labyrinth.Tests {
    public class LevelTests : IDisposable {
        /// <summary>
        /// Each test class instance gets its own directory, named by a fresh Guid in N format (32
        /// hex digits, no hyphens). Tests therefore do not share files, and Dispose deletes the
        /// directory recursively.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "labyrinth-level-" + Guid.NewGuid().ToString("N"));

        public LevelTests () {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose () {
            Directory.Delete(_Dir, true);
        }

        // Eight layers, as older files have; the marker tile sits in the fifth.
        const string LevelXml = @"<level>
  <node type=""Level"">
    <Title>Test</Title>
    <DefaultSpawnLocation><X>4</X><Y>5</Y></DefaultSpawnLocation>
    <node type=""LevelLayerList"">
      <node type=""LevelLayer"" /><node type=""LevelLayer"" /><node type=""LevelLayer"" /><node type=""LevelLayer"" />
      <node type=""LevelLayer"">
        <node type=""LevelTile""><TilesetId>cave</TilesetId><TileId>rock</TileId><Name>Marker</Name><Position><X>16</X><Y>32</Y></Position></node>
      </node>
      <node type=""LevelLayer"" /><node type=""LevelLayer"" /><node type=""LevelLayer"" />
    </node>
    <node type=""LevelGeometryList"">
      <node type=""LevelRectangle""><Name>Floor</Name><Layer>Foreground</Layer><Anchor><X>0</X><Y>100</Y></Anchor><Size><X>64</X><Y>8</Y></Size></node>
    </node>
    <node type=""LevelEntityList"">
      <node type=""LevelFish""><Name>Fish1</Name><Anchor><X>10</X><Y>20</Y></Anchor></node>
    </node>
    <node type=""LevelNodeList"">
      <node type=""LevelNode"" id=""a""><Name>A</Name><Anchor><X>1</X><Y>2</Y></Anchor><ref id=""b"" /></node>
      <node type=""LevelNode"" id=""b""><Name>B</Name><ref id=""a"" /></node>
    </node>
    <node type=""LevelRegionList"">
      <node type=""LevelTriggerRegion""><Name>Zone</Name><Bounds><TopLeft><X>0</X><Y>0</Y></TopLeft><BottomRight><X>32</X><Y>16</Y></BottomRight></Bounds></node>
    </node>
  </node>
</level>";

        [Fact]
        public void LevelFileLoadsWithItsObjectsAndNumberedLayers () {
            var path = Path.Combine(_Dir, "test.level");
            // The XML goes to disk first because LoadFromXml takes a path, and the loaded level
            // keeps that path as its Filename.
            File.WriteAllText(path, LevelXml);

            var level = Level.LoadFromXml(path, new AssemblyTypeResolver(typeof(Level).Assembly));

            Assert.Equal("Test", level.Title);
            Assert.Equal(new Vector2(4, 5), level.DefaultSpawnLocation);
            Assert.Equal(path, level.Filename);

            var floor = Assert.IsType<LevelRectangle>(level.Geometry["Floor"]);
            Assert.Same(level, floor.Level);
            Assert.Equal(GeometryLayer.Foreground, floor.Layer);
            Assert.Equal(new Vector2(0, 100), floor.Anchor);
            Assert.Equal(new Vector2(64, 8), floor.Size);

            Assert.Equal(new Vector2(10, 20), Assert.IsType<LevelFish>(level.Entities["Fish1"]).Anchor);

            var a = level.Nodes["A"];
            var b = level.Nodes["B"];
            Assert.Equal(new Vector2(1, 2), a.Anchor);
            // Node A's ref names id b and node B's ref names id a. Each Connections list must
            // therefore hold exactly the other loaded node object, which Assert.Same checks by
            // identity.
            Assert.Same(b, Assert.Single(a.Connections));
            Assert.Same(a, Assert.Single(b.Connections));

            var zone = Assert.IsType<LevelTriggerRegion>(level.Regions["Zone"]);
            Assert.Equal(new Vector2(32, 16), zone.Bounds.BottomRight);

            // Padding fills the layers up to one per name; each layer's Index is its place in the list.
            Assert.Equal(Level.LayerNames.Length, level.Layers.Count);
            // Every layer's Index must equal its position, including padded layers the XML never
            // listed.
            for (int i = 0; i < level.Layers.Count; i++)
                Assert.Equal(i, level.Layers[i].Index);

            var marker = Assert.IsType<LevelTile>(level.GetObjectByName("Marker"));
            Assert.Equal(new Point(16, 32), marker.Position);
            // The marker's layer is checked both by Index and by being the very object at
            // Layers[5]. The layer a tile points to must therefore be the one held in the list,
            // not a separate instance.
            Assert.Equal(5, marker.Layer.Index);
            Assert.Same(marker.Layer, level.Layers[5]);
        }

        // A shipped level, with a coloured tile added, saved to XML and to a database loads back the same from each.
        [Fact]
        public void ALevelSavedToXmlAndToADatabaseLoadsBackTheSame () {
            var original = Level.LoadFromXml(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Content", "troupe.level"), Game.TypeResolver);
            // SaveToXml takes no path, and the copy is afterwards read from copy.level, so the
            // save goes to the level's Filename. Redirecting the Filename keeps the shipped file
            // in Content unchanged.
            original.Filename = Path.Combine(_Dir, "copy.level");
            // The added tile gives layer 2 a non-default MultiplyColor, so the colour part of the
            // layer comparison covers at least one set colour.
            original.Layers[2].Add(new LevelTile { TilesetId = "Common", TileId = "missing", Name = "Tinted", MultiplyColor = new Microsoft.Xna.Framework.Graphics.Color(200, 100, 50, 255) });
            Level.SaveToXml(original, Game.TypeResolver);
            Level.SaveToDatabase(original, Path.Combine(_Dir, "copy.level.db"), Game.TypeResolver);

            foreach (var copy in new[] {
                Level.LoadFromXml(Path.Combine(_Dir, "copy.level"), Game.TypeResolver),
                Level.LoadFromDatabase(Path.Combine(_Dir, "copy.level.db"), Game.TypeResolver)
            }) {
                Assert.Equal(original.Script, copy.Script);
                // Objects are compared as concatenated strings in enumeration order, so a copy
                // must hold the same objects in the same order, not just the same set. Nodes are
                // compared through their connections' names because each copy holds different node
                // objects.
                Assert.Equal(original.Geometry.Values.Select(g => g.GetType().Name + g.Name + g.Anchor), copy.Geometry.Values.Select(g => g.GetType().Name + g.Name + g.Anchor));
                Assert.Equal(original.Entities.Values.Select(e => e.Name + e.Anchor), copy.Entities.Values.Select(e => e.Name + e.Anchor));
                Assert.Equal(original.Nodes.Values.Select(n => n.Name + String.Join(",", n.Connections.Select(c => c.Name))), copy.Nodes.Values.Select(n => n.Name + String.Join(",", n.Connections.Select(c => c.Name))));
                Assert.Equal(original.Regions.Values.Select(r => r.Name + r.Bounds.TopLeft + r.Bounds.BottomRight), copy.Regions.Values.Select(r => r.Name + r.Bounds.TopLeft + r.Bounds.BottomRight));
                Assert.Equal(original.Layers.Select(l => String.Join(",", l.Select(t => t.TileId + t.Position + t.MultiplyColor + t.AddColor))), copy.Layers.Select(l => String.Join(",", l.Select(t => t.TileId + t.Position + t.MultiplyColor + t.AddColor))));
            }
        }
    }
}
