/*
 * Exercises the model types without the running game. Tile sets and sprites are saved and reloaded
 * through an XmlNodeSerializer whose stream opener maps each name to a file in the per-instance
 * temporary directory. Sprite frame groups are built from real PNG files written there, and string
 * tables and extended strings are parsed in memory. Animations run by stepping their command
 * enumerators by hand against TestContext, and Validate and MethodCache are checked on small
 * hand-built objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LabyrinthModel;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game.Animation;
using Squared.Game.Graph;
using Squared.Game.Serialization;
using Squared.Util.Event;
using Xunit;

namespace Labyrinth.Tests {
    public class ModelTests : IDisposable {
        /// <summary>
        /// A fresh directory per test class instance, removed recursively in Dispose, keeps saved
        /// and generated files from carrying over between tests.
        /// </summary>
        readonly string _Dir = Path.Combine(Path.GetTempPath(), "labyrinth-model-" + Guid.NewGuid().ToString("N"));

        public ModelTests () {
            Directory.CreateDirectory(_Dir);
        }

        public void Dispose () {
            Directory.Delete(_Dir, true);
        }

        static XmlNodeSerializer Serializer (string dir) {
            return new XmlNodeSerializer {
                TypeResolver = new AssemblyTypeResolver(LabyrinthModelAssembly.Assembly),
                StreamOpener = (name) => {
                    var path = Path.Combine(dir, name);
                    // One opener serves both directions. An absent file is created for the save,
                    // and the file left by that save is opened for reading on the load.
                    return File.Exists(path) ? File.OpenRead(path) : File.Create(path);
                }
            };
        }

        static T RoundTrip<T> (string dir, string name, T node) where T : INode {
            var serializer = Serializer(dir);
            var saved = serializer.SaveNode(name, node);
            // Both operations complete asynchronously, so each completion event is waited on; the
            // save must finish before the load opens the same file. The save's Error text becomes
            // the assertion message.
            saved.GetCompletionEvent().WaitOne();
            Assert.False(saved.Failed, saved.Error?.ToString());
            var loaded = serializer.LoadNode<T>(name);
            loaded.GetCompletionEvent().WaitOne();
            return loaded.Result;
        }

        static void WritePng (string path) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A 1×1 image is enough, because the test only needs real PNG files laid out in group
            // folders.
            using (var bitmap = new System.Drawing.Bitmap(1, 1))
                bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }

        [Fact]
        public void TileSetAndSpriteGraphsLoadBackEqual () {
            var tileset = new TileSet { Name = "Common", TilePath = "tiles" };
            ((INode)tileset).AddChild(new TileStrip {
                Filename = "rock.png", Id = "rock{index}",
                TileSize = new TileSize { Width = 16, Height = 8 },
                Mirroring = new TileMirroring { X = true }
            });
            var tilesetCopy = RoundTrip(_Dir, "common.tileset", tileset);
            Assert.Equal("Common", tilesetCopy.Name);
            Assert.Equal("tiles", tilesetCopy.TilePath);
            var strip = Assert.Single(tilesetCopy.TileStrips);
            Assert.Equal("rock.png", strip.Filename);
            Assert.Equal("rock{index}", strip.Id);
            Assert.Equal(16, strip.TileSize.Width);
            Assert.Equal(8, strip.TileSize.Height);
            Assert.True(strip.Mirroring.X);

            var sprite = new Sprite { Name = "Aram", GroupPath = "sprites/aram" };
            ((INode)sprite).AddChild(new SpriteAnimation {
                Name = "Stand",
                GroupInfo = new SpriteAnimation._GroupInfo { Name = "stand" },
                FramesInfo = new SpriteAnimation._FramesInfo { Delay = 50, Loop = SpriteAnimation.LoopMode.Repeat, Last = 2, LastSpecified = true },
                NextInfo = new SpriteAnimation._NextInfo { Name = "Walk" },
                Branches = new[] { new SpriteAnimation._BranchInfo { Name = "Walk", Predicate = "Moving" } }
            });
            ((INode)sprite).AddChild(new SpriteMarker {
                Name = "Feet",
                Groups = new[] { new SpriteMarker._MarkerGroupInfo {
                    Name = "stand",
                    Frames = new[] { new SpriteMarker._MarkerFrameInfo { Index = 1, IndexSpecified = true, X = 3, Y = 4, Trigger = "Footstep" } }
                } }
            });
            var spriteCopy = RoundTrip(_Dir, "aram.sprite", sprite);
            Assert.Equal("Aram", spriteCopy.Name);
            Assert.Equal("sprites/aram", spriteCopy.GroupPath);
            var anim = spriteCopy.Animations["Stand"];
            Assert.Same(spriteCopy, anim.Sprite);
            Assert.Equal("stand", anim.GroupInfo.Name);
            Assert.Equal(50f, anim.FramesInfo.Delay);
            Assert.Equal(SpriteAnimation.LoopMode.Repeat, anim.FramesInfo.Loop);
            Assert.True(anim.FramesInfo.LastSpecified);
            // FirstSpecified is never set on the original, so its reading false after the round
            // trip shows that an unset optional value stays unset.
            Assert.False(anim.FramesInfo.FirstSpecified);
            Assert.Equal(2, anim.FramesInfo.Last);
            Assert.Equal("Walk", anim.NextInfo.Name);
            Assert.Equal("Moving", Assert.Single(anim.Branches).Predicate);
            var frame = Assert.Single(Assert.Single(spriteCopy.Markers["Feet"].Groups).Frames);
            Assert.Equal(1, frame.Index);
            Assert.Equal(3f, frame.X);
            Assert.Equal("Footstep", frame.Trigger);
        }

        [Fact]
        public void SpriteInitializeReadsFrameGroupsInFrameOrder () {
            // The names are chosen so that ordinal order (frame_1, frame_10, frame_2) differs from
            // the expected order 1, 2, 10. The jump folder gives a second group, and the .svn
            // folder must not become a group.
            foreach (var name in new[] { "stand/frame_10.png", "stand/frame_2.png", "stand/frame_1.png", "jump/0.png", ".svn/x.png" })
                WritePng(Path.Combine(_Dir, "sprites", "aram", name));

            var sprite = new Sprite { Name = "Aram", GroupPath = "sprites/aram" };
            ((INode)sprite).AddChild(new SpriteMarker {
                Name = "Feet",
                Groups = new[] { new SpriteMarker._MarkerGroupInfo { Name = "stand", Frames = new SpriteMarker._MarkerFrameInfo[0] } }
            });
            sprite.Initialize(_Dir);

            Assert.Equal(new[] { "jump", "stand" }, sprite.Groups.Keys.OrderBy(k => k).ToArray());
            Assert.Equal(
                new[] { "frame_1.png", "frame_2.png", "frame_10.png" },
                sprite.Groups["stand"].FramePaths.Select(Path.GetFileName).ToArray()
            );
            // The marker added before Initialize ends up linked to the very group object built for
            // its group name.
            Assert.Same(sprite.Groups["stand"], sprite.Groups["stand"].Markers["Feet"].Group);
        }

        [Fact]
        public void StringTableTakesTextAndPages () {
            var table = new StringTable();
            ((INode)table).AddChild(new StringTableEntry { Name = "Title", Text = "  New Game  " });
            ((INode)table).AddChild(new StringTableEntry { Name = "Tips", Text = "ignored", Pages = new[] { "One\n  two", "Three" } });

            // Spaces around a plain Text entry are trimmed.
            Assert.Equal("New Game", String.Concat(table["Title"].Text.Items.Select(i => i.Text)));
            var tips = table["Tips"];
            Assert.Equal(2, tips.Pages.Length);
            Assert.Contains(tips.Pages[0].Items, i => i.Type == ExtendedStringItemType.LineBreak);
            // In "One\n  two" the newline becomes a LineBreak item and the spaces after it leave
            // no text, so the words join as Onetwo.
            Assert.Equal("Onetwo", String.Concat(tips.Pages[0].Items.Select(i => i.Text)));
            // The indexer returns null for an unknown name instead of throwing.
            Assert.Null(table["Missing"]);

            // Escapes end the word before them.
            var escaped = new ExtendedString("One\\ntwo\\tthree").Items.Where(i => i.Text != "");
            // The C# literal holds backslash-n and backslash-t as two characters each. They become
            // LineBreak and Tab items with null Text, and empty-text items are filtered out before
            // comparing.
            Assert.Equal(new[] { "One", null, "two", null, "three" }, escaped.Select(i => i.Text));
            Assert.Equal(ExtendedStringItemType.LineBreak, escaped.ElementAt(1).Type);
            Assert.Equal(ExtendedStringItemType.Tab, escaped.ElementAt(3).Type);
        }

        /// <summary>
        /// Acts as both context and target. Expressions always evaluate false, no wrappers are
        /// offered, and group and animation lookups go straight to Sprite's dictionaries.
        /// </summary>
        class TestContext : ISpriteContextTarget, ISpriteContext {
            public Sprite Sprite { get; set; }
            public EventBus EventBus { get; } = new EventBus();
            public string TriggerContext => "test";
            /// <summary>
            /// Shifting x by 100 makes the world-space conversion visible in trigger locations:
            /// marker offset (1, 2) is reported as (101, 2).
            /// </summary>
            public Vector2 ToWorldSpace (Vector2 p) { return p + new Vector2(100, 0); }
            public Func<bool> CompileExpression (string expression) { return () => false; }
            public Func<IEnumerator<AnimCmd>, IEnumerator<AnimCmd>> GetWrapper (string name) { return null; }
            public SpriteGroup GetGroup (string groupName) { return Sprite.Groups[groupName]; }
            public SpriteAnimation GetAnimation (string animationName) { return Sprite.Animations[animationName]; }
            public ISpriteContextTarget Target => this;
            public bool EnableBranches => true;
            public bool EnableTriggers => true;
        }

        [Fact]
        public void AnimationsIssueFramesAndTriggers () {
            var group = new SpriteGroup { Name = "walk", Frames = new object[3] };
            var marker = new SpriteMarker { Name = "Feet" };
            var markerGroup = new SpriteMarker._MarkerGroupInfo {
                Name = "walk",
                Frames = new[] { new SpriteMarker._MarkerFrameInfo { Index = -1, IndexSpecified = true, X = 1, Y = 2, Trigger = "Footstep" } }
            };
            group.Markers.Add("Feet", new SpriteGroupMarker { Marker = marker, GroupInfo = markerGroup, Group = group });
            var context = new TestContext();
            var triggers = new List<TriggerInfo>();
            context.EventBus.Subscribe(null, "Footstep", (e) => triggers.Add((TriggerInfo)e.Arguments));

            var frames = new List<int>();
            var e1 = BasicAnimations.IssueTriggers(BasicAnimations.Loop(group, 10, 0, 2, 1, 1), context);
            while (e1.MoveNext()) {
                var sf = e1.Current as SetFrame;
                if (sf != null)
                    frames.Add(sf.Frame);
                else
                    Assert.Equal(10, ((Delay)e1.Current).Duration);
            }

            // Frames 0 to 2 are issued twice. Every other command must cast to a Delay of Duration
            // 10, or the loop above fails.
            Assert.Equal(new[] { 0, 1, 2, 0, 1, 2 }, frames.ToArray());
            // The marker frame with Index -1 fires once in each of the two passes, giving two
            // Footstep triggers published on the context's EventBus.
            Assert.Equal(2, triggers.Count);
            Assert.Equal(new Vector2(101, 2), triggers[0].Location);
            Assert.Equal("Feet", triggers[0].MarkerName);

            var pingPong = new List<int>();
            var e2 = BasicAnimations.PingPong(group, 10, 0, 2, 1, 2);
            while (e2.MoveNext())
                if (e2.Current is SetFrame)
                    pingPong.Add(((SetFrame)e2.Current).Frame);
            // The ping-pong goes up from 0 to 2, back down to 0 and up to 2 again without
            // repeating the frame at either turn, seven frames in all.
            Assert.Equal(new[] { 0, 1, 2, 1, 0, 1, 2 }, pingPong.ToArray());
        }

        [Fact]
        public void ValidateReportsBrokenAnimations () {
            var sprite = new Sprite { Name = "Fish", Groups = new Dictionary<string, SpriteGroup> { { "swim", new SpriteGroup { Name = "swim" } } } };
            ((INode)sprite).AddChild(new SpriteAnimation { Name = "Swim", GroupInfo = new SpriteAnimation._GroupInfo { Name = "swim" } });
            // Validate returns null, not an empty list, when nothing is wrong.
            Assert.Null(sprite.Validate());

            ((INode)sprite).AddChild(new SpriteAnimation {
                Name = "Turn",
                GroupInfo = new SpriteAnimation._GroupInfo { Name = "turn" },
                NextInfo = new SpriteAnimation._NextInfo { Name = "Dive" }
            });
            var problems = sprite.Validate();
            Assert.Contains("Animation Turn references nonexistent group turn", problems);
            Assert.Contains("Animation Turn references nonexistent animation Dive", problems);
            // Validating also marks as Referenced each group that an animation names.
            Assert.True(sprite.Groups["swim"].Referenced);

            // An animation with no group is not reported.
            ((INode)sprite).AddChild(new SpriteAnimation { Name = "Pause" });
            // Adding an animation without GroupInfo leaves the problem list unchanged, element for
            // element.
            Assert.Equal(problems, sprite.Validate());
        }

        public class Handlers {
            public static int Calls;
            /// <summary>
            /// Tick is private and never called directly, so Calls reaching 1 shows that
            /// MethodCache found it by name.
            /// </summary>
            static void Tick () { Calls++; }
        }

        // Handlers are found by name, static ones as well as instance ones.
        [Fact]
        public void MethodCacheFindsAStaticHandler () {
            new MethodCache<Action>(new Handlers(), Type.EmptyTypes).Get("Tick", true)();
            Assert.Equal(1, Handlers.Calls);
        }
    }
}
