/*
 * Runs the level editor: mouse, context-menu and toolbar-page input is turned into selection
 * changes, property edits and tool tasks that the game's scheduler runs. The constructor fills
 * name-to-factory tables for each edit mode, and each factory yields a task enumerator.
 * HandleMouseInput filters every button event through the open context menu, the HTML panel and
 * window capture, then hands it to the handler for ActiveMode. HighlightedObjects is the shared
 * selection; each change to it pushes property names and values to the HTML page through HTMLSend.
 * Context menus report the chosen item through a Future<string> that completes on right-button
 * release.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Squared.Task;
using Squared.Util;
using Squared.Util.Bind;
using Squared.Game;
using Squared.Game.Serialization;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game.Input;
using System.Runtime.InteropServices;
using System.Linq;

namespace Labyrinth {
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window {
        /// <summary>
        /// Maximum height, in pixels, of a scaled tile image in the palette; MeasureTilePaletteItem
        /// shrinks taller tiles to fit it.
        /// </summary>
        public const int PaletteItemHeight = 100;
        public const int PaletteWidth = 175;
        public const int GridSize = 8;
        public Game Game;
        public ToolTip ToolTips;
        public EditorCameraController Camera;

        /// <summary>
        /// Selects both the handler that receives mouse buttons and which Highlighted* property
        /// returns anything.
        /// </summary>
        public Mode ActiveMode = Mode.Tiles;
        /// <summary>
        /// While this is "Select", a left click in tile mode starts a region selection instead of
        /// placing a tile.
        /// </summary>
        public string SelectedTileType = "Select";
        /// <summary>
        /// Used as the key into the current mode's tool table; every table registers "Select".
        /// </summary>
        public string SelectedObjectType = "Select";
        public int ActiveLayerIndex = 0;
        public string ActiveTilesetName = "Common";
        public Berkelium.Managed.Context BerkeliumContext;
        public EditorProtocolHandler EditorProtocolHandler;
        public Berkelium.Managed.TextureBackedWindow HTMLWindow;
        /// <summary>
        /// Objects whose properties were edited through PropertyEditor_OnChange are added here.
        /// </summary>
        public HashSet<object> ObjectsToRecreate = new HashSet<object>();
        /// <summary>
        /// Used as a set: the keys are the current selection and every value stored here is true.
        /// The keys are cast to the type of ActiveMode by the Highlighted* properties, so they must
        /// match the mode.
        /// </summary>
        public Dictionary<object, bool> HighlightedObjects = new Dictionary<object, bool>();

        private Dictionary<string, object> _CurrentOptions = new Dictionary<string, object>();
        private Dictionary<string, string> _OptionsPanels = new Dictionary<string, string>();
        /// <summary>
        /// Tool tables map a palette name to a factory whose enumerator is started as a background
        /// task.
        /// </summary>
        private Dictionary<string, Func<IEnumerator<object>>> _GeometryTypes = new Dictionary<string, Func<IEnumerator<object>>>();
        private Dictionary<string, Func<IEnumerator<object>>> _EntityTypes = new Dictionary<string, Func<IEnumerator<object>>>();
        private Dictionary<string, Func<IEnumerator<object>>> _NodeTypes = new Dictionary<string, Func<IEnumerator<object>>>();
        private Dictionary<string, Func<IEnumerator<object>>> _RegionTypes = new Dictionary<string, Func<IEnumerator<object>>>();
        private IEnumerable<DrawablePolygon> _Highlight = null;
        private LevelTile _LastPlacedTile = null;
        private ContextMenuStrip _ActiveContextMenu = null;
        private Rectangle _PaletteBounds;
        private Rectangle _HTMLBounds;
        private bool _Visible;
        /// <summary>
        /// Set only when a press passes the filters in HandleMouseInput, so a release is acted on
        /// only if its press was.
        /// </summary>
        private Point _LastMousePos;
        private bool _MousePressed;
        /// <summary>
        /// While set, mouse buttons go to the HTML window instead of the level.
        /// </summary>
        private bool _MouseOverHTML;
        /// <summary>
        /// HTMLSend drops every script call until this is set.
        /// </summary>
        private bool _HTMLIsLoaded = false;
        private int _NextCallbackId = 0;

        /// <summary>
        /// The editor starts hidden; Dictionary.Add throws on a repeated key, so each tool name may
        /// be registered once per table.
        /// </summary>
        public Editor (Game game) {
            Game = game;
            _Visible = false;
            _GeometryTypes.Add("Select", GeometrySelector);
            _GeometryTypes.Add("LevelRectangle", AddTileTool);
            _GeometryTypes.Add("LevelOneWayRectangle", DrawOneWayPlatform);
            _GeometryTypes.Add("LevelPivotPlatform", DrawPivotPlatform);
            _GeometryTypes.Add("LevelHingedDoor", DrawHingedDoor);
            _GeometryTypes.Add("LevelRetractableDoor", DrawRetractableDoor);
            _GeometryTypes.Add("LevelSpikeStrip", DrawSpikeStrip);
            _GeometryTypes.Add("LevelTriangle", InteractivelyCreateTriangle);
            _GeometryTypes.Add("LevelCurve", InteractivelyCreateCurve);
            _GeometryTypes.Add("LevelPressurePlate", DrawPressurePlate);
            _GeometryTypes.Add("LevelSwitch", DrawSwitch);
            _GeometryTypes.Add("LevelCrank", DrawCrank);
            _GeometryTypes.Add("LevelMovingPlatform", DrawMovingPlatform);
            _GeometryTypes.Add("LevelMask", AddMaskTool);
            _GeometryTypes.Add("LevelGradientMask", AddGradientMaskTool);
            _GeometryTypes.Add("LevelFluid", DrawFluid);
            _GeometryTypes.Add("LevelFallingFluid", DrawFallingFluid);
            _GeometryTypes.Add("LevelClingPlate", AddClingplateTool);
            _EntityTypes.Add("Select", EntitySelector);
            _EntityTypes.Add("LevelStalker", GetEntityPlacer("LevelStalker"));
            _EntityTypes.Add("LevelFish", GetEntityPlacer("LevelFish"));
            _EntityTypes.Add("LevelDrownedQueen", GetEntityPlacer("LevelDrownedQueen"));
            _EntityTypes.Add("LevelExperienceOrb", GetEntityPlacer("LevelExperienceOrb"));
            _NodeTypes.Add("Select", NodeSelector);
            _NodeTypes.Add("Connect", SelectNodeTarget);
            _NodeTypes.Add("Path", GetNodePlacer("Path"));
            _NodeTypes.Add("Reunion", GetNodePlacer("Reunion"));
            _RegionTypes.Add("Select", RegionSelector);
            _RegionTypes.Add("Camera", GetRegionPlacer("Camera"));
            _RegionTypes.Add("Reunion", GetRegionPlacer("Reunion"));
            _RegionTypes.Add("Trigger", GetRegionPlacer("Trigger"));

            // Only the curve tool has an extra options page.
            _OptionsPanels.Add("LevelCurve", "curveOptions.html");
        }

        /// <summary>
        /// Placers created here act right away at the mouse's world position and return an empty
        /// task enumerator, which the scheduler finishes at once.
        /// </summary>
        protected Func<IEnumerator<object>> GetEntityPlacer (string entityType) {
            return () => {
                PlaceEntity(GetMousePosition(true), entityType);
                return Enumerable.Empty<object>().GetEnumerator();
            };
        }

        /// <summary>
        /// Places the node immediately, as the entity placer does, and finishes at once with an
        /// empty task.
        /// </summary>
        protected Func<IEnumerator<object>> GetNodePlacer (string nodeType) {
            return () => {
                PlaceNode(GetMousePosition(true), nodeType);
                return Enumerable.Empty<object>().GetEnumerator();
            };
        }

        /// <summary>
        /// Unlike the other placers, this one returns AddRegionTool's enumerator, so the region
        /// tool's own steps run as the scheduled task.
        /// </summary>
        protected Func<IEnumerator<object>> GetRegionPlacer (string regionType) {
            return () => {
                return AddRegionTool(regionType);
            };
        }

        /// <summary>
        /// The query is lazy, so the casts happen only when the result is enumerated; in any other
        /// mode it is empty.
        /// </summary>
        protected IEnumerable<LevelTile> HighlightedTiles {
            get {
                if (ActiveMode == Mode.Tiles) {
                    return from o in HighlightedObjects.Keys select (LevelTile) o;
                } else {
                    return new LevelTile[] { };
                }
            }
        }

        protected IEnumerable<ILevelGeometry> HighlightedGeometries {
            get {
                if (ActiveMode == Mode.Geometry) {
                    return from o in HighlightedObjects.Keys select (ILevelGeometry)o;
                } else {
                    return new ILevelGeometry[] { };
                }
            }
        }

        protected IEnumerable<LevelEntity> HighlightedEntities {
            get {
                if (ActiveMode == Mode.Entities) {
                    return from o in HighlightedObjects.Keys select (LevelEntity)o;
                } else {
                    return new LevelEntity[] { };
                }
            }
        }

        protected IEnumerable<LevelNode> HighlightedNodes {
            get {
                if (ActiveMode == Mode.Nodes) {
                    return from o in HighlightedObjects.Keys select (LevelNode)o;
                } else {
                    return new LevelNode[] { };
                }
            }
        }

        protected IEnumerable<LevelRegion> HighlightedRegions {
            get {
                if (ActiveMode == Mode.Regions) {
                    return from o in HighlightedObjects.Keys select (LevelRegion)o;
                } else {
                    return new LevelRegion[] { };
                }
            }
        }

        /// <summary>
        /// Looks up the tileset named by ActiveTilesetName on every access.
        /// </summary>
        protected LabyrinthModel.TileSet ActiveTileset {
            get {
                return Game.Tilesets[ActiveTilesetName];
            }
        }

        /// <summary>
        /// Returns null when the tileset is missing; otherwise returns whatever the tile lookup
        /// leaves in result, which starts as null.
        /// </summary>
        protected LabyrinthModel.TileInfo ResolveTile (string tilesetId, string tileId) {
            LabyrinthModel.TileSet tileset;
            if (!Game.Tilesets.TryGetValue(tilesetId, out tileset))
                return null;

            LabyrinthModel.TileInfo result = null;
            tileset.Tiles.TryGetValue(tileId, out result);
            return result;
        }

        protected LabyrinthModel.TileInfo ResolveTile (string tileId) {
            LabyrinthModel.TileInfo result = null;
            ActiveTileset.Tiles.TryGetValue(tileId, out result);
            return result;
        }

        /// <summary>
        /// Scales a tile to fit the palette width and PaletteItemHeight, never enlarging it, then
        /// adds one text line for its label. For example, with a palette 175 wide, a 350 by 400
        /// tile gets ratio 0.5; its scaled height of 200 exceeds 100, so the ratio becomes 0.25,
        /// giving 88 by 100 plus one line.
        /// </summary>
        protected Point MeasureTilePaletteItem (string key) {
            // The "Select" entry has no image, only a full-width line of text.
            if (key == "Select")
                return new Point(_PaletteBounds.Width, Game.EditorFont.LineSpacing);

            var ti = ResolveTile(key);
            float ratio = 1.0f;
            if (ti.Width > _PaletteBounds.Width)
                ratio = (float)_PaletteBounds.Width / ti.Width;
            if ((ti.Height * ratio) > Editor.PaletteItemHeight)
                ratio *= (Editor.PaletteItemHeight / (ti.Height * ratio));

            var w = (int)Math.Ceiling(ti.Width * ratio);
            var h = (int)Math.Ceiling(ti.Height * ratio);
            var totalHeight = h + Game.EditorFont.LineSpacing;
            return new Point(w, totalHeight);
        }

        /// <summary>
        /// These overloads map level objects to their runtime counterparts in Game.RuntimeLevel;
        /// the overload is picked by the argument's static type.
        /// </summary>
        protected object ResolveObject (object obj) {
            return Game.RuntimeLevel.ResolveObject(obj);
        }

        protected RuntimeEntity ResolveObject (LevelEntity le) {
            return le.GetRuntimeEntity(Game.RuntimeLevel);
        }

        protected IRuntimeGeometry ResolveObject (ILevelGeometry lg) {
            return lg.GetRuntimeGeometry(Game.RuntimeLevel);
        }

        /// <summary>
        /// Rows without an image are one text line high and span the palette.
        /// </summary>
        protected Point MeasureBasicPaletteItem (string key) {
            return new Point(_PaletteBounds.Width, Game.EditorFont.LineSpacing);
        }

        public void Initialize () {
            // Toggles the editor on a press of the editor control; other event types return false
            // and are left for other listeners.
            Game.InputControls.Editor.AddListener(
                (c, e) => {
                    if (e.Type != InputEventType.Press)
                        return false;

                    if (Visible)
                        Hide();
                    else
                        Show();
                    return true;
                }
            );
        }

        /// <summary>
        /// With viewport set, converts window pixels to world coordinates by dividing by the camera
        /// zoom and adding the viewport position, then flooring. For example, mouse X 300 at zoom 2
        /// with viewport X 100 gives 250. Without it, the raw window-relative position is returned.
        /// </summary>
        protected Point GetMousePosition (bool viewport) {
            var mouseState = Mouse.GetState();
            if (viewport) {
                return new Point(
                    (int)Math.Floor(mouseState.X / Game.Camera.Zoom + Game.Camera.ViewportPosition.X),
                    (int)Math.Floor(mouseState.Y / Game.Camera.Zoom + Game.Camera.ViewportPosition.Y)
                );
            } else {
                return new Point(
                    mouseState.X, mouseState.Y
                );
            }
        }

        protected void HTMLSend (string js, params object[] args) {
            if (_HTMLIsLoaded)
                HTMLWindow.ExecuteJavascript(js, args);
        }

        [DllImport("user32.dll")]
        private static extern void mouse_event (MouseEventFlags dwFlags, uint dx, uint dy, uint dwData, int dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow ();

        [DllImport("user32.dll")]
        private static extern IntPtr GetActiveWindow ();

        [DllImport("user32.dll")]
        private static extern IntPtr GetFocus ();

        [DllImport("user32.dll")]
        private static extern IntPtr GetCapture ();

        [DllImport("user32.dll")]
        private static extern IntPtr ReleaseCapture ();

        [DllImport("user32.dll")]
        private static extern IntPtr SetCapture (IntPtr hWnd);

        /// <summary>
        /// Called with thread id zero, which in Win32 means the foreground thread, to read which
        /// window holds mouse capture.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern Int32 GetGUIThreadInfo (IntPtr hThread, ref GUITHREADINFO info);

        [DllImport("user32.dll")]
        private static extern IntPtr WindowFromPoint (POINT pt);
        
        protected bool HandleMouseInput (InputControl c, InputEvent e) {
            return HandleMouseInput(c, e, false);
        }

        /// <summary>
        /// Every path returns true, so each mouse event counts as handled here. Auto-repeat presses
        /// are swallowed before any other checks.
        /// </summary>
        protected bool HandleMouseInput (InputControl c, InputEvent e, bool ignoreHtml) {
            if (e.Type == InputEventType.RepeatPress)
                return true;

            var pressed = (e.Type == InputEventType.Press);
            var isLeft = (c == Game.InputControls.LeftMouse);
            var isMiddle = (c == Game.InputControls.MiddleMouse);
            var isRight = (c == Game.InputControls.RightMouse);
            var coord = GetMousePosition(false);

            // While a context menu is open, every button is swallowed; releasing the right button
            // picks the item under the cursor.
            if (_ActiveContextMenu != null) {
                if (isRight && !pressed)
                    HandleContextMouseUp();
                return true;
            }

            var gti = new GUITHREADINFO();
            // Win32 requires cbSize to be filled in before GetGUIThreadInfo is called.
            gti.cbSize = Marshal.SizeOf(gti);
            GetGUIThreadInfo(IntPtr.Zero, ref gti);

            var wfp = new POINT() {
                X = System.Windows.Forms.Cursor.Position.X,
                Y = System.Windows.Forms.Cursor.Position.Y
            };
            // The top-level window under the screen cursor, used below to tell clicks on the game
            // window from clicks elsewhere.
            var hitWindow = WindowFromPoint(wfp);
            var captureHwnd = gti.hwndCapture;

            // Over the HTML panel, a press first gives the panel focus, then the button is
            // forwarded. Left is the default, so any control that is neither middle nor right is
            // sent as a left click.
            if (_MouseOverHTML) {
                if (pressed && !HTMLWindow.Focused)
                    HTMLWindow.Focus();

                Berkelium.Managed.MouseButton hb = Berkelium.Managed.MouseButton.Left;
                if (isMiddle)
                    hb = Berkelium.Managed.MouseButton.Middle;
                else if (isRight)
                    hb = Berkelium.Managed.MouseButton.Right;

                HTMLWindow.MouseButton(hb, pressed);
                return true;
            }

            // A press outside the panel takes keyboard focus away from it.
            if (pressed && HTMLWindow.Focused)
                HTMLWindow.Unfocus();

            // A press is accepted only when the game window holds capture, or when nothing holds
            // capture and the cursor is over the game window's client area. Capture held by
            // another window drops the press.
            if (pressed) {
                if ((captureHwnd != IntPtr.Zero) && (captureHwnd != Game.Window.Handle)) {
                    // Someone else has capture.
                    return true;
                } else if (captureHwnd == Game.Window.Handle) {
                    // We have capture.
                    _MousePressed = true;
                } else {
                    // Check if we clicked on our window (client area).
                    if (hitWindow != Game.Window.Handle)
                        return true;

                    // coord is relative to the client area, so anything outside 0 to width-1 and 0
                    // to height-1 is outside the window.
                    if ((coord.X < 0) || (coord.Y < 0) ||
                        (coord.X >= Game.Window.ClientBounds.Width) ||
                        (coord.Y >= Game.Window.ClientBounds.Height))
                        return true;

                    _MousePressed = true;
                }
            } else {
                // A release whose press was dropped is ignored too, so no handler sees an
                // unmatched release.
                if (!_MousePressed)
                    return true;

                _MousePressed = false;                
            }

            // A middle press starts a viewport drag in every mode; other events go to the active
            // mode's handler, and the handlers shown act only on presses.
            if (isMiddle && pressed) {
                Game.Scheduler.Start(
                    DragViewport(MouseButtons.Middle), TaskExecutionPolicy.RunAsBackgroundTask
                );
            } else if (ActiveMode == Mode.Tiles) {
                HandleTileMouseInput(pressed, isLeft, isMiddle, isRight, coord);
            } else if (ActiveMode == Mode.Geometry) {
                HandleGeometryMouseInput(pressed, isLeft, isMiddle, isRight, coord);
            } else if (ActiveMode == Mode.Entities) {
                HandleEntityMouseInput(pressed, isLeft, isMiddle, isRight, coord);
            } else if (ActiveMode == Mode.Nodes) {
                HandleNodeMouseInput(pressed, isLeft, isMiddle, isRight, coord);
            } else if (ActiveMode == Mode.Regions) {
                HandleRegionMouseInput(pressed, isLeft, isMiddle, isRight, coord);
            }
            return true;
        }

        protected void RefreshSelectedGeometry () {
        }

        /// <summary>
        /// A right click adds the tile under the cursor to the selection only when it is not
        /// already highlighted, so an existing multi-selection survives for the menu. A left click
        /// either starts a region selection, replaces the clicked tile, or places a new one where
        /// SelectTilePosition puts it.
        /// </summary>
        protected void HandleTileMouseInput (
            bool pressed, bool isLeft, bool isMiddle, bool isRight, Point coord
        ) {
            if (!pressed)
                return;

            var tileCoord = GetMousePosition(true);
            var tile = FindTile(tileCoord);

            if (isRight) {
                if ((tile != null) && !HighlightedObjects.ContainsKey(tile))
                    HighlightObjects<LevelTile>(tile);

                ShowTileMenu();
            } else if (isLeft) {
                if (SelectedTileType == "Select")
                    Game.Scheduler.Start(SelectObjectRegion(), TaskExecutionPolicy.RunAsBackgroundTask);

                else if (tile != null)
                    ReplaceTile(tile, SelectedTileType);

                else
                    PlaceTile(SelectTilePosition(tileCoord, SelectedTileType), SelectedTileType);
            }
        }

        /// <summary>
        /// A left click on empty space runs the selected tool's task. A left click on geometry does
        /// not start the tool: the first click highlights it, and a click on already highlighted
        /// geometry refreshes the property panel.
        /// </summary>
        protected void HandleGeometryMouseInput (
            bool pressed, bool isLeft, bool isMiddle, bool isRight, Point coord
        ) {
            if (!pressed)
                return;

            var mouseCoord = GetMousePosition(true);
            var geom = FindGeometry(mouseCoord);

            if (isRight) {
                if ((geom != null) && !HighlightedObjects.ContainsKey(geom))
                    HighlightObjects<ILevelGeometry>(geom);

                ShowGeometryMenu();
            } else if (isLeft) {
                if ((geom == null) && (SelectedObjectType != null)) {
                    var fac = _GeometryTypes[SelectedObjectType];
                    var task = fac();
                    Game.Scheduler.Start(
                        task, TaskExecutionPolicy.RunAsBackgroundTask
                    );
                } else if (geom != null) {
                    if (!HighlightedObjects.ContainsKey(geom))
                        HighlightObjects<ILevelGeometry>(geom);
                    else
                        RefreshObjectProperties();
                }
            }
        }

        /// <summary>
        /// A left click runs the selected entity tool even when it lands on an entity; the entity
        /// found is used only by right clicks.
        /// </summary>
        protected void HandleEntityMouseInput (
            bool pressed, bool isLeft, bool isMiddle, bool isRight, Point coord
        ) {
            if (!pressed)
                return;

            var mouseCoord = GetMousePosition(true);
            var entity = FindEntity(mouseCoord);

            if (isRight) {
                if ((entity != null) && !HighlightedObjects.ContainsKey(entity))
                    HighlightObjects<LevelEntity>(entity);

                ShowEntityMenu();
            } else if (isLeft) {
                var fac = _EntityTypes[SelectedObjectType];
                var task = fac();
                Game.Scheduler.Start(
                    task, TaskExecutionPolicy.RunAsBackgroundTask
                );
            }
        }

        /// <summary>
        /// Same pattern as entities: left clicks always run the node tool, right clicks highlight
        /// and open the menu.
        /// </summary>
        protected void HandleNodeMouseInput (
            bool pressed, bool isLeft, bool isMiddle, bool isRight, Point coord
        ) {
            if (!pressed)
                return;

            var mouseCoord = GetMousePosition(true);
            var node = FindNode(mouseCoord);

            if (isRight) {
                if ((node != null) && !HighlightedObjects.ContainsKey(node))
                    HighlightObjects<LevelNode>(node);

                ShowNodeMenu();
            } else if (isLeft) {
                var fac = _NodeTypes[SelectedObjectType];
                var task = fac();
                Game.Scheduler.Start(
                    task, TaskExecutionPolicy.RunAsBackgroundTask
                );
            }
        }

        /// <summary>
        /// Follows the geometry rules: a tool runs only on empty space, and a click on a region
        /// highlights it or refreshes the panel.
        /// </summary>
        protected void HandleRegionMouseInput (
            bool pressed, bool isLeft, bool isMiddle, bool isRight, Point coord
        ) {
            if (!pressed)
                return;

            var mouseCoord = GetMousePosition(true);
            var region = FindRegion(mouseCoord);

            if (isRight) {
                if ((region != null) && !HighlightedObjects.ContainsKey(region))
                    HighlightObjects<LevelRegion>(region);

                ShowRegionMenu();
            } else if (isLeft) {
                if ((region == null) && (SelectedObjectType != null)) {
                    var fac = _RegionTypes[SelectedObjectType];
                    var task = fac();
                    Game.Scheduler.Start(
                        task, TaskExecutionPolicy.RunAsBackgroundTask
                    );
                } else if (region != null) {
                    if (!HighlightedObjects.ContainsKey(region))
                        HighlightObjects<LevelRegion>(region);
                    else
                        RefreshObjectProperties();
                }
            }
        }

        /// <summary>
        /// The item under the cursor is read before the menu is closed and disposed, because it
        /// cannot be queried afterwards. Clearing _ActiveContextMenu lets mouse input reach the
        /// level again. The future gets the item text, or null when the release was outside every
        /// item.
        /// </summary>
        protected void HandleContextMouseUp () {
            var tsi = _ActiveContextMenu.GetItemAt(
                _ActiveContextMenu.PointToClient(Cursor.Position)
            );
            var f = (Future<string>)_ActiveContextMenu.Tag;
            _ActiveContextMenu.Close();
            _ActiveContextMenu.Dispose();
            _ActiveContextMenu = null;

            if (tsi != null)
                f.Complete(tsi.Text);
            else
                f.Complete(null);
        }

        /// <summary>
        /// Returns true when the change was already applied here, which tells SetProperty to skip
        /// its own assignment. Every path adds obj to ObjectsToRecreate.
        /// </summary>
        protected bool PropertyEditor_OnChange (object obj, string propertyName, object oldValue, object newValue) {
            if (HighlightedObjects.Count > 1) {
                // Renaming several objects at once gives each one the new name plus its two-digit
                // position in reading order.
                if (propertyName == "Name") {
                    var ordered = new List<object>();
                    ordered.AddRange(
                        from o in HighlightedObjects.Keys
                        orderby Math.Round(((IHasAnchor)o).Anchor.Y) * 4096 + Math.Round(((IHasAnchor)o).Anchor.X) 
                        select o
                    );

                    for (int i = 0; i < ordered.Count; i++) {
                        if (ordered[i] != obj)
                            continue;

                        // Only obj is renamed on this call; SetProperty calls once per highlighted
                        // object, so each object receives its own index.
                        var name = String.Format("{0}{1:00}", newValue, i);
                        var sh = SerializationHelper.Create(
                            obj.GetType()
                        );
                        var oldName = sh.SerializedMembers["Name"].GetValue(obj) as string;
                        sh.SerializedMembers["Name"].SetValue(obj, name);
                        // The level is told of the old and new names, and true is returned because
                        // the name is already set.
                        Game.Level.ObjectNameChanged(obj, oldName, name);
                        ObjectsToRecreate.Add(obj);
                        break;
                    }

                    return true;
                } else {
                    ObjectsToRecreate.Add(obj);
                    return false;
                }
            } else {
                // With one object or none highlighted, the level is told of the rename and false
                // is returned so that the caller assigns the value.
                if (propertyName == "Name")
                    Game.Level.ObjectNameChanged(obj, oldValue as string, newValue as string);

                ObjectsToRecreate.Add(obj);
                return false;
            }
        }

        /// <summary>
        /// A property edited in the toolbar page. Each highlighted object (the level when none is)
        /// that has the member is offered the page's text, converted to the member's type, through
        /// PropertyEditor_OnChange, and gets it unless that handled the change itself.
        /// </summary>
        protected void SetProperty (string name, string text) {
            var objects = HighlightedObjects.Keys.ToArray();
            if (objects.Length == 0)
                objects = new object[] { Game.Level };

            foreach (var obj in objects) {
                SerializedMember member;
                if (!SerializationHelper.Create(obj.GetType()).SerializedMembers.TryGetValue(name, out member))
                    continue;

                object newValue;
                // Coercible member types are built with their parameterless constructor and filled
                // from the text. Other types go through their TypeDescriptor converter in the
                // invariant culture, so number formats do not depend on the user's locale.
                if (typeof(ICoercable<string>).IsAssignableFrom(member.Type)) {
                    var coercable = (ICoercable<string>)Activator.CreateInstance(member.Type);
                    coercable.CoerceFromObject(text);
                    newValue = coercable;
                } else
                    newValue = System.ComponentModel.TypeDescriptor.GetConverter(member.Type).ConvertFromInvariantString(text);

                // The member's current value is passed as the old value.
                if (!PropertyEditor_OnChange(obj, name, member.GetValue(obj), newValue))
                    member.SetValue(obj, newValue);
            }

            RefreshObjectProperties();
        }

        /// <summary>
        /// Returns the value shared by every object that has a public instance field or property
        /// with this name, "&lt;Multiple Values&gt;" when they differ, or null when none has it.
        /// Objects lacking the member count as different only after a first value has been found.
        /// </summary>
        protected object GetMemberValue (object[] objects, string name) {
            var first = false;
            object value = null;
            object result = null;
            foreach (var o in objects) {
                var mi = o.GetType().GetMember(
                    name,
                    System.Reflection.MemberTypes.Field | System.Reflection.MemberTypes.Property,
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance
                );
                if ((mi == null) || (mi.Length == 0)) {
                    if (first)
                        result = "<Multiple Values>";
                    continue;
                }

                var bmi = BoundMember.New(o, mi[0]);
                value = bmi.Value;
                if (!first) {
                    result = value;
                    first = true;
                    continue;
                }

                // The reference check catches the same instance; Object.Equals lets equal boxed
                // values, such as two equal numbers, count as the same.
                if ((value != result) && !Object.Equals(value, result))
                    result = "<Multiple Values>";
            }

            return result;
        }

        /// <summary>
        /// Collects the union of public property and field names across the selection, or across
        /// the level when nothing is selected. It shows each name's common value, with null shown
        /// as an empty string.
        /// </summary>
        protected void RefreshHTMLProperties () {
            var objects = HighlightedObjects.Keys.ToArray();
            if (objects.Length == 0)
                objects = new object[] { Game.Level };
            var names = new HashSet<string>();

            foreach (var o in objects) {
                foreach (var p in o.GetType().GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    names.Add(p.Name);
                foreach (var f in o.GetType().GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    names.Add(f.Name);
            }
            var nameArray = names.ToArray();
            var valueArray = (from n in nameArray select (GetMemberValue(objects, n) ?? "").ToString()).ToArray();
            // Sorts the names alphabetically and keeps each value paired with its name, because
            // the second array follows the key array's moves.
            Array.Sort<string, string>(nameArray, valueArray);
            HTMLSend("setProperties($0, $1)", nameArray, valueArray);
        }

        public void RefreshObjectProperties () {
            RefreshHTMLProperties();
        }

        public void HighlightNothing () {
            HighlightedObjects.Clear();
            RefreshObjectProperties();
        }

        /// <summary>
        /// Replaces the whole selection; Dictionary.Add throws if the same object is passed twice.
        /// </summary>
        public void HighlightObjects<T> (params T[] objs) {
            HighlightedObjects.Clear();
            foreach (var o in objs)
                HighlightedObjects.Add(o, true);
            RefreshObjectProperties();
        }

        /// <summary>
        /// With nothing highlighted, the viewport menu is shown instead. "Grab" appears only for a
        /// single tile and "Copy" for several. The handler runs when the future completes; a null
        /// result matches no case and does nothing.
        /// </summary>
        protected void ShowTileMenu () {
            if (HighlightedObjects.Count == 0) {
                ShowViewportMenu();
                return;
            }

            var f = TrackContextMenu(
                new ToolStripMenuItem { Text = "Randomize" },
                new ToolStripMenuItem { Text = "Move" },
                new ToolStripMenuItem { Text = (HighlightedObjects.Count == 1) ? "Grab" : "Copy" },
                new ToolStripMenuItem { Text = "Delete" },
                new ToolStripMenuItem { Text = "Scroll" }
            );
            f.RegisterOnComplete(
                (_) => {
                    switch (f.Result) {
                        case "Randomize":
                            RandomizeTiles();
                            break;
                        case "Move":
                            Game.Scheduler.Start(MoveTiles(), TaskExecutionPolicy.RunAsBackgroundTask);
                            break;
                        case "Grab":
                            // Grab makes the first highlighted tile's tileset and tile the active
                            // palette choice.
                            var ht = HighlightedTiles.First();
                            SetActiveTileset(ht.TilesetId);
                            SetActiveTile(ht.TileId);
                            break;
                        case "Copy":
                            CopyHighlightedObjects();
                            break;
                        case "Delete":
                            RemoveTiles();
                            break;
                        case "Scroll":
                            // Starts the same viewport drag as a middle press, passing
                            // MouseButtons.All.
                            Game.Scheduler.Start(DragViewport(MouseButtons.All), TaskExecutionPolicy.RunAsBackgroundTask);
                            break;
                    }
                }
            );
        }
    }
}
