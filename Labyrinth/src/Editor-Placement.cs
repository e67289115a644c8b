/*
 * Implements the level editor's object picking, tile placement and removal, clipboard paste,
 * context menus and the show/hide lifecycle of the HTML toolbar. Mouse positions go through the
 * Find* methods, which return the entity, node, geometry, region or tile under the cursor, or null
 * when Shift is held. Tile placement snaps the cursor to the grid and then, through
 * SelectTilePosition and CheckTileObstruction, nudges the tile beside any tile it would overlap.
 * Every add or remove updates both the level model (Game.Level) and the running level
 * (Game.RuntimeLevel). Show must run before the input and HTML callbacks are live, and Hide undoes
 * that setup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Task;
using Berkelium.Managed;
using System.Web.Script.Serialization;
using Microsoft.Xna.Framework.Media;
using LabyrinthModel;

namespace Labyrinth {
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window {
        /// <summary>
        /// Builds a small diamond with vertices one unit from the point, so a point hit test can
        /// reuse polygon-to-polygon intersection.
        /// </summary>
        private Polygon GetPointShape (Vector2 position) {
            return new Polygon(new Vector2[] {
                new Vector2(position.X - 1, position.Y),
                new Vector2(position.X, position.Y - 1),
                new Vector2(position.X + 1, position.Y),
                new Vector2(position.X, position.Y + 1)
            });
        }

        /// <summary>
        /// Returns the first entity, in the dictionary's enumeration order, that has any collision
        /// polygon touching the diamond around the cursor. There is no nearest-match ranking.
        /// </summary>
        protected LevelEntity FindEntity (Point position) {
            // Holding Shift turns off picking; each point-based Find* method returns null then.
            if (IsShiftHeld())
                return null;

            var shape = GetPointShape(position.ToVec2());
            foreach (var entity in Game.Level.Entities.Values) {
                foreach (DrawablePolygon poly in ResolveObject(entity).GetCollisionList()) {
                    if (Geometry.DoPolygonsIntersect(shape, poly))
                        return entity;
                }
            }

            return null;
        }

        protected LevelNode FindNode (Point position) {
            if (IsShiftHeld())
                return null;

            var positionVec2 = position.ToVec2();
            // Only nodes whose anchor lies in a 10x10 box centred on the cursor are considered.
            // For example, an anchor offset by (4,4) is in the box even though it is about 5.66
            // units away.
            var area = new Bounds(positionVec2 - new Vector2(5, 5), positionVec2 + new Vector2(5, 5));
            LevelNode result = null;
            var minDistance = float.MaxValue;
            var nodes = Game.Level.Nodes.Values;

            foreach (var node in nodes) {
                var anchor = node.Anchor;

                if (!area.Contains(anchor))
                    continue;

                // Of the candidates in the box, the nearest anchor wins; ties keep the node seen
                // first.
                var distance = (positionVec2 - anchor).Length();
                if (distance < minDistance) {
                    minDistance = distance;
                    result = node;
                }
            }

            return result;
        }

        /// <summary>
        /// Layer index 0 acts as "all layers". Any other index matches only geometry whose Layer
        /// casts to that same integer, so index 2 matches geometry whose Layer converts to 2.
        /// </summary>
        protected bool MatchGeometryLayer (ILevelGeometry geom) {
            if (ActiveLayerIndex == 0)
                return true;
            
            return (int)(geom.Layer) == ActiveLayerIndex;
        }

        protected ILevelGeometry FindGeometry (Point position) {
            if (IsShiftHeld())
                return null;

            var posVec = position.ToVec2();
            var shape = GetPointShape(posVec);
            ILevelGeometry result = null;
            float bestDistance = float.MaxValue;

            // Each geometry on the active layer is tested, and the one whose bounds centre is
            // closest to the cursor is kept.
            foreach (var geom in Game.Level.Geometry.Values) {
                if (!MatchGeometryLayer(geom))
                    continue;

                var rgeom = ResolveObject(geom);
                foreach (DrawablePolygon poly in rgeom.GetDrawList()) {
                    // Only the first draw polygon of a geometry that hits the cursor counts. Both
                    // breaks leave the polygon loop and move on to the next geometry, whether or
                    // not this one beat the current best.
                    if (Geometry.DoPolygonsIntersect(shape, poly)) {
                        var distance = (rgeom.Bounds.Center - posVec).LengthSquared();
                        if (distance >= bestDistance)
                            break;

                        result = geom;
                        bestDistance = distance;
                        break;
                    }
                }
            }

            return result;
        }

        protected LevelRegion FindRegion (Point position) {
            if (IsShiftHeld())
                return null;

            var posVec = position.ToVec2();
            LevelRegion result = null;
            float bestDistance = float.MaxValue;

            // The first region in enumeration order whose bounds contain the cursor is returned.
            // Both breaks end the whole search at that region.
            foreach (var region in Game.Level.Regions.Values) {
                if (region.Bounds.Contains(posVec)) {
                    var distance = (region.Bounds.Center - posVec).LengthSquared();
                    if (distance >= bestDistance)
                        break;

                    result = region;
                    bestDistance = distance;
                    break;
                }
            }

            return result;
        }

        protected LevelTile FindTile (Point position) {
            if (IsShiftHeld())
                return null;

            // Tiles are searched in layer order, and the first whose rectangle contains the point
            // is returned.
            var count = ActiveLayer.Count;
            for (var i = 0; i < count; i++) {
                var tile = ActiveLayer[i];
                var rect = tile.GetRect(Game);
                if (rect.Contains(position)) {
                    return tile;
                }
            }
            return null;
        }

        protected LevelTile FindTile (Rectangle rect) {
            return FindTile(rect, null);
        }

        /// <summary>
        /// Returns the first tile in the active layer whose rectangle overlaps the given one,
        /// skipping any tile in ignoreTiles. A null ignoreTiles skips nothing. Unlike the point
        /// overloads, this ignores Shift.
        /// </summary>
        protected LevelTile FindTile (Rectangle rect, LevelTile[] ignoreTiles) {
            var count = ActiveLayer.Count;
            for (var i = 0; i < count; i++) {
                var tile = ActiveLayer[i];
                if ((ignoreTiles != null) && ignoreTiles.Contains(tile))
                    continue;
                
                var tileRect = tile.GetRect(Game);
                if (tileRect.Intersects(rect)) {
                    return tile;
                }
            }
            return null;
        }

        protected Point SelectTilePosition (Point position, string tileId) {
            return SelectTilePosition(position, ActiveTilesetName, tileId, null, true);
        }

        /// <summary>
        /// Rounds each coordinate to the nearest multiple of GridSize. With GridSize 16, 23 becomes
        /// 16 (1.4375 rounds to 1) and 25 becomes 32. Math.Round breaks midpoints toward even, so
        /// 24 gives 32 but 8 gives 0.
        /// </summary>
        protected Vector2 SnapToGrid (Vector2 position) {
            var fx = position.X / GridSize;
            var fy = position.Y / GridSize;
            var tx = (float)Math.Round(fx);
            var ty = (float)Math.Round(fy);
            return new Vector2(tx * GridSize, ty * GridSize);
        }

        /// <summary>
        /// Reports whether a tile of the given size placed at position would overlap any tile in
        /// the active layer. The tile at ignoreIndex and tiles in ignoreTiles are skipped. XNA's
        /// Rectangle.Intersects uses strict comparisons, so a tile placed flush against an edge is
        /// not obstructed.
        /// </summary>
        protected bool CheckTileObstruction (Point position, string tileset, string tile, LevelTile[] ignoreTiles, int ignoreIndex) {
            var tileInfo = ResolveTile(tileset, tile);
            var rect = new Rectangle(position.X, position.Y, tileInfo.Width, tileInfo.Height);
            var count = ActiveLayer.Count;
            for (var i = 0; i < count; i++) {
                if (i == ignoreIndex)
                    continue;
                
                if ((ignoreTiles == null) || !ignoreTiles.Contains(ActiveLayer[i]))
                {
                    var tileRect = ActiveLayer[i].GetRect(Game);
                    if (tileRect.Intersects(rect))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null tile id, or one that ResolveTile cannot find, returns the raw position unchanged.
        /// </summary>
        protected Point SelectTilePosition (Point position, string tileset, string tile, LevelTile[] ignoreTiles, bool nudge) {
            if (tile == null) {
                return position;
            }

            // Floor is used rather than truncation so negative coordinates fall in the correct
            // cell. With GridSize 16, x = -3 gives floor(-0.1875) = -1, so the origin is -16, not
            // 0.
            var tileX = (int)Math.Floor(position.X / (float)GridSize);
            var tileY = (int)Math.Floor(position.Y / (float)GridSize);

            var originX = tileX * GridSize;
            var originY = tileY * GridSize;

            var tileInfo = ResolveTile(tileset, tile);
            if (tileInfo == null) {
                return position;
            }

            var result = new Point(originX, originY);
            // Shift or nudge == false returns the plain grid-snapped origin without avoiding other
            // tiles.
            if (IsShiftHeld() || !nudge) {
                return result;
            }

            // bestDistance only shrinks when a nudge is accepted. Overlapping tiles no closer than
            // the last accepted one are skipped.
            var bestDistance = 999999f;
            // sourceRect stays at the snapped origin for the whole loop. Overlap and distance are
            // always measured from there, not from a moved candidate.
            var sourceRect = new Rectangle(result.X, result.Y, tileInfo.Width, tileInfo.Height);
            for (var i = 0; i < ActiveLayer.Count; i++) {
                var otherTile = ActiveLayer[i];
                if ((ignoreTiles != null) && ignoreTiles.Contains(otherTile))
                    continue;
                
                var otherRect = otherTile.GetRect(Game);
                if (!sourceRect.Intersects(otherRect))
                    continue;

                var distance = otherRect.Center.Distance(sourceRect.Center);
                if (distance >= bestDistance)
                    continue;

                var obstructed = false;
                // The candidate starts from the current best result, which may already be a nudged
                // position, and changes only one axis.
                var candidate = result;
                var deltaX = position.X - otherRect.Center.X;
                var deltaY = position.Y - otherRect.Center.Y;
                var signX = Math.Sign(deltaX);
                var signY = Math.Sign(deltaY);

                // The cursor's offset from the overlapped tile's centre picks the push direction.
                // A mainly vertical offset moves the tile above or below; otherwise, including a
                // tie, it moves left or right. Example: a 16x16 tile snapped at (32,32) overlaps a
                // tile at (32,40,16,16) whose centre is (40,48). The cursor at (38,35) gives dx =
                // -2 and dy = -13, so the new tile goes above at Y = 40 - 16 = 24.
                if (Math.Abs(deltaX) < Math.Abs(deltaY)) {
                    candidate.Y = (signY < 0) ? otherRect.Top - tileInfo.Height : otherRect.Bottom;
                } else {
                    // A zero offset has sign 0, which is not negative, so it pushes right (or down
                    // on the Y branch).
                    candidate.X = (signX < 0) ? otherRect.Left - tileInfo.Width : otherRect.Right;
                }

                // The overlapped tile itself is passed as ignoreIndex, because the candidate sits
                // flush against it by design.
                obstructed = CheckTileObstruction(candidate, tileset, tile, ignoreTiles, i);

                if (!obstructed) {
                    bestDistance = distance;
                    result = candidate;
                }
            }

            return result;
        }

        /// <summary>
        /// The variation is chosen randomly from Game.RNG, so repeated placements of the same tile
        /// id can look different.
        /// </summary>
        protected LevelTile MakeTile (Point position, string tile) {
            return new LevelTile {
                TilesetId = ActiveTileset.Name,
                TileId = tile,
                Position = position,
                Variation = ResolveTile(tile).SelectVariation(Game.RNG),
            };
        }

        /// <summary>
        /// The position is read before removal. The old tile is then made the only highlighted
        /// object, so RemoveTiles deletes just that tile before the new one goes in at the same
        /// spot.
        /// </summary>
        protected void ReplaceTile (LevelTile oldTile, string newTile) {
            var position = oldTile.Position;
            HighlightedObjects.Clear();
            HighlightedObjects.Add(oldTile, true);
            RemoveTiles();
            PlaceTile(position, newTile);
        }

        protected void RemoveTiles () {
            // Each highlighted tile is removed from both the runtime layer and the model layer,
            // then the highlight is cleared.
            foreach (var tile in HighlightedTiles) {
                Game.RuntimeLevel.Layers[ActiveLayerIndex].Remove(tile.RuntimeTile);
                ActiveLayer.Remove(tile);
            }
            HighlightNothing();
        }

        protected void PasteObjects () {
            if (!ClipboardItemCollection.CanDeserialize)
                return;

            HighlightedObjects.Clear();
            var objects = ClipboardItemCollection.Deserialize();
            // Only clipboard items that match the current mode are added; the rest are dropped.
            foreach (var item in objects.Values) {
                if ((item is ILevelGeometry) && (ActiveMode == Editor.Mode.Geometry)) {
                    var geom = item as ILevelGeometry;
                    // Pasted geometry gets a fresh name from the level so it cannot collide with
                    // the copied object's existing key.
                    geom.Name = Game.Level.SelectName("Geometry");
                    AddGeometry(geom, false);
                } else if ((item is LevelTile) && (ActiveMode == Editor.Mode.Tiles)) {
                    var tile = item as LevelTile;
                    AddTile(tile);
                } else if ((item is LevelEntity) && (ActiveMode == Editor.Mode.Entities)) {
                    AddEntity(item as LevelEntity);
                    HighlightedObjects.Add(item, true);
                }
            }

            RefreshObjectProperties();

            // After pasting, the mode's move task is started on the scheduler for the pasted
            // objects. Tiles are first recentred on the mouse.
            switch (ActiveMode) {
                case Mode.Tiles:
                    CenterSelectedTiles();
                    Game.Scheduler.Start(MoveTiles());
                    break;
                case Mode.Geometry:
                    Game.Scheduler.Start(MoveGeometry());
                    break;
                case Mode.Entities:
                    Game.Scheduler.Start(MoveEntities());
                    break;
            }
        }

        protected void CenterSelectedTiles () {
            var mousePoint = GetMousePosition(true);

            // Builds the union of the runtime bounds of the highlighted tiles. Tiles without a
            // runtime tile are skipped.
            var bounds = Bounds.Uninitialized;
            var tiles = HighlightedTiles.ToArray();
            for (var i = 0; i < tiles.Length; i++) {
                var rt = tiles[i].RuntimeTile;
                if (rt == null)
                    continue;

                var rtb = rt.Bounds;
                bounds.TopLeft.X = Math.Min(bounds.TopLeft.X, rtb.TopLeft.X);
                bounds.TopLeft.Y = Math.Min(bounds.TopLeft.Y, rtb.TopLeft.Y);
                bounds.BottomRight.X = Math.Max(bounds.BottomRight.X, rtb.BottomRight.X);
                bounds.BottomRight.Y = Math.Max(bounds.BottomRight.Y, rtb.BottomRight.Y);
            }

            // This simplifies to mouse minus the bounds centre. For bounds (0,0)-(32,16) with
            // centre (16,8) and the mouse at (100,50), delta is (84,42), so a tile at (0,0) moves
            // to (84,42).
            var delta = mousePoint.ToVec2() - bounds.TopLeft - (bounds.Center - bounds.TopLeft);

            for (var i = 0; i < tiles.Length; i++) {
                // Floor keeps tile positions integral when delta has a fractional part.
                tiles[i].Position = new Point(
                    (int)Math.Floor(tiles[i].Position.X + delta.X),
                    (int)Math.Floor(tiles[i].Position.Y + delta.Y)
                );
            }
        }

        protected void CopyHighlightedObjects () {
            // All highlighted objects are copied, whatever the current mode; PasteObjects filters
            // them by mode later.
            var collection = new ClipboardItemCollection(HighlightedObjects.Keys.ToArray());
            collection.Serialize();
        }

        protected void CutHighlightedObjects () {
            // Objects are copied first, then removed; removal happens only in Geometry and Tiles
            // modes.
            CopyHighlightedObjects();
            if (ActiveMode == Mode.Geometry)
                RemoveGeometry();
            else if (ActiveMode == Mode.Tiles)
                RemoveTiles();
        }

        protected void PlaceTile (Point position, string tile) {
            if (tile == null)
                return;

            // The highlight is cleared before AddTile so the new tile does not join the existing
            // selection.
            var newTile = MakeTile(position, tile);
            HighlightedObjects.Clear();
            AddTile(newTile);
        }

        protected void PlaceEntity (Point position, string entityType) {
            // The entity type is looked up by name as "Labyrinth.<entityType>" in this assembly
            // and built with its parameterless constructor. The exception covers a type that is
            // not a LevelEntity. Unlike nodes, the anchor is not snapped to the grid.
            var ty = Assembly.GetExecutingAssembly().GetType(string.Format("Labyrinth.{0}", entityType), false);
            var entity = ty.GetConstructor(Type.EmptyTypes).Invoke(null) as LevelEntity;
            if (entity == null)
                throw new Exception(String.Format("Unable to instantiate LevelEntity of type '{0}'", entityType));

            entity.Anchor = new Vector2(position.X, position.Y);
            AddEntity(entity);

            HighlightObjects(entity);
        }

        /// <summary>
        /// Names the entity afresh and adds it to the level and to the running level.
        /// </summary>
        protected void AddEntity (LevelEntity entity) {
            entity.Name = Game.Level.SelectName("Entity");
            Game.Level.Entities.Add(entity.Name, entity);
            var re = ResolveObject(entity);
            Game.RuntimeLevel.Entities.Add(re);
            // Initialize runs only after the runtime object is in the running level's entity list.
            re.Initialize();
        }

        protected void PlaceNode (Point position, string nodeType) {
            // A "Labyrinth.<nodeType>Node" type is used when one exists; otherwise this falls back
            // to a plain LevelNode.
            var ty = Assembly.GetExecutingAssembly().GetType(string.Format("Labyrinth.{0}Node", nodeType), false);
            if (ty == null)
                ty = typeof(LevelNode);

            var node = ty.GetConstructor(Type.EmptyTypes).Invoke(null) as LevelNode;
            if (node == null)
                throw new Exception(String.Format("Unable to instantiate LevelNode of type '{0}'", nodeType));

            // Node anchors are snapped to the nearest grid point, unlike entity anchors.
            node.Anchor = SnapToGrid(new Vector2(position.X, position.Y));
            node.Name = Game.Level.SelectName(nodeType);
            // The requested type name is stored even when the LevelNode fallback was used, so the
            // node still records what was asked for.
            node.Type = nodeType;
            Game.Level.Nodes.Add(node.Name, node);
            Game.RuntimeLevel.Nodes.Add(node);

            HighlightObjects(node);
        }

        protected void RemoveGeometry () {
            // Each geometry's resolved runtime object is removed from the running level, and the
            // model entry is removed by name.
            foreach (var geometry in HighlightedGeometries) {
                var re = ResolveObject(geometry);
                Game.RuntimeLevel.Geometry.Remove(re);
                Game.Level.Geometry.Remove(geometry.Name);
            }
            HighlightNothing();
        }

        protected void RemoveRegion () {
            foreach (var region in HighlightedRegions) {
                // Regions are removed from the level model only; nothing here touches the running
                // level.
                Game.Level.Regions.Remove(region.Name);
            }
            HighlightNothing();
        }

        protected void RemoveEntities () {
            foreach (var entity in HighlightedEntities) {
                var re = ResolveObject(entity);
                Game.RuntimeLevel.Entities.Remove(re);
                Game.Level.Entities.Remove(entity.Name);
            }
            HighlightNothing();
        }

        protected void RemoveNodes () {
            foreach (var node in HighlightedNodes) {
                // Each pass removes the first connection. The loop ends only once RemoveConnection
                // has emptied the list, so every link is gone before the node is deleted.
                while (node.Connections.Count > 0)
                    node.RemoveConnection(node.Connections[0]);
                Game.Level.Nodes.Remove(node.Name);
                Game.RuntimeLevel.Nodes.Remove(node);
            }
            HighlightNothing();
        }

        /// <summary>
        /// Shows a popup menu centred near the cursor and returns a future for the chosen item's
        /// text. When the future completes, the cursor goes back to where it was when the menu
        /// opened.
        /// </summary>
        protected Future<string> TrackContextMenu (params ToolStripMenuItem[] items) {
            // The mouse-pressed flag is cleared so the click that opened the menu is not also
            // handled as an editor click.
            _MousePressed = false;
            var initialMousePosition = Cursor.Position;
            _ActiveContextMenu = new ContextMenuStrip();
            _ActiveContextMenu.ShowImageMargin = false;
            _ActiveContextMenu.RenderMode = ToolStripRenderMode.System;
            // AutoClose is off, so the menu stays open until it is closed explicitly.
            _ActiveContextMenu.AutoClose = false;
            foreach (var item in items)
                _ActiveContextMenu.Items.Add(item);

            // When the item count is even, a disabled blank item is added so the menu always has
            // an odd number of entries.
            if ((_ActiveContextMenu.Items.Count % 2) == 0)
                _ActiveContextMenu.Items.Add(new ToolStripMenuItem {
                    Text = "",
                    Enabled = false
                });

            var preferredSize = _ActiveContextMenu.GetPreferredSize(new System.Drawing.Size(SystemInformation.VirtualScreen.Width, SystemInformation.VirtualScreen.Height));

            var mousePosition = Cursor.Position;
            // The menu is shifted so the cursor sits three quarters of the way across it and
            // halfway down. With a 200x120 menu, it opens 150 pixels left of and 60 pixels above
            // the cursor.
            mousePosition.X -= (preferredSize.Width * 3) / 4;
            mousePosition.Y -= (preferredSize.Height / 2);

            // Mouse capture moves from the current owner to the menu's handle, so the menu
            // receives mouse input while it is open.
            ReleaseCapture();
            _ActiveContextMenu.Show(mousePosition);
            SetCapture(_ActiveContextMenu.Handle);

            // The item already under the cursor is selected immediately, so releasing without
            // moving can pick it.
            var selectionPoint = _ActiveContextMenu.PointToClient(Cursor.Position);
            var selectedObject = _ActiveContextMenu.GetItemAt(selectionPoint);
            if (selectedObject != null)
                selectedObject.Select();

            var f = new Future<string>();
            f.RegisterOnComplete((_) => {
                Cursor.Position = initialMousePosition;
            });

            // The future is stored on the menu's Tag, where it travels with the menu.
            _ActiveContextMenu.Tag = f;
            return f;
        }

        /// <summary>
        /// The same handler serves all three mouse buttons. UnbindInput removes exactly these
        /// listeners, so the two methods must stay paired.
        /// </summary>
        protected void BindInput () {
            Game.InputControls.LeftMouse.AddListener(HandleMouseInput);
            Game.InputControls.MiddleMouse.AddListener(HandleMouseInput);
            Game.InputControls.RightMouse.AddListener(HandleMouseInput);
        }

        protected void UnbindInput () {
            Game.InputControls.LeftMouse.RemoveListener(HandleMouseInput);
            Game.InputControls.MiddleMouse.RemoveListener(HandleMouseInput);
            Game.InputControls.RightMouse.RemoveListener(HandleMouseInput);
        }

        protected void InitializeHTML () {
            // Each toolbar message name is mapped to an editor action. Numeric arguments go
            // through Int32.Parse, which throws on text that is not a number, and setActiveMode
            // casts the number straight to Mode.
            HTMLWindow.ChromeSend.Register("setActiveMode", (args) => {
                SetActiveMode((Mode)Int32.Parse(args[0]));
            });
            HTMLWindow.ChromeSend.Register("setActiveLayer", (args) => {
                SetActiveLayer(Int32.Parse(args[0]));
            });
            HTMLWindow.ChromeSend.Register("setActiveTileset", (args) => {
                SetActiveTileset(args[0]);
            });
            HTMLWindow.ChromeSend.Register("setActiveTile", (args) => {
                SetActiveTile(args[0]);
            });
            HTMLWindow.ChromeSend.Register("setActiveObject", (args) => {
                SetActiveObject(args[0]);
            });
            HTMLWindow.ChromeSend.Register("newLevel", () => {
                NewLevel();
            });
            HTMLWindow.ChromeSend.Register("loadLevel", () => {
                LoadLevel();
            });
            HTMLWindow.ChromeSend.Register("saveLevel", () => {
                SaveLevel();
            });
            HTMLWindow.ChromeSend.Register("cut", () => {
                CutHighlightedObjects();
            });
            HTMLWindow.ChromeSend.Register("copy", () => {
                CopyHighlightedObjects();
            });
            HTMLWindow.ChromeSend.Register("paste", () => {
                PasteObjects();
            });
            HTMLWindow.ChromeSend.Register("zoomIn", () => {
                ZoomIn();
            });
            HTMLWindow.ChromeSend.Register("zoomOut", () => {
                ZoomOut();
            });
            HTMLWindow.ChromeSend.Register("setProperty", (args) => {
                SetProperty(args[0], args[1]);
            });
            // The options dictionary is replaced wholesale from the serialized first argument, not
            // merged.
            HTMLWindow.ChromeSend.Register("optionsChanged", (args) => {
                _CurrentOptions = HTMLWindow.Serializer.Deserialize<Dictionary<string, object>>(
                    args[0]
                );
            });
            HTMLWindow.ConsoleMessage += HTMLWindow_ConsoleMessage;
        }

        private void HTMLWindow_ConsoleMessage (Window window, string sourceId, string message, int lineNumber) {
            Console.WriteLine("HTML> {0}", message);
        }

        /// <summary>
        /// Sends the current mode, clipboard state and properties to the page once it reports it
        /// has loaded.
        /// </summary>
        protected void OnHTMLLoaded () {
            _HTMLIsLoaded = true;
            SetActiveMode(ActiveMode);
            UpdateClipboardState();
            RefreshObjectProperties();
        }

        /// <summary>
        /// Zoom doubles each step and is capped at 8: 4 becomes 8, and 8 stays 8.
        /// </summary>
        protected void ZoomIn () {
            Game.Camera.Zoom *= 2;
            if (Game.Camera.Zoom > 8)
                Game.Camera.Zoom = 8;
        }

        /// <summary>
        /// Zoom halves each step and stops at 0.125, three halvings below 1.
        /// </summary>
        protected void ZoomOut () {
            Game.Camera.Zoom *= 0.5f;
            if (Game.Camera.Zoom < 0.125f)
                Game.Camera.Zoom = 0.125f;
        }

        /// <summary>
        /// Hide detaches this handler from FormClosing before the game form is hidden and disposed.
        /// </summary>
        protected void OnFormClosing (object sender, EventArgs args) {
            var form = (Form)Control.FromHandle(Game.Window.Handle);

            Hide();
            form.Hide();
            form.Dispose();
        }

        public void Show () {
            // Browser data is kept in an "InferusEditor" folder under the user's local application
            // data.
            var basePath = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData
            ), "InferusEditor");

            BerkeliumSharp.Init(basePath);

            BerkeliumContext = Context.Create();
            EditorProtocolHandler = new EditorProtocolHandler(this);
            HTMLWindow = new TextureBackedWindow(BerkeliumContext, Game.GraphicsDevice); 
            // The "loaded" callback is registered before NavigateTo, so the page cannot report
            // loading before the editor is listening.
            HTMLWindow.ChromeSend.Register("loaded", OnHTMLLoaded);
            HTMLWindow.Lock = Game.UseResourceLock;
            // The HTML surface is sized to the game window's client area, and _HTMLBounds records
            // that same rectangle.
            HTMLWindow.Resize(Game.Window.ClientBounds.Width, Game.Window.ClientBounds.Height);
            _HTMLBounds = new Rectangle(0, 0, HTMLWindow.Width, HTMLWindow.Height);
            HTMLWindow.NavigateTo("editor://ui/toolbar.html");

            var form = (Form)Control.FromHandle(Game.Window.Handle);
            form.FormClosing += OnFormClosing;

            Visible = true;
            // While the editor is visible the game is paused and the HUD hidden; Hide restores
            // both.
            Game.Paused = true;
            Game.ShowHUD = false;
            InitializeHTML();

            ToolTips = new ToolTip();

            HTMLWindow.TooltipChanged += (Window w, string toolTip) => {
                ToolTips.SetToolTip(form, toolTip);
            };

            // The editor camera starts at the game camera's current viewport position and is
            // pushed onto the camera stack.
            Camera = new EditorCameraController {
                Editor = this,
                Position = Game.Camera.ViewportPosition
            };
            Game.CameraStack.Add(Camera);
            BindInput();

            // Defaults on opening are Tiles mode, layer 0 and the "Common" tileset.
            SetActiveMode(Mode.Tiles);
            SetActiveLayer(0);
            SetActiveTileset("Common");
            Cursor.Show();
        }

        /// <summary>
        /// Renders one tile into an off-screen target at the given scale and returns it as a PNG
        /// stream. Width and height round up: a 10x10 tile at scale 1.25 gives a 13x13 image.
        /// </summary>
        public Stream SaveTileToStream (TileInfo tile, float scale) {
            var gd = Game.GraphicsDevice;
            var sb = Game.SpriteBatch;

            var width = (int)Math.Ceiling(tile.Width * scale);
            var height = (int)Math.Ceiling(tile.Height * scale);

            RenderTarget2D rt = null;
            ResolveTexture2D srt = null;

            // The textures are created under the creation lock; drawing and reading them happen
            // under the use lock.
            lock (Game.CreateResourceLock) {
                srt = new ResolveTexture2D(
                    Game.GraphicsDevice,
                    Game.GraphicsDevice.Viewport.Width,
                    Game.GraphicsDevice.Viewport.Height,
                    1, SurfaceFormat.Color
                );
                rt = new RenderTarget2D(gd, width, height, 1, SurfaceFormat.Color, RenderTargetUsage.DiscardContents);
            }

            using (rt)
            using (srt)
            lock (Game.UseResourceLock) {
                // The current back buffer is saved to srt before switching targets. After the tile
                // is drawn it is drawn back, so the screen contents are restored.
                gd.ResolveBackBuffer(srt);
                gd.SetRenderTarget(0, rt);
                sb.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
                // The tile's sprite effect is applied so any flipping shows up in the saved image.
                sb.Draw(tile.Texture, new Rectangle(0, 0, width, height), tile.Rectangle, Color.White, 0, Vector2.Zero, tile.GetSpriteEffect(), 0);
                sb.End();
                gd.SetRenderTarget(0, null);
                sb.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, SaveStateMode.None);
                sb.Draw(srt, new Rectangle(0, 0, srt.Width, srt.Height), new Rectangle(0, 0, srt.Width, srt.Height), Color.White);
                sb.End();

                var tempFile = Path.GetTempFileName();
                var t = rt.GetTexture();
                t.Save(tempFile, ImageFileFormat.Png);

                // The PNG goes to a temporary file, opened with DeleteOnClose, so disposing the
                // stream deletes the file. The texture is saved before the using blocks dispose
                // the render targets.
                return new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
            }
        }

        internal void SetDebugDrawFlags (DrawFlags flags) {
            // Only the DebugWorld bits are replaced with those from flags; every other global draw
            // flag keeps its value.
            Game.GlobalDrawFlags = (Game.GlobalDrawFlags & (~DrawFlags.DebugWorld)) | (flags & DrawFlags.DebugWorld);
        }

        /// <summary>
        /// Undoes Show: unhooks the form, unpauses the game, clears debug layers and flags, removes
        /// the camera and input listeners, and disposes the tooltip and HTML window.
        /// </summary>
        public void Hide () {
            var form = (Form)Control.FromHandle(Game.Window.Handle);
            form.FormClosing -= OnFormClosing;

            Visible = false;
            Game.Paused = false;
            Game.ShowHUD = true;
            Game.DebugTileLayer = null;
            Game.DebugGeometryLayer = null;
            SetDebugDrawFlags(DrawFlags.None);
            Game.ResetCameraBounds();
            Game.CameraStack.Remove(Camera);
            UnbindInput();

            form.MainMenuStrip = null;

            ToolTips.Dispose();
            ToolTips = null;

            Cursor.Hide();
            _HTMLIsLoaded = false;
            HTMLWindow.Dispose();
            HTMLWindow = null;
            // The Berkelium update runs after the window is disposed and before the protocol
            // handler, context and library are torn down.
            BerkeliumSharp.Update();
            EditorProtocolHandler.Dispose();
            BerkeliumContext.Dispose();
            BerkeliumSharp.Destroy();
        }

        public void NewLevel () {
            using (var sfd = new SaveFileDialog()) {
                sfd.Title = "Create Level";
                sfd.Filter = "Levels|*.level";

                // Cancelling the dialog leaves the current level untouched.
                if (sfd.ShowDialog() != DialogResult.OK)
                    return;

                // The level title is the chosen file name without its extension, so "castle.level"
                // gets the title "castle".
                var level = new Level {
                    Filename = sfd.FileName,
                    Title = System.IO.Path.GetFileNameWithoutExtension(sfd.FileName)
                };
                // The runtime level is built from the new model, players are created for it, and
                // only then is it applied to the game.
                var runtimeLevel = RuntimeLevel.FromLevel(Game, level);
                Game.CreatePlayers(runtimeLevel);
                Game.ApplyLevel(runtimeLevel);
            }
        }
    }
}
