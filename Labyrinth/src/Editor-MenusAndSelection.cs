/*
 * Builds the editor's right-click menus for geometry, regions, entities, nodes and the empty
 * viewport, and the mouse drags those menus start. It also adds new objects and sends mode, layer,
 * tileset, tile and object-type changes to the HTML panel through HTMLSend. Each menu is a future
 * from TrackContextMenu, and its completion callback switches on the chosen item's text. Move and
 * Scroll start coroutines on Game.Scheduler that read the mouse once per step until a CaptureMouse
 * future completes on button release. The shared state is HighlightedObjects, SelectedObjectType,
 * SelectedTileType, ActiveMode and ActiveLayerIndex; SetActiveMode resets the selection and layer
 * before it refreshes the panel lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Task;
using Squared.Game;
using Squared.Game.Input;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using Vector2 = Microsoft.Xna.Framework.Vector2;

namespace Labyrinth {
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window {
        /// <summary>
        /// With nothing highlighted, the viewport menu opens instead. The second item reads "Grab"
        /// for exactly one highlighted object and "Copy" for several, so only one of those two
        /// cases can be reached from a given menu.
        /// </summary>
        protected void ShowGeometryMenu () {
            if (HighlightedObjects.Count == 0) {
                ShowViewportMenu();
                return;
            }

            // The callback below compares f.Result with these item texts, so renaming a label
            // without renaming its case disconnects that action.
            var f = TrackContextMenu(new ToolStripMenuItem[] {
                new ToolStripMenuItem {
                    Text = "Move"
                },
                new ToolStripMenuItem {
                    Text = (HighlightedObjects.Count == 1) ? "Grab" : "Copy"
                },
                new ToolStripMenuItem {
                    Text = "Delete"
                }
            });

            // Runs once the menu future completes; a Result that matches no label does nothing.
            f.RegisterOnComplete((_) => {
                switch (f.Result) {
                    case "Move":
                        // Runs in the background so the drag coroutine keeps stepping across
                        // frames until the mouse is released.
                        Game.Scheduler.Start(MoveGeometry(), TaskExecutionPolicy.RunAsBackgroundTask);
                        break;
                    case "Grab":
                        // The runtime class name of the first highlighted geometry becomes the
                        // placement tool if _GeometryTypes has that key; any other class name
                        // falls back to the "Select" tool.
                        var item = HighlightedGeometries.First().GetType().Name;
                        if (_GeometryTypes.ContainsKey(item))
                            SetActiveObject(item);
                        else
                            SetActiveObject("Select");
                        RefreshSelectedGeometry();
                        break;
                    case "Copy":
                        CopyHighlightedObjects();
                        break;
                    case "Delete":
                        RemoveGeometry();
                        break;
                }
            });
        }

        /// <summary>
        /// Same layout and Grab/Copy rule as the geometry menu, dispatching to the region move and
        /// remove actions.
        /// </summary>
        protected void ShowRegionMenu () {
            if (HighlightedObjects.Count == 0) {
                ShowViewportMenu();
                return;
            }

            var f = TrackContextMenu(new ToolStripMenuItem[] {
                new ToolStripMenuItem {
                    Text = "Move"
                },
                new ToolStripMenuItem {
                    Text = (HighlightedObjects.Count == 1) ? "Grab" : "Copy"
                },
                new ToolStripMenuItem {
                    Text = "Delete"
                }
            });

            f.RegisterOnComplete((_) => {
                switch (f.Result) {
                    case "Move":
                        Game.Scheduler.Start(MoveRegions(), TaskExecutionPolicy.RunAsBackgroundTask);
                        break;
                    case "Grab":
                        // Uses the same Grab rule with the region registry, whose keys are the
                        // class names without Level and Region (LevelTriggerRegion is Trigger).
                        var item = HighlightedRegions.First().GetType().Name.Replace("Level", "").Replace("Region", "");
                        if (_RegionTypes.ContainsKey(item))
                            SetActiveObject(item);
                        else
                            SetActiveObject("Select");
                        break;
                    case "Copy":
                        CopyHighlightedObjects();
                        break;
                    case "Delete":
                        RemoveRegion();
                        break;
                }
            });
        }

        /// <summary>
        /// Same layout as the geometry menu. Grab here reads the first key of HighlightedObjects as
        /// enumerated, not a filtered entity list.
        /// </summary>
        protected void ShowEntityMenu () {
            if (HighlightedObjects.Count == 0) {
                ShowViewportMenu();
                return;
            }

            var f = TrackContextMenu(new ToolStripMenuItem[] {
                new ToolStripMenuItem {
                    Text = "Move"
                },
                new ToolStripMenuItem {
                    Text = (HighlightedObjects.Count == 1) ? "Grab" : "Copy"
                },
                new ToolStripMenuItem {
                    Text = "Delete"
                }
            });

            f.RegisterOnComplete((_) => {
                switch (f.Result) {
                    case "Move":
                        Game.Scheduler.Start(MoveEntities(), TaskExecutionPolicy.RunAsBackgroundTask);
                        break;
                    case "Grab":
                        // The class name is looked up in _EntityTypes unchanged, with no trimming
                        // like the region case.
                        var item = HighlightedObjects.Keys.First().GetType().Name;
                        if (_EntityTypes.ContainsKey(item))
                            SetActiveObject(item);
                        else
                            SetActiveObject("Select");
                        break;
                    case "Copy":
                        CopyHighlightedObjects();
                        break;
                    case "Delete":
                        RemoveEntities();
                        break;
                }
            });
        }

        /// <summary>
        /// Unlike the other menus, Grab is offered for any count and there is no Copy item.
        /// </summary>
        protected void ShowNodeMenu () {
            if (HighlightedObjects.Count == 0) {
                ShowViewportMenu();
                return;
            }

            var f = TrackContextMenu(new ToolStripMenuItem[] {
                new ToolStripMenuItem {
                    Text = "Move"
                },
                new ToolStripMenuItem {
                    Text = "Grab"
                },
                new ToolStripMenuItem {
                    Text = "Delete"
                }
            });

            f.RegisterOnComplete((_) => {
                switch (f.Result) {
                    case "Move":
                        Game.Scheduler.Start(MoveNodes(), TaskExecutionPolicy.RunAsBackgroundTask);
                        break;
                    case "Grab":
                        // The node's Type string is passed straight to SetActiveObject without
                        // checking _NodeTypes.
                        SetActiveObject(HighlightedNodes.First().Type);
                        break;
                    case "Delete":
                        RemoveNodes();
                        break;
                }
            });
        }

        /// <summary>
        /// Indexes the level's layer list with ActiveLayerIndex, which SetActiveLayer wraps into
        /// range only in Tiles mode.
        /// </summary>
        protected LevelLayer ActiveLayer {
            get {
                return Game.Level.Layers[ActiveLayerIndex];
            }
        }

        /// <summary>
        /// Returns a future that completes on the first Release event from any requested button.
        /// For example, Left|Right attaches one listener to both controls, and releasing either
        /// ends the capture.
        /// </summary>
        protected Future CaptureMouse (MouseButtons buttons) {
            var f = new Future();

            // The listener returns true for every event on the watched buttons, but only a Release
            // completes the future.
            var handler = new InputEventListener((c, e) => {
                if (e.Type == InputEventType.Release)
                    f.Complete();
                return true;
            });

            if ((buttons & MouseButtons.Left) == MouseButtons.Left)
                Game.InputControls.LeftMouse.AddListener(handler);
            if ((buttons & MouseButtons.Middle) == MouseButtons.Middle)
                Game.InputControls.MiddleMouse.AddListener(handler);
            if ((buttons & MouseButtons.Right) == MouseButtons.Right)
                Game.InputControls.RightMouse.AddListener(handler);

            // Repeats the same flag tests as the attach block, so the listener comes off exactly
            // the controls it was added to; the two blocks must change together.
            var od = new OnDispose((_) => {
                if ((buttons & MouseButtons.Left) == MouseButtons.Left)
                    Game.InputControls.LeftMouse.RemoveListener(handler);
                if ((buttons & MouseButtons.Middle) == MouseButtons.Middle)
                    Game.InputControls.MiddleMouse.RemoveListener(handler);
                if ((buttons & MouseButtons.Right) == MouseButtons.Right)
                    Game.InputControls.RightMouse.RemoveListener(handler);
            });
            // The listener is detached whether the future is disposed, as the using blocks in the
            // drag coroutines do, or completes first.
            f.RegisterOnDispose(od);
            f.RegisterOnComplete((a) => od(a));

            return f;
        }

        /// <summary>
        /// Control.ModifierKeys is read from Windows Forms at call time, not from the XNA input
        /// state.
        /// </summary>
        protected bool IsAltHeld () {
            return (Control.ModifierKeys & System.Windows.Forms.Keys.Alt) == System.Windows.Forms.Keys.Alt;
        }

        protected bool IsShiftHeld () {
            return (Control.ModifierKeys & System.Windows.Forms.Keys.Shift) == System.Windows.Forms.Keys.Shift;
        }

        /// <summary>
        /// Feeds SelectObjectRegion a spatial query. The where clause keeps only geometry on a
        /// matching layer whose bounds truly intersect the box, and the conversion hands back the
        /// level object rather than the runtime wrapper.
        /// </summary>
        protected IEnumerator<object> GeometrySelector () {
            return SelectObjectRegion(
                // Bounds => IEnumerable<T> (input sequence)
                b => from rg in Game.RuntimeLevel.Geometry.GetItemsFromBounds(b) 
                     where MatchGeometryLayer(rg.Item.LevelGeometry) && rg.Bounds.Intersects(b)
                     select rg,
                // T => U (output conversion)
                rg => rg.Item.LevelGeometry,
                // amount to expand bounds
                0f
            );
        }

        /// <summary>
        /// Scans every level entity linearly and tests the bounds of its runtime counterpart,
        /// because entities are not queried through a spatial index here.
        /// </summary>
        protected IEnumerator<object> EntitySelector () {
            return SelectObjectRegion(
                // Bounds => IEnumerable<T> (input sequence)
                b => from le in Game.Level.Entities.Values
                     where le.GetRuntimeEntity(Game.RuntimeLevel).Bounds.Intersects(b)
                     select le,
                // T => U (output conversion)
                le => le,
                // amount to expand bounds
                0f
            );
        }

        /// <summary>
        /// Nodes come from the runtime spatial index and convert to their Item. This is the only
        /// selector that passes a nonzero expansion amount.
        /// </summary>
        protected IEnumerator<object> NodeSelector () {
            return SelectObjectRegion(
                // Bounds => IEnumerable<T> (input sequence)
                b => from rn in Game.RuntimeLevel.Nodes.GetItemsFromBounds(b) 
                     where rn.Bounds.Intersects(b)
                     select rn,
                // T => U (output conversion)
                rn => rn.Item,
                // amount to expand bounds
                3f
            );
        }

        /// <summary>
        /// Regions are tested with their own level bounds, so no runtime lookup is needed.
        /// </summary>
        protected IEnumerator<object> RegionSelector () {
            return SelectObjectRegion(
                // Bounds => IEnumerable<T> (input sequence)
                b => from lr in Game.Level.Regions.Values
                     where lr.Bounds.Intersects(b)
                     select lr,
                // T => U (output conversion)
                lr => lr,
                // amount to expand bounds
                0f
            );
        }

        /// <summary>
        /// Returns the unit axis vector from the midpoint of a and b toward p along the dominant
        /// axis. For example, a=(0,0), b=(10,10) and p=(20,7) give center (5,5) and displacement
        /// (15,2), so the result is (1,0). Equal magnitudes resolve to the vertical axis.
        /// </summary>
        protected Vector2 PickDirection (Point a, Point b, Point p) {
            var center = new Vector2((a.X + b.X) / 2f, (a.Y + b.Y) / 2f);
            var displacement = new Vector2(p.X, p.Y) - center;
            // A point exactly at the center returns zero instead of reaching Normalize on a
            // zero-length vector, which would produce NaN components.
            if (displacement.LengthSquared() <= 0)
                return Vector2.Zero;

            displacement = Vector2.Normalize(displacement);

            if (Math.Abs(displacement.X) > Math.Abs(displacement.Y))
                displacement = new Vector2(Math.Sign(displacement.X), 0);
            else
                displacement = new Vector2(0, Math.Sign(displacement.Y));

            return displacement;
        }

        /// <summary>
        /// A key present in _CurrentOptions returns its stored value even when that value is null;
        /// only a missing key yields defaultValue.
        /// </summary>
        protected object GetOption (string name, object defaultValue) {
            object currentValue = null;

            if (_CurrentOptions.TryGetValue(name, out currentValue))
                return currentValue;
            else
                return defaultValue;
        }

        /// <summary>
        /// Each step recomputes the camera from the starting camera and mouse positions instead of
        /// adding per-frame motion, so rounding never accumulates. The camera moves opposite to the
        /// mouse at twice its distance: dragging 10 units right lowers Camera.Position.X by 20.
        /// </summary>
        protected IEnumerator<object> DragViewport (MouseButtons buttons) {
            var startMousePos = GetMousePosition(false);
            var startCameraPos = Camera.Position;

            using (var f = CaptureMouse(buttons)) {
                while (!f.Completed) {
                    var mousePos = GetMousePosition(false);
                    var cameraPos = startCameraPos;
                    cameraPos.X -= (mousePos.X - startMousePos.X) * 2;
                    cameraPos.Y -= (mousePos.Y - startMousePos.Y) * 2;
                    Camera.Position = cameraPos;
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// Iterates a copy of the highlighted tiles, so Recreate cannot disturb the enumeration.
        /// </summary>
        protected void RandomizeTiles () {
            var rnd = new Random();

            foreach (var tile in HighlightedTiles.ToArray()) {
                var rt = tile.RuntimeTile;
                // Tiles without a runtime tile have no TileInfo to draw a variation from and are
                // skipped.
                if (rt == null)
                    continue;

                var variation = rt.TileInfo.SelectVariation(rnd);
                Console.WriteLine(variation);

                // The runtime tile is rebuilt only when the chosen variation differs from the
                // current one.
                if (variation != tile.Variation) {
                    tile.Variation = variation;
                    Game.RuntimeLevel.Recreate(tile);
                }
            }
        }

        /// <summary>
        /// Records each tile's offset from the grab point, then each step places the tile at mouse
        /// plus offset, adjusted by SelectTilePosition. The offsets list is parallel to the tiles
        /// array, so index i pairs a tile with its own offset.
        /// </summary>
        protected IEnumerator<object> MoveTiles () {
            var startPos = GetMousePosition(true);

            var tileOffsets = new List<Point>();

            var tiles = HighlightedTiles.ToArray();
            foreach (var tile in tiles) {
                tile.GetRect(Game);
                var tileOffset = new Point(tile.Position.X - startPos.X, tile.Position.Y - startPos.Y);
                tileOffsets.Add(tileOffset);
            }

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var mousePos = GetMousePosition(true);

                    for (int i = 0; i < tiles.Length; i++) {
                        var tile = tiles[i];

                        var initialPosition = new Point((tileOffsets[i].X) + mousePos.X, (tileOffsets[i].Y) + mousePos.Y);
                        var position = SelectTilePosition(initialPosition, tile.TilesetId, tile.TileId, tiles, true);

                        var r = new Rectangle(position.X, position.Y, tile.GetRect(Game).Width, tile.GetRect(Game).Height);

                        var overlappingTile = FindTile(r, tiles);

                        // A tile stays put only when its target rectangle hits a tile that is
                        // itself highlighted; free space or an unhighlighted tile lets it move.
                        if (overlappingTile == null || !HighlightedObjects.ContainsKey(overlappingTile))
                            tile.Position = position;
                    }
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// Each step first subtracts the previous delta to restore the original positions, then
        /// applies a new snapped delta taken from the total mouse travel since the drag began. For
        /// example, if SnapToGrid turns (17,0) into (16,0), the entities end at their start plus
        /// (16,0) no matter how many frames it took, and moving back to the start mouse position
        /// restores them exactly.
        /// </summary>
        protected IEnumerator<object> MoveEntities () {
            var startPos = GetMousePosition(true);
            var pos = startPos;
            var delta = new Vector2(0, 0);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    foreach (var entity in HighlightedEntities) {
                        var rt = entity.GetRuntimeEntity(Game.RuntimeLevel);
                        rt.Position -= delta;
                    }

                    pos = GetMousePosition(true);
                    delta = SnapToGrid(new Vector2(pos.X - startPos.X, pos.Y - startPos.Y));

                    foreach (var entity in HighlightedEntities) {
                        var rt = entity.GetRuntimeEntity(Game.RuntimeLevel);
                        var newAnchor = rt.Position + delta;
                        // The level entity's Anchor is written alongside the runtime position, so
                        // the saved level matches what is drawn.
                        entity.Anchor = newAnchor;
                        rt.Position = newAnchor;
                    }

                    RefreshObjectProperties();
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// Uses the same subtract-then-reapply delta scheme as MoveEntities, but on node anchors
        /// directly.
        /// </summary>
        protected IEnumerator<object> MoveNodes () {
            var startPos = GetMousePosition(true);
            var pos = startPos;
            var delta = new Vector2(0, 0);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    foreach (var node in HighlightedNodes) {
                        node.Anchor -= delta;
                    }

                    pos = GetMousePosition(true);
                    delta = SnapToGrid(new Vector2(pos.X - startPos.X, pos.Y - startPos.Y));

                    foreach (var node in HighlightedNodes) {
                        node.Anchor += delta;
                        // Re-registers the node's bounds in the spatial index so NodeSelector and
                        // other bounds queries find it at its new place.
                        Game.RuntimeLevel.Nodes.UpdateItemBounds(node);
                    }

                    RefreshObjectProperties();
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// Same delta scheme; ObjectBoundsChanged lets the runtime level pick up each geometry's
        /// new anchor every step.
        /// </summary>
        protected IEnumerator<object> MoveGeometry () {
            var startPos = GetMousePosition(true);
            var pos = startPos;
            var delta = new Vector2(0, 0);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    foreach (var geom in HighlightedGeometries) {
                        geom.Anchor -= delta;
                    }

                    pos = GetMousePosition(true);
                    delta = SnapToGrid(new Vector2(pos.X - startPos.X, pos.Y - startPos.Y));

                    foreach (var geom in HighlightedGeometries) {
                        geom.Anchor += delta;
                        Game.RuntimeLevel.ObjectBoundsChanged(geom);
                    }

                    RefreshObjectProperties();
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// Same delta scheme; regions only change Anchor, with no runtime notification.
        /// </summary>
        protected IEnumerator<object> MoveRegions () {
            var startPos = GetMousePosition(true);
            var pos = startPos;
            var delta = new Vector2(0, 0);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    foreach (var rgn in HighlightedRegions) {
                        rgn.Anchor -= delta;
                    }

                    pos = GetMousePosition(true);
                    delta = SnapToGrid(new Vector2(pos.X - startPos.X, pos.Y - startPos.Y));

                    foreach (var rgn in HighlightedRegions) {
                        rgn.Anchor += delta;
                    }

                    RefreshObjectProperties();
                    yield return new WaitForNextStep();
                }
            }
        }

        /// <summary>
        /// For geometry still being drawn, initializes its runtime object and shows its draw list
        /// as the highlight; passing null clears the highlight.
        /// </summary>
        protected void SetIncompleteGeometry (ILevelGeometry geom) {
            if (geom != null) {
                ResolveObject(geom).Initialize();
                _Highlight = ResolveObject(geom).GetDrawList();
            } else {
                _Highlight = null;
            }
        }

        /// <summary>
        /// Names the geometry with SelectName before inserting it, because the level collection is
        /// keyed by that name. It then registers and initializes the runtime object. singleSelect
        /// replaces the current selection; otherwise the new geometry joins it.
        /// </summary>
        protected void AddGeometry (ILevelGeometry geom, bool singleSelect) {
            geom.Name = Game.Level.SelectName("Geometry");
            Game.Level.Geometry.Add(geom.Name, geom);
            var rg = ResolveObject(geom);
            Game.RuntimeLevel.Geometry.Add(rg);
            rg.Initialize();
            
            if (singleSelect)
                HighlightedObjects.Clear();
            HighlightedObjects.Add(geom, true);
            RefreshObjectProperties();
        }

        /// <summary>
        /// Same naming and selection rule as AddGeometry, but no runtime object is created for
        /// regions here.
        /// </summary>
        protected void AddRegion (LevelRegion rgn, bool singleSelect) {
            rgn.Name = Game.Level.SelectName("Region");
            Game.Level.Regions.Add(rgn.Name, rgn);

            if (singleSelect)
                HighlightedObjects.Clear();
            HighlightedObjects.Add(rgn, true);
            RefreshObjectProperties();
        }

        /// <summary>
        /// The tile goes into the active level layer and the runtime layer at the same index,
        /// keeping the two lists aligned. The selection is extended, not replaced.
        /// </summary>
        protected void AddTile (LevelTile tile) {
            _LastPlacedTile = tile;
            ActiveLayer.Add(tile);
            var layer = Game.RuntimeLevel.Layers[ActiveLayerIndex];
            layer.Add(RuntimeTile.FromLevelTile(Game, layer, tile));
            HighlightedObjects.Add(tile, true);
            RefreshObjectProperties();
        }

        /// <summary>
        /// Paste is enabled only when the clipboard holds data ClipboardItemCollection can
        /// deserialize. Scroll captures all buttons, so releasing any of them ends the drag.
        /// </summary>
        protected void ShowViewportMenu () {
            var f = TrackContextMenu(new ToolStripMenuItem[] {
                new ToolStripMenuItem {
                    Text = "Paste",
                    Enabled = ClipboardItemCollection.CanDeserialize
                },
                new ToolStripMenuItem {
                    Text = "Scroll"
                }
            });

            f.RegisterOnComplete((_) => {
                switch (f.Result) {
                    case "Paste":
                        PasteObjects();
                        break;
                    case "Scroll":
                        Game.Scheduler.Start(DragViewport(MouseButtons.All), TaskExecutionPolicy.RunAsBackgroundTask);
                        break;
                }
            });
        }

        /// <summary>
        /// Choosing the already active tileset is a no-op. Otherwise the tile tool resets to
        /// "Select" before both lists are resent.
        /// </summary>
        protected void SetActiveTileset (string tileset) {
            if (ActiveTilesetName == tileset)
                return;

            ActiveTilesetName = tileset;
            SelectedTileType = "Select";
            RefreshTilesetList();
            RefreshTileList();
        }

        /// <summary>
        /// The tile name fills the $0 placeholder in the script sent to the panel.
        /// </summary>
        protected void SetActiveTile (string tile) {
            SelectedTileType = tile;

			HTMLSend("setActiveTile($0)", tile);
        }

        protected void SetActiveObject (string objectType) {
            SelectedObjectType = objectType;
            HTMLSend("setActiveObject($0)", objectType);

            string panelName = null;
            // Types without an entry in _OptionsPanels hide the options panel instead of leaving a
            // previous one visible.
            _OptionsPanels.TryGetValue(objectType, out panelName);
            if (panelName != null)
                HTMLSend("showOptions($0)", panelName);
            else
                HTMLSend("hideOptions()");
        }

        protected void RefreshTilesetList () {
            var tilesets = Game.Tilesets.Keys.ToArray();

            // Names are sorted before sending so the panel lists them in a stable order.
            Array.Sort(tilesets);

			HTMLSend("setTilesets($0, $1)", tilesets, ActiveTilesetName);
        }

        protected void RefreshTileList () {
            // Only Tiles mode shows a tile list; in other modes nothing is sent.
            if (ActiveMode != Mode.Tiles)
                return;

            var tileset = ActiveTileset;

            var tiles = tileset.Tiles.Keys.ToArray();

            Array.Sort(tiles);

			HTMLSend("setTiles($0, $1)", tileset.Name, tiles);
            // Resends the selected tile after replacing the list so the panel can mark it again.
            SetActiveTile(SelectedTileType);
        }

        protected void RefreshObjectList () {
            Dictionary<string, Func<IEnumerator<object>>> root;

            // Each object mode chooses its type registry; any other mode, such as Tiles, returns
            // without sending.
            switch (ActiveMode) {
                default:
                    return;
                case Mode.Geometry:
                    root = _GeometryTypes;
                    break;
                case Mode.Entities:
                    root = _EntityTypes;
                    break;
                case Mode.Nodes:
                    root = _NodeTypes;
                    break;
                case Mode.Regions:
                    root = _RegionTypes;
                    break;
            }

            var objectTypes = root.Keys.ToArray();

            Array.Sort(objectTypes);

			HTMLSend("setObjectNames($0)", objectTypes);

            // Reapplies the selected object type so its options panel matches the new list.
            SetActiveObject(SelectedObjectType);
        }

        protected void SetActiveMode (Mode mode) {
            ActiveMode = mode;
            // The selection and property view are cleared before the mode's lists are rebuilt, so
            // no object from the previous mode stays highlighted.
            HighlightedObjects.Clear();
            RefreshObjectProperties();
            SelectedTileType = "Select";
            SelectedObjectType = "Select";

			HTMLSend("activeModeChanged($0)", (int)mode);

            // Resets to layer 0 each time the mode changes, which also sets the debug layer for
            // Tiles and Geometry.
            SetActiveLayer(0);

            switch (mode) {
                case Mode.Tiles:
                    SetDebugDrawFlags(DrawFlags.DebugTiles);
                    RefreshTilesetList();
                    RefreshTileList();
                    break;
                case Mode.Geometry:
                    SetDebugDrawFlags(DrawFlags.DebugGeometry);
                    RefreshObjectList();
                    break;
                case Mode.Entities:
                    SetDebugDrawFlags(DrawFlags.DebugEntities);
                    RefreshObjectList();
                    break;
                // Nodes and Regions fall here and turn off debug drawing.
                default:
                    SetDebugDrawFlags(DrawFlags.None);
                    RefreshObjectList();
                    break;
            }
        }

        protected void SetActiveLayer (int layer) {
            // Both debug layers are cleared first, so only the one for the current mode is set
            // again below.
            Game.DebugTileLayer = null;
            Game.DebugGeometryLayer = null;

            switch (ActiveMode) {
                case Mode.Tiles:
                    // Tiles mode wraps the index: -1 becomes the last layer and LayerNames.Length
                    // becomes 0, so stepping cycles through the layers.
                    if (layer < 0)
                        ActiveLayerIndex = Level.LayerNames.Length - 1;
                    else if (layer >= Level.LayerNames.Length)
                        ActiveLayerIndex = 0;
                    else
                        ActiveLayerIndex = layer;
                    Game.DebugTileLayer = ActiveLayerIndex;
                    HighlightNothing();
                    break;
                case Mode.Geometry:
                    // Geometry mode casts the number to GeometryLayer as it is; other modes leave
                    // ActiveLayerIndex unchanged.
                    var l = (GeometryLayer)layer;
                    ActiveLayerIndex = (int)l;
                    Game.DebugGeometryLayer = l;
                    HighlightNothing();
                    break;
            }

			// Sends the requested number, not the wrapped index. For example, with four layer
			// names, a request for 4 sets index 0 but sends 4.
			HTMLSend("activeLayerChanged($0)", layer);
        }
    }
}
