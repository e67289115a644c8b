/*
 * Provides the game's debug and display toggles, a menu helper, settings persistence and saved
 * games, mostly as task-style coroutines that yield futures and resume when they complete. A saved
 * game is built by reflection: every named component, geometry object and entity, and the level
 * itself, contributes each property or field marked IsGameStateAttribute under a "name.member"
 * key, along with the level path and the clock. Loading reads that file back, switches to the
 * saved level, and writes each keyed value onto the object found by that name. It then restores
 * player state, broadcasts GameLoaded and applies the level. Settings are loaded or saved only
 * when a storage device is valid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using EventInfo = Squared.Util.Event.EventInfo;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using Squared.Game;
using Squared.Util.Event;
using Squared.Util;
using Squared.Game.Input;
using Squared.Task;
using xna = Microsoft.Xna.Framework;
using LabyrinthModel;
using System.Xml;
using System.Xml.Serialization;

namespace Labyrinth {
    public partial class Game : Microsoft.Xna.Framework.Game, INamedObject, IEventSource {
        /// <summary>
        /// Groups the viewport position, viewport scale, projection matrix and time as one record.
        /// </summary>
        public class FrameData {
            public Vector2 ViewportPosition;
            public Vector2 ViewportScale;
            public Matrix ProjectionMatrix;
            public float Time;
        }

        /// <summary>
        /// Holds the sprite and animation name lists and the index chosen in each, both starting at
        /// the first entry.
        /// </summary>
        private class SpriteViewerState {
            public string[] Sprites;
            public string[] Animations;
            public int SelectedSprite = 0;
            public int SelectedAnimation = 0;
        }

        /// <summary>
        /// A sprite entity that can also be placed in a menu as an item, drawing its current
        /// animation inside the menu.
        /// </summary>
        private class SpriteViewerDisplay : SpriteEntity, IMenuItem {
            public SpriteViewerDisplay (RuntimeLevel level)
                : base(level) 
            {
                // Animates on the default time provider, with sprite errors not thrown and
                // branches off, drawn at twice the size on layer 4001.
                Animator.TimeProvider = Squared.Util.Time.DefaultTimeProvider;
                SpriteContext.ThrowOnError = false;
                SpriteContext.EnableBranches = false;
                Scale = 2.0f;
                Layer = 4001;
            }

            /// <summary>
            /// Position is returned unchanged because Draw already adds the camera offset when it
            /// sets Position.
            /// </summary>
            protected override Vector2 GetDrawPosition () {
                return Position;
            }

            public void Draw (Game game, Vector2 itemPosition, Vector2 menuSize, Vector2 itemSize, bool selected) {
                Animator.Update();
                // Centres the sprite across the menu and places it three quarters of the way down
                // the item. For example, a menu 800 wide and an item 450 high give an offset of
                // (400, 337.5) from the item position, plus the camera viewport position.
                Position = itemPosition + new Vector2(menuSize.X / 2.0f, itemSize.Y * .75f) + game.Camera.ViewportPosition;
                base.Draw(DrawFlags.All);
            }

            public Vector2 Measure (Game game) {
                // The item reports a fixed 450 by 450 size whatever the sprite is.
                return new Vector2(450, 450);
            }

            public void HandleInput (Game game, EventInfo e) {
                // Every input event reaching this item is consumed, and nothing else is done with
                // it.
                e.Consume();
            }

            public string GetLegendName () {
                return "Legend_Menu_NoAction";
            }

            public void PlayAnimation (string name) {
                // Forwards to the base entity's PlayAnimation.
                base.PlayAnimation(name);
            }
        }

        /// <summary>
        /// Each Toggle method below flips one display flag, and the Get method paired with it
        /// reports that flag's current value.
        /// </summary>
        private void ToggleEventOverlay () {
            EventOverlay.Visible = !EventOverlay.Visible;
        }

        private bool GetToggleEventOverlayState () {
            return EventOverlay.Visible;
        }

        private void ToggleProfilerOverlay () {
            ProfilerOverlay.Visible = !ProfilerOverlay.Visible;
        }

        private bool GetToggleProfilerOverlayState () {
            return ProfilerOverlay.Visible;
        }

        private void OnNewGame (EventInfo e) {
            OnNewGame();
        }

        private void ToggleDebugDrawing () {
            // DebugGeometry and DebugEntities are flipped together as one setting.
            GlobalDrawFlags = GlobalDrawFlags.Toggle(DrawFlags.DebugGeometry | DrawFlags.DebugEntities);
        }

        private bool GetToggleDebugDrawingState () {
            return GlobalDrawFlags.Check(DrawFlags.DebugGeometry | DrawFlags.DebugEntities);
        }

        private void ToggleTileDebugDrawing () {
            GlobalDrawFlags = GlobalDrawFlags.Toggle(DrawFlags.DebugTiles);
        }

        private bool GetToggleTileDebugDrawingState () {
            return GlobalDrawFlags.Check(DrawFlags.DebugTiles);
        }

        private void ToggleHUDDebugDrawing () {
            GlobalDrawFlags = GlobalDrawFlags.Toggle(DrawFlags.DebugHUD);
        }

        private bool GetToggleHUDDebugDrawing () {
            return GlobalDrawFlags.Check(DrawFlags.DebugHUD);
        }

        private void ToggleHUD () {
            this.ShowHUD = !this.ShowHUD;
        }

        private bool GetToggleHUDState () {
            return this.ShowHUD;
        }
        
        private void ToggleParticles()
        {
            ShowParticles = !ShowParticles;
        }

        private bool GetToggleParticlesState() {
            return ShowParticles;
        }

        private void ToggleTitleSafeArea () {
            this.ShowTitleSafeArea = !this.ShowTitleSafeArea;
        }

        private bool GetToggleTitleSafeAreaState () {
            return this.ShowTitleSafeArea;
        }

        /// <summary>
        /// Runs a menu as a coroutine and ends with a Result holding the chosen item's text, or
        /// null if the menu is cancelled. Strings become text items, IMenuItem objects are added as
        /// they are, and anything else is skipped.
        /// </summary>
        private IEnumerator<object> ShowMenu (string description, IEnumerable<object> items) {
            var f = new Future<string>();
            var menu = new Menu(this, description, f);

            foreach (var i in items) {
                if (i is IMenuItem)
                    menu.Items.Add((IMenuItem)i);
                else if (i is string)
                    menu.Items.Add(new TextMenuItem {
                        Text = (string)i,
                        Handler = (tmi) => {
                            // Choosing a text item closes the menu and completes the future with
                            // that item's text.
                            menu.Close();
                            f.SetResult(tmi.Text, null);
                        }
                    });
            }

            menu.Cancelled += () => {
                f.SetResult(null, null);
            };

            // The condition is checked again after each wait, so the menu is added only once input
            // controls are available.
            while (!InputControls.Available)
                yield return WaitForStartButton();

            Components.Add(menu);

            // Suspends here until an item is chosen or the menu is cancelled.
            yield return f;

            yield return new Result(f.Result);
        }

        private DisplayResolution[] GetDisplayResolutions () {
            return DisplayResolutions;
        }

        private int GetDesiredDisplayResolution () {
            return this.Settings.DesiredDisplayResolution;
        }

        private void SetDesiredDisplayResolution (int value) {
            // A new resolution takes effect at once through ApplySettings.
            this.Settings.DesiredDisplayResolution = value;
            ApplySettings();
        }

        private bool GetFullscreenState () {
            return this.Settings.FullScreen;
        }

        private bool GetFrameSkipState () {
            return this.Settings.FrameSkip;
        }

        private bool GetVerticalSyncState () {
            return this.Settings.VerticalSync;
        }

        /// <summary>
        /// Opens the file at the given path for reading. T only has to implement IContentNode and
        /// plays no other part.
        /// </summary>
        private static Stream OpenContentStream<T> (string filename) where T : IContentNode {
            return File.OpenRead(filename);
        }

        /// <summary>
        /// Prompts for a storage device if none is valid and stops if there is still none.
        /// Otherwise it loads settings.xml and applies the settings.
        /// </summary>
        public IEnumerator<object> LoadSettings () {
            if (!StorageDeviceIsValid)
                yield return SelectStorageDevice();

            if (!StorageDeviceIsValid)
                yield break;

            using (ShowProgress())
            {                
                Future<GameSettings> f;
                // Run starts the load and hands back its future, and yielding the load resumes
                // this coroutine once it has finished.
                yield return LoadFromStorage<GameSettings>("Inferus Settings", "settings.xml").Run(out f);

                // If the load failed or produced nothing, the current settings are kept, and
                // ApplySettings still runs below.
                if ((!f.Failed) && (f.Result != null))
                    this.Settings = f.Result;

                ApplySettings();
            }
        }

        /// <summary>
        /// Unlike LoadSettings, this never prompts for a device. Without a valid one nothing is
        /// saved.
        /// </summary>
        public IEnumerator<object> SaveSettings()
        {
            if (StorageDeviceIsValid)
            {
                using (ShowProgress())
                    yield return SaveToStorage<GameSettings>("Inferus Settings", "settings.xml", Settings);
            }
        }

        public IEnumerator<object> SaveSavedGame () {
            var sg = new SavedGame();

            var levelFilename = Level.Filename;

            // The content path (the fuller one first) is stripped from the level path so the saved
            // game holds a path relative to it. For example, "Content\maps\a.xml" becomes
            // "\maps\a.xml", and the leading separator is then removed below.
            if (levelFilename.Contains(GetContentPath()))
                levelFilename = levelFilename.Replace(GetContentPath(), "");
            else if (levelFilename.Contains(Content.RootDirectory))
                levelFilename = levelFilename.Replace(Content.RootDirectory, "");

            // Removes the separator left after stripping the content path, so that "\maps\a.xml"
            // becomes "maps\a.xml".
            levelFilename = levelFilename.TrimStart('\\', '/');

            sg.PlayerState = this.PlayerState;

            // These two keys contain no dot, so the member-restoring loop in LoadSavedGame skips
            // them, and they are read there by name.
            sg.GameState["LevelFilename"] = levelFilename;
            sg.GameState["Time"] = GameTime.CurrentTime;
            var bindFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy;
            // Adds each instance property and field of the type, public or not, that carries
            // IsGameStateAttribute, including inherited ones. Each is stored under
            // "objectName.memberName".
            Action<object, string, Type> saveGameState = (obj, name, type) => {
                foreach (var p in type.GetProperties(bindFlags)) {
                    if (p.GetCustomAttributes(typeof(IsGameStateAttribute), true).Length < 1)
                        continue;
                    var value = p.GetValue(obj, null);
                    sg.GameState.Add(String.Format("{0}.{1}", name, p.Name), value);
                }
                foreach (var f in type.GetFields(bindFlags)) {
                    if (f.GetCustomAttributes(typeof(IsGameStateAttribute), true).Length < 1)
                        continue;
                    var value = f.GetValue(obj);
                    sg.GameState.Add(String.Format("{0}.{1}", name, f.Name), value);
                }
            };

            // Only components that implement INamedObject and have a non-null Name are saved.
            foreach (var _c in Components) {
                var c = _c as INamedObject;
                if (c == null)
                    continue;
                var name = c.Name;
                if (name == null)
                    continue;
                var type = _c.GetType();

                saveGameState(_c, name, type);
            }

            // Geometry is keyed by the name of its level geometry definition.
            foreach (var g in RuntimeLevel.Geometry) {
                var name = g.LevelGeometry.Name;
                if (name == null)
                    continue;
                var type = g.GetType();

                saveGameState(g, name, type);
            }

            // Includes entities no longer in the level, so their state is saved too.
            foreach (var e in AllLevelEntities(RuntimeLevel)) {
                var name = e.Name;
                if (name == null)
                    continue;
                var type = e.GetType();

                saveGameState(e, name, type);
            }

            // The level's own marked members are stored under the name "level".
            saveGameState(RuntimeLevel, "level", RuntimeLevel.GetType());

            // All state is collected before a device is chosen. The device prompt and the write
            // happen inside the progress display.
            using (ShowProgress()) {
                if (!StorageDeviceIsValid)
                    yield return SelectStorageDevice();

                yield return SaveToStorage<SavedGame>("Inferus Saved Games", "game.sav", sg);
            }
        }

        public IEnumerator<object> LoadSavedGame () {
            SavedGame sg;
            RuntimeLevel level;

            using (ShowProgress()) {
                if (!StorageDeviceIsValid)
                    yield return SelectStorageDevice();

                if (!StorageDeviceIsValid)
                    yield return new Result(false);

                Future loadOp;
                yield return LoadFromStorage<SavedGame>("Inferus Saved Games", "game.sav").Run(out loadOp);

                if (loadOp.Failed)
                    yield return new Result(false);

                sg = loadOp.Result as SavedGame;
                if (sg == null)
                    yield return new Result(false);

                var levelFilename = (string)sg.GameState["LevelFilename"];

                Future<RuntimeLevel> switchResult;
                // The saved level is loaded first, because the member values below are written
                // onto objects found in it.
                yield return SwitchLevel(levelFilename, false).Run(out switchResult);

                level = switchResult.Result;
            }

            // The stored clock value must unbox as a long for this cast to succeed.
            GameTime.CurrentTime = (long)sg.GameState["Time"];

            var bindFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy;

            foreach (var kvp in sg.GameState) {
                // Only keys of exactly two dot-separated parts are applied. "door1.IsOpen" sets
                // member IsOpen on the object named door1, while "Time", or a name that itself
                // contains a dot, is skipped.
                var parts = kvp.Key.Split('.');
                if (parts.Length != 2)
                    continue;

                // Objects are looked up in the newly loaded level. Names it no longer defines are
                // logged and skipped.
                var obj = FindNamedObject(parts[0], level);

                if (obj == null) {
                    Console.WriteLine("Undefined object {0} referenced in saved game", parts[0]);
                    continue;
                }

                var t = obj.GetType();
                // A property with the member name is preferred. Otherwise a field is tried, and if
                // neither exists the value is dropped.
                var p = t.GetProperty(parts[1], bindFlags);

                if (p != null) {
                    p.SetValue(obj, kvp.Value, null);
                } else {
                    var f = t.GetField(parts[1], bindFlags);
                    if (f != null)
                        f.SetValue(obj, kvp.Value);
                }
            }

            // Player state is restored after the object members, and the GameLoaded broadcast
            // comes before ApplyLevel.
            PlayerState = sg.PlayerState;

            EventBus.Broadcast(this, "GameLoaded", null);

            ApplyLevel(level);

            yield return new Result(true);
        }

        /// <summary>
        /// Yields the level's current entities first, then the runtime entity of each level
        /// definition that is not among them.
        /// </summary>
        private IEnumerable<RuntimeEntity> AllLevelEntities (RuntimeLevel level) {
            foreach (var e in level.Entities)
                yield return e;

            // Level entities whose runtime entity was removed from the level (killed) are still
            // yielded, once each.
            foreach (var e in level.Level.Entities.Values) {
                // Gets the runtime entity that belongs to this level for the definition, so it can
                // be compared with the level's current entities.
                var r = e.GetRuntimeEntity(level);
                if (!level.Entities.Contains(r))
                    yield return r;
            }
        }

        public IEnumerator<object> SaveToStorage<T> (string containerName, string filename, T data) {
            // The container is disposed after writing so that the file is committed. Without a
            // device or container nothing is saved.
            Future<StorageContainer> f;
            yield return GetStorageContainer(containerName).Run(out f);

            if (f.Result == null)
                yield break;

            using (f.Result)
                yield return Storage.SaveToStorage<T>(f.Result, filename, data);
        }
    }
}
