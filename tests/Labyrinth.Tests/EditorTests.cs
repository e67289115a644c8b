using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using LabyrinthModel;
using Squared.Task;
using Xunit;
using ButtonState = Microsoft.Xna.Framework.Input.ButtonState;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Labyrinth.Tests {
    // The level editor over an empty level in a shown game window, driven through its own handlers: messages from
    // the (stand-in) HTML window, and mouse and keys polled by the game's input controls, whose tools run as
    // coroutines on the game's scheduler.
    public class EditorTests : IDisposable {
        static Game _Game {
            get { return TestGame.Game; }
        }

        static Editor _Editor {
            get { return TestGame.Game.Editor; }
        }

        readonly string _Dir = Path.Combine(Path.GetTempPath(), "labyrinth-editor-" + Guid.NewGuid().ToString("N"));

        // The editor is opened over a running level, as a player opens it.
        static EditorTests () {
            TestGame.StartNewGame();
        }

        // Each test opens the editor with ~ over a new empty level.
        public EditorTests () {
            Directory.CreateDirectory(_Dir);
            var level = RuntimeLevel.FromLevel(_Game, new Level());
            _Game.Level = level.Level;
            _Game.RuntimeLevel = level;
            level.Initialize();
            PressKey(Keys.OemTilde);
        }

        public void Dispose () {
            if (_Editor.Visible)
                PressKey(Keys.OemTilde);
            Directory.Delete(_Dir, true);
        }

        void Send (string message, params string[] args) {
            _Editor.HTMLWindow.Send(message, args);
        }

        void Poll () {
            _Game.InputControls.Update(true);
            _Game.Scheduler.Step();
        }

        void PressKey (Keys key) {
            Keyboard.PressedKeys.Add(key);
            Poll();
            Keyboard.PressedKeys.Remove(key);
            Poll();
        }

        // The mouse at (x, y) in the window, with the given buttons down.
        void Mouse (int x, int y, bool left, bool right = false) {
            Application.DoEvents();
            System.Windows.Forms.Cursor.Position = Form.FromHandle(_Game.Window.Handle).PointToScreen(new System.Drawing.Point(x, y));
            var released = ButtonState.Released;
            Microsoft.Xna.Framework.Input.Mouse.Current = new MouseState(
                x, y, 0, left ? ButtonState.Pressed : released, released, right ? ButtonState.Pressed : released
            );
            Poll();
        }

        // Drags a rectangle from (100, 100) to (140, 120) with the rectangle tool.
        LevelRectangle DrawRectangle () {
            Send("setActiveMode", "1");
            Send("setActiveObject", "LevelRectangle");
            Mouse(100, 100, true);
            Mouse(140, 120, true);
            Mouse(140, 120, false);
            return (LevelRectangle)_Game.Level.Geometry.Values.Last();
        }

        // Clicks (100, 100) with the given mode's tool.
        void ClickWith (string mode, string tool) {
            Send("setActiveMode", mode);
            Send("setActiveObject", tool);
            Mouse(100, 100, true);
            Mouse(100, 100, false);
        }

        // Answers the next file dialog with the given file.
        void ChooseFile (string title, string path) {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) => {
                var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
                if (dialog == null)
                    return;
                timer.Dispose();
                dialog.ActiveControl.Text = path;
                ((Button)dialog.AcceptButton).PerformClick();
            };
            timer.Start();
        }

        [Fact]
        public void TildeHidesAndReopensTheEditor () {
            Assert.True(_Editor.Visible);
            Assert.Contains(_Editor.Camera, _Game.CameraStack);
            PressKey(Keys.OemTilde);
            Assert.False(_Editor.Visible);
            Assert.Null(_Editor.HTMLWindow);
            Assert.DoesNotContain(_Editor.Camera, _Game.CameraStack);
            PressKey(Keys.OemTilde);
            Assert.True(_Editor.Visible);
        }

        [Fact]
        public void LeftDragWithTheRectangleToolAddsASnappedRectangle () {
            var rect = DrawRectangle();
            Assert.Same(rect, Assert.Single(_Game.Level.Geometry.Values));
            Assert.Equal(Vector2.Zero, new Vector2(rect.Anchor.X % 8, rect.Anchor.Y % 8));
            Assert.Equal(new Vector2(48, 24), rect.Size);
        }

        // The one-way plate tool: a drag for its extent, then a click for the side it lets through. A click right
        // on the middle picks no side.
        [Fact]
        public void OneWayPlateClickedOnItsMiddleLetsNoSideThrough () {
            Send("setActiveMode", "1");
            Send("setActiveObject", "LevelOneWayRectangle");
            Mouse(100, 100, true);
            Mouse(140, 120, true);
            Mouse(140, 120, false);
            Mouse(120, 110, false);
            Mouse(120, 110, true);
            Mouse(120, 110, false);
            var plate = Assert.IsType<LevelOneWayRectangle>(Assert.Single(_Game.Level.Geometry.Values));
            Assert.Equal("{0, 0}", plate.PassableAxis.Expression);
        }

        [Fact]
        public void RightClickMenuDeletesTheGeometry () {
            DrawRectangle();
            // The menu opens with the cursor on its middle item, Grab; Delete is the one below it.
            Mouse(110, 110, false, true);
            var cursor = System.Windows.Forms.Cursor.Position;
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point(cursor.X, cursor.Y + new ToolStripMenuItem("Delete").Height);
            Microsoft.Xna.Framework.Input.Mouse.Current = new MouseState();
            Poll();
            Assert.Empty(_Game.Level.Geometry);
        }

        [Fact]
        public void MenuMoveFollowsTheMouseFromTheClickPoint () {
            var rect = DrawRectangle();
            var anchor = rect.Anchor;
            // Move is the item above Grab; once chosen, the editor puts the cursor back on the click point.
            Mouse(110, 110, false, true);
            var cursor = System.Windows.Forms.Cursor.Position;
            System.Windows.Forms.Cursor.Position = new System.Drawing.Point(cursor.X, cursor.Y - new ToolStripMenuItem("Move").Height);
            Microsoft.Xna.Framework.Input.Mouse.Current = new MouseState();
            Poll();
            Mouse(150, 126, false);
            Mouse(150, 126, true);
            Mouse(150, 126, false);
            Assert.Equal(anchor + new Vector2(40, 16), rect.Anchor);
        }

        [Fact]
        public void CopyAndPasteRoundTripThroughTheClipboard () {
            var rect = DrawRectangle();
            Send("copy");
            Assert.True(ClipboardItemCollection.CanDeserialize);
            Send("paste");
            Mouse(140, 120, true);
            Mouse(140, 120, false);
            var copy = (LevelRectangle)_Game.Level.Geometry.Values.Single(g => g != rect);
            Assert.NotEqual(rect.Name, copy.Name);
            Assert.Equal(rect.Size, copy.Size);
        }

        // A pasted entity gets a name of its own and joins the running level; both save and load back.
        [Fact]
        public void PastedEntityIsNamedAddedAndSaved () {
            ClickWith("2", "LevelStalker");
            var original = _Game.Level.Entities.Values.Single();
            Send("copy");
            Send("paste");
            Poll();
            Mouse(140, 100, true);
            Mouse(140, 100, false);
            var copy = _Game.Level.Entities.Values.Single(e => e != original);
            Assert.NotEqual(original.Name, copy.Name);
            Assert.Equal(2, _Game.RuntimeLevel.Entities.OfType<Monsters.Stalker>().Count());

            _Game.Level.Filename = Path.Combine(_Dir, "test.level");
            Send("saveLevel");
            var loaded = Level.LoadFromXml(_Game.Level.Filename, Game.TypeResolver);
            Assert.Equal(new[] { original.Anchor, copy.Anchor }, new[] { loaded.Entities[original.Name].Anchor, loaded.Entities[copy.Name].Anchor });
        }

        // The toolbar's property table sends an edited cell as the member's name and the cell's text.
        [Fact]
        public void PropertyEditedInThePageChangesTheObjectAndTheRunningLevel () {
            ClickWith("1", "LevelCrank");
            var crank = (LevelCrank)_Game.Level.Geometry.Values.Single();
            var runtime = _Game.RuntimeLevel[crank.Name];
            Send("setProperty", "Name", "Winch");
            Send("setProperty", "WindSpeed", "0.5");
            Assert.Same(crank, _Game.Level.Geometry["Winch"]);
            Assert.Equal(0.5f, crank.WindSpeed);
            TestGame.Step();
            var recreated = (RuntimeCrank)_Game.RuntimeLevel["Winch"];
            Assert.NotSame(runtime, recreated);
            Assert.Contains(recreated, _Game.RuntimeLevel.Geometry);
        }

        [Fact]
        public void SaveLevelWritesTheXmlAndTheDatabase () {
            DrawRectangle();
            var path = Path.Combine(_Dir, "test.level");
            _Game.Level.Filename = path;
            Send("saveLevel");
            Assert.Contains("LevelRectangle", File.ReadAllText(path));
            Assert.True(new FileInfo(path + ".db").Length > 0);
        }

        [Theory]
        [InlineData("test.level")]
        [InlineData("test.level.db")]
        public void LoadLevelReadsTheSavedLevelBack (string file) {
            var saved = DrawRectangle();
            _Game.Level.Filename = Path.Combine(_Dir, "test.level");
            Send("saveLevel");
            var old = _Game.Level;
            ChooseFile("Load Level", Path.Combine(_Dir, file));
            Send("loadLevel");
            Assert.NotSame(old, _Game.Level);
            var rect = Assert.IsType<LevelRectangle>(Assert.Single(_Game.Level.Geometry.Values));
            Assert.Equal(saved.Anchor, rect.Anchor);
            Assert.Equal(saved.Size, rect.Size);
        }
    }
}
