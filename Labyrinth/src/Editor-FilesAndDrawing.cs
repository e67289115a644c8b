/*
 * Loads and saves levels through file dialogs and draws the editor's overlays for each editing
 * mode on top of the game's own rendering. Draw first rebuilds queued runtime objects, then calls
 * the drawing method for the current ActiveMode, then reports the cursor position to the HTML
 * panel and blits that panel's rendered pieces above everything else. Update drives interaction:
 * it forwards mouse wheel and movement to the HTML window, keeps painting tiles while the left
 * button is held, and asynchronously decides whether the cursor is over HTML chrome. The
 * HighlightedObjects selection and the _Highlight polygons are shared by every drawing method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Squared.Task;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Util;
using XnaColor = Microsoft.Xna.Framework.Graphics.Color;
using Labyrinth.Render;
using Berkelium.Managed;
using LabyrinthModel;

namespace Labyrinth {
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window {
        public void LoadLevel () {
            using (var ofd = new OpenFileDialog()) {
                ofd.Title = "Load Level";
                ofd.Filter = "Levels|*.level;*.level.db";
                if (ofd.ShowDialog() != DialogResult.OK)
                    return;
                Level level;
                // Databases are recognised by a ".db" anywhere in the chosen path, not only
                // as its extension; every other file is read as XML.
                if (ofd.FileName.Contains(".db"))
                    level = Level.LoadFromDatabase(ofd.FileName, Game.TypeResolver);
                else
                    level = Level.LoadFromXml(ofd.FileName, Game.TypeResolver);
                // The loaded level is turned into a runtime level, and players are created for it
                // before it is applied to the game.
                var rtLevel = RuntimeLevel.FromLevel(Game, level);
                Game.CreatePlayers(rtLevel);
                Game.ApplyLevel(rtLevel);
                // The selection is cleared before the property panel refreshes, so the panel does
                // not show objects from the level that was just replaced.
                HighlightedObjects.Clear();
                this.RefreshObjectProperties();
            }
        }

        public string PickLevelFilename (string title) {
            using (var sfd = new SaveFileDialog()) {
                sfd.Title = title;
                sfd.Filter = "Levels|*.level";
                // Cancelling the dialog gives null, which SaveLevel treats as "do not save".
                if (sfd.ShowDialog() != DialogResult.OK)
                    return null;
                return sfd.FileName;
            }
        }

        /// <summary>
        /// The user is only asked for a name when the level has none yet, so later saves silently
        /// overwrite the same file.
        /// </summary>
        public void SaveLevel () {
            var fname = Game.Level.Filename;
            if (fname == null)
                fname = PickLevelFilename("Save Level");

            if (fname == null)
                return;

            // The name is stored on the level before SaveToXml, which is passed only the level and
            // not the path.
            Game.Level.Filename = fname;
            Level.SaveToXml(Game.Level, Game.TypeResolver);

            // The database goes beside the XML, e.g. "maps/a.level" also writes "maps/a.level.db",
            // which matches the "*.level.db" pattern that LoadLevel offers.
            var dbFilename = fname + ".db";
            // Any existing database file is deleted so the save starts with no file at that path.
            if (File.Exists(dbFilename))
                File.Delete(dbFilename);

            Level.SaveToDatabase(Game.Level, dbFilename, Game.TypeResolver);
        }

        protected Microsoft.Xna.Framework.Graphics.Color ConvertColor (System.Drawing.Color color) {
            // Copies the four byte channels straight across, with no change of range or
            // premultiplication.
            return new Microsoft.Xna.Framework.Graphics.Color(
                color.R, color.G, color.B, color.A
            );
        }

        protected void DrawPolygon (
            PrimitiveBatch<VertexPositionColor> batch,
            DrawablePolygon poly,
            Color fillColor, Color outlineColor
        ) {
            // The fill is drawn before the outline, so the outline stays visible on top of it.
            poly.Draw(batch, new DrawParams {
                Color = fillColor
            });
            poly.DrawOutline(batch, new DrawParams {
                Color = outlineColor
            });
        }

        protected void DrawGeometry (
            PrimitiveBatch<VertexPositionColor> batch, 
            IRuntimeGeometry geom, Color fillColor, Color outlineColor
        ) {
            foreach (var poly in geom.GetDrawList())
                DrawPolygon(batch, poly, fillColor, outlineColor);
        }

        /// <summary>
        /// Gives a one-second triangle wave between min and max. For example, with (0.5, 1.0): at
        /// 0.25 s into the second it returns Lerp(0.5, 1.0, 0.5) = 0.75, at 0.5 s it returns 1.0,
        /// and at 0.75 s it returns Lerp(1.0, 0.5, 0.5) = 0.75 again.
        /// </summary>
        protected float AlphaPulse (float min, float max) {
            var nSeconds = (float)(Squared.Util.Time.Seconds % 1.0);
            if (nSeconds >= 0.50f)
                return MathHelper.Lerp(max, min, (nSeconds - 0.50f) / 0.50f);
            else
                return MathHelper.Lerp(min, max, nSeconds / 0.50f);
        }

        public void DrawTileMode (Point pos) {
            var tile = FindTile(pos);

            // The active layer is drawn with DebugHUD flags so the overlays below sit on top of
            // it.
            Game.RenderLayer(ActiveLayerIndex, DrawFlags.DebugHUD, default(DrawParams));

            float opacity = AlphaPulse(0.50f, 1.0f);

            // Selected tiles get a pulsing white fill at half the outline's alpha. The whole pass
            // is skipped when nothing at all is selected.
            if (HighlightedObjects.Count > 0) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var o in HighlightedTiles) {
                        var rect = o.GetRect(Game);
                        var topLeft = new Vector2(rect.X, rect.Y);
                        var bottomRight = new Vector2(rect.Right, rect.Bottom);
                        Primitives.FilledQuad(batch, topLeft, bottomRight, new Color(XnaColor.White, opacity / 2));
                        Primitives.OutlinedQuad(batch, topLeft, bottomRight, new Color(XnaColor.White, opacity));
                    }
                }
            }

            // A tile under the cursor is highlighted. Only when there is no such tile, and a real
            // tile type other than the "Select" tool is chosen, is a preview of that type drawn
            // instead.
            if (tile != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    var rect = tile.GetRect(Game);
                    var topLeft = new Vector2(rect.X, rect.Y);
                    var bottomRight = new Vector2(rect.Right, rect.Bottom);
                    Primitives.FilledQuad(batch, topLeft, bottomRight, new Color(XnaColor.White, opacity / 2));
                    Primitives.OutlinedQuad(batch, topLeft, bottomRight, new Color(XnaColor.White, opacity));
                }
            } else if ((SelectedTileType != null) && (SelectedTileType != "Select")) {
                // The preview uses the same placement that SelectTilePosition gives for the chosen
                // type, so it shows where a click would put the tile.
                pos = SelectTilePosition(pos, SelectedTileType);
                var info = ResolveTile(SelectedTileType);
                if (info != null) {
                    // The 0.5 grey tint with 0.5 alpha, in premultiplied blending, draws the tile
                    // at half strength.
                    using (var bb = Game.BeginBitmapBatch(true, DrawLayers.Editor, BlendModes.AlphaPremultiplied))
                        bb.Add(new BitmapDrawCall(info.Texture, pos.ToVec2(), info.Bounds, new XnaColor(0.5f, 0.5f, 0.5f, 0.5f)));

                    using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                        var topLeft = new Vector2(pos.X, pos.Y);
                        var bottomRight = topLeft + new Vector2(info.Width, info.Height);
                        Primitives.OutlinedQuad(batch, topLeft, bottomRight, new Color(XnaColor.White, 0.5f));
                    }
                }
            }

            if (_Highlight != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var poly in _Highlight)
                        this.DrawPolygon(batch, poly, new Color(XnaColor.Blue, opacity * 0.25f), new Color(XnaColor.Blue, opacity));
                }
            }
        }

        /// <summary>
        /// Returns "" for null; otherwise the runtime type name, followed by the quoted name for
        /// named objects, e.g. "Door 'exit'".
        /// </summary>
        protected string GetGeomName (ILevelGeometry geom) {
            if (geom == null)
                return "";

            var name = geom.GetType().Name;
            if (geom is INamedObject)
                name = String.Format("{0} '{1}'", name, (geom as INamedObject).Name);

            return name;
        }

        /// <summary>
        /// Joins the names with ", ". An empty sequence gives "".
        /// </summary>
        protected string GetGeomNames (IEnumerable<ILevelGeometry> geoms) {
            var sb = new StringBuilder();
            foreach (var geom in geoms) {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(GetGeomName(geom));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolves to the type name followed by the entity's quoted name, through an INamedObject
        /// cast.
        /// </summary>
        protected string GetEntityName (RuntimeEntity entity) {
            var name = entity.GetType().Name;
            if (entity != null)
                name = String.Format("{0} '{1}'", name, ((INamedObject)entity).Name);

            return name;
        }

        protected string GetEntityNames (IEnumerable<LevelEntity> entities) {
            var sb = new StringBuilder();
            foreach (var entity in entities) {
                if (sb.Length > 0)
                    sb.Append(", ");
                // Each level entity is resolved to its runtime object before it is named.
                sb.Append(GetEntityName(ResolveObject(entity)));
            }
            return sb.ToString();
        }

        protected string GetNodeName (LevelNode node) {
            return node.Name ?? "<unnamed>";
        }

        protected string GetNodeNames (IEnumerable<LevelNode> nodes) {
            var sb = new StringBuilder();
            foreach (var node in nodes) {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(GetNodeName(node));
            }
            return sb.ToString();
        }

        protected void SetStatus (string hoveringObject, string selectedObject) {
            // Sends a script call to the HTML panel, with the two strings substituted for $0 and
            // $1.
            HTMLSend("setStatus($0, $1)", new object[] { hoveringObject, selectedObject });
        }

        public void DrawGeometryMode (Point pos) {
            float opacity = AlphaPulse(0.50f, 1.0f);

            var geom = FindGeometry(pos);

            Game.RenderGeometry(DrawFlags.DebugHUD);

            // Selected geometry is drawn through its runtime object with the Selected flag, while
            // hovered geometry below uses DebugHUD. Both use the same pulsing white.
            if (HighlightedObjects.Count > 0) {
                var drawParams = new DrawParams {
                    Color = Microsoft.Xna.Framework.Graphics.Color.White,
                    Opacity = opacity
                };
                foreach (var lg in HighlightedGeometries) {
                    var rg = ResolveObject(lg);
                    rg.Draw(DrawFlags.Selected, drawParams);
                }
            }

            if (geom != null) {
                var rg = ResolveObject(geom);
                rg.Draw(DrawFlags.DebugHUD, new DrawParams {
                    Color = Microsoft.Xna.Framework.Graphics.Color.White,
                    Opacity = opacity
                });
            }

            if (_Highlight != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var poly in _Highlight)
                        this.DrawPolygon(batch, poly, new Color(XnaColor.Blue, opacity * 0.25f), new Color(XnaColor.Blue, opacity));
                }
            }

            // The status shows the hovered geometry and the list of selected geometry. An empty
            // hover gives "".
            this.SetStatus(GetGeomName(geom), GetGeomNames(this.HighlightedGeometries));

            DrawCrosshair(pos);
        }

        private void DrawCrosshair (Point pos) {
            using (var bb = Game.BeginBitmapBatch(true, DrawLayers.Editor, BlendModes.AlphaPremultiplied)) {
                // Draws the whole crosshair texture (unit source bounds) at 0.4 scale, centred on
                // its origin and turned 45 degrees, at the grid-snapped cursor position.
                bb.Add(new BitmapDrawCall(
                    Game.Crosshair, this.SnapToGrid(pos.ToVec2()), new Bounds(Vector2.Zero, Vector2.One), Microsoft.Xna.Framework.Graphics.Color.White, new Vector2(0.4f, 0.4f),
                    new Vector2(0.5f, 0.5f), (float)Math.PI / 4
                ));
            }
        }

        public void DrawEntityMode (Point pos) {
            float opacity = AlphaPulse(0.50f, 1.0f);

            using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                // Every entity gets a faint 0.25 alpha outline, so unselected entities stay
                // visible. Selected ones are then filled and outlined with the pulse.
                foreach (var entity in Game.Level.Entities.Values) {
                    var bounds = ResolveObject(entity).Bounds;
                    Primitives.OutlinedQuad(batch, bounds, new Color(XnaColor.White, 0.25f));
                }

                if (HighlightedObjects.Count > 0) {
                    foreach (var entity in HighlightedEntities) {
                        var obj = ResolveObject(entity);
                        var bounds = obj.Bounds;
                        Primitives.FilledQuad(batch, bounds, new Color(XnaColor.White, opacity * 0.5f));
                        Primitives.OutlinedQuad(batch, bounds, new Color(XnaColor.White, opacity));
                    }
                }
            }

            if (_Highlight != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var poly in _Highlight)
                        this.DrawPolygon(batch, poly, new Color(XnaColor.Blue, opacity * 0.25f), new Color(XnaColor.Blue, opacity));
                }
            }

            this.SetStatus("", GetEntityNames(this.HighlightedEntities));
        }

        public void DrawNodeMode (Point pos) {
            using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                // Only nodes inside the camera bounds are visited. A line from the node's anchor
                // to each connected anchor is drawn, each in its own two-vertex buffer that the
                // finally block disposes even if adding the call fails.
                foreach (var item in Game.RuntimeLevel.Nodes.GetItemsFromBounds(Game.Camera.Bounds)) {
                    var node = item.Item;

                    foreach (var connection in node.Connections) {
                        var verts = batch.CreateBuffer(2);
                        try {
                            var vw = verts.GetWriter(2);
                            vw.Write(new VertexPositionColor(new Vector3(node.Anchor, 0), XnaColor.White));
                            vw.Write(new VertexPositionColor(new Vector3(connection.Anchor, 0), XnaColor.White));
                            batch.Add(vw.GetDrawCall(PrimitiveType.LineList));
                        } finally {
                            verts.Dispose();
                        }
                    }
                }
            }

            float opacity = AlphaPulse(0.50f, 1.0f);

            using (var batch = Game.BeginBitmapBatch(true, DrawLayers.Editor, BlendModes.AlphaPremultiplied)) {
                // One draw call is reused for every node, with only its position and colour
                // changed. The dot is drawn at 0.66 scale and centred on the anchor.
                var call = new BitmapDrawCall(
                    Game.Dot, Vector2.Zero, new Bounds(Vector2.Zero, Vector2.One),
                    Colors.White, new Vector2(0.66f, 0.66f), new Vector2(0.5f, 0.5f)
                );
                var white = Microsoft.Xna.Framework.Graphics.Color.White;
                // Highlighted nodes blend from white toward this blue by the pulsing opacity, which
                // runs from 0.5 to 1.0.
                var highlightColor = new Color(0.4f, 0.4f, 0.9f, 1.0f);
                foreach (var item in Game.RuntimeLevel.Nodes.GetItemsFromBounds(Game.Camera.Bounds)) {
                    var node = item.Item;
                    call.Position = node.Anchor;
                    var highlight = HighlightedObjects.ContainsKey(node);
                    if (highlight)
                        call.Color = Microsoft.Xna.Framework.Graphics.Color.Lerp(white, highlightColor, opacity);
                    else
                        call.Color = Microsoft.Xna.Framework.Graphics.Color.White;

                    batch.Add(call);
                }
            }

            if (_Highlight != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var poly in _Highlight)
                        this.DrawPolygon(batch, poly, new Color(XnaColor.Blue, opacity * 0.25f), new Color(XnaColor.Blue, opacity));
                }
            }

            this.SetStatus("", GetNodeNames(this.HighlightedNodes));

            DrawCrosshair(pos);
        }

        public void DrawRegionMode (Point pos) {
            float opacity = AlphaPulse(0.50f, 1.0f);

            var region = this.FindRegion(pos);

            // All regions are drawn faintly first, then the selected regions and the hovered
            // region again with the pulsing colours. A region that is both selected and hovered is
            // filled twice, so it looks more opaque.
            using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                var fill = new Color(XnaColor.White, 0.33f);
                var outline = new Color(XnaColor.White, 0.75f);

                foreach (var rgn in Game.Level.Regions.Values) {
                    Primitives.FilledQuad(batch, rgn.Bounds, fill);
                    Primitives.OutlinedQuad(batch, rgn.Bounds, outline);
                }

                fill = new Color(XnaColor.White, opacity * 0.50f);
                outline = new Color(XnaColor.White, opacity);
                foreach (var r in this.HighlightedRegions) {
                    Primitives.FilledQuad(batch, r.Bounds, fill);
                    Primitives.OutlinedQuad(batch, r.Bounds, outline);
                }

                if (region != null) {
                    Primitives.FilledQuad(batch, region.Bounds, fill);
                    Primitives.OutlinedQuad(batch, region.Bounds, outline);
                }
            }

            if (_Highlight != null) {
                using (var batch = Game.BeginPrimitiveBatch(true, DrawLayers.Editor, BlendModes.Alpha)) {
                    foreach (var poly in _Highlight)
                        this.DrawPolygon(batch, poly, new Color(XnaColor.Blue, opacity * 0.25f), new Color(XnaColor.Blue, opacity));
                }
            }

            this.SetStatus("", "");

            DrawCrosshair(pos);
        }

        public void Draw (GameTime gameTime) {
            // Queued objects are rebuilt before any drawing, so this frame draws their new runtime
            // state. The queue is then emptied, so each object is rebuilt once.
            foreach (var ob in this.ObjectsToRecreate)
                Game.RuntimeLevel.Recreate(ob);
            this.ObjectsToRecreate.Clear();

            var mousePos = GetMousePosition(true);

            // Modes without a case here draw no overlay.
            switch (ActiveMode) {
                case Mode.Tiles:
                    DrawTileMode(mousePos);
                    break;
                case Mode.Geometry:
                    DrawGeometryMode(mousePos);
                    break;
                case Mode.Entities:
                    DrawEntityMode(mousePos);
                    break;
                case Mode.Nodes:
                    DrawNodeMode(mousePos);
                    break;
                case Mode.Regions:
                    DrawRegionMode(mousePos);
                    break;
            }

            var geom = Game.RuntimeLevel.Geometry;
            var gridPoint = geom.GetIndexFromPoint(new Vector2(mousePos.X, mousePos.Y));

            // Coordinates are padded to three digits, e.g. (7, 42) becomes "007, 042, " followed
            // by the grid index.
            this.HTMLSend("setCursorPos($0)", new object[] { String.Format("{0:000}, {1:000}, {2}", mousePos.X, mousePos.Y, gridPoint) });

            HTMLWindow.Cleanup();

            if (HTMLWindow.Texture != null) {
                // The HTML pieces go one layer above the editor overlays. The increasing SortKey
                // keeps them in render-list order within the batch.
                using (var batch = Game.BeginBitmapBatch(false, DrawLayers.Editor + 1, BlendModes.Alpha)) {
                    int i = 0;
                    foreach (var kvp in HTMLWindow.RenderList) {
                        var call = new BitmapDrawCall(
                            kvp.Key, kvp.Value.ToVec2()
                        );
                        call.SortKey = i++;
                        batch.Add(call);
                    }
                }
            }
        }

        public int DrawOrder {
            get { return 999; }
        }

        public event EventHandler DrawOrderChanged;

        public bool Visible {
            get {
                return _Visible;
            }
            set {
                // VisibleChanged is raised on every assignment, even when the value is the same.
                _Visible = value;

                if (VisibleChanged != null)
                    VisibleChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler VisibleChanged;

        IntPtr IWin32Window.Handle {
            get {
                // Windows Forms treats the editor as a window owner through the game window's
                // handle.
                return Game.Window.Handle;
            }
        }

        public bool Enabled {
            get { return true; }
        }

        public event EventHandler EnabledChanged;

        protected void UpdateClipboardState () {
            // Reports the number of selected objects to the HTML panel every frame.
            this.HTMLSend("setNumObjectsSelected($0)", new object[] { this.HighlightedObjects.Count });
        }

        public void Update (GameTime gameTime) {
            if (!Visible)
                return;

            if (HTMLWindow == null)
                return;

            this.UpdateClipboardState();

            // The wheel is only forwarded while the cursor was last found over HTML chrome. Each
            // notch's delta is scaled by the system scroll amount.
            if ((Game.InputControls.MouseWheelDelta != 0) && (_MouseOverHTML)) {
                HTMLWindow.MouseWheel(0, Game.InputControls.MouseWheelDelta * SystemInformation.MouseWheelScrollDelta);
            }

            var mousePos = GetMousePosition(false);
            var gridPos = GetMousePosition(true);

            // Drag-painting runs only in tile mode, with the button held, a press already begun, a
            // real tile type (not "Select") chosen, and at least one tile already placed.
            if ((ActiveMode == Mode.Tiles) &&
                Game.InputControls.LeftMouse.State &&
                _MousePressed &&
                SelectedTileType != "Select" && 
                _LastPlacedTile != null
            ) {
                POINT pt = new POINT();
                pt.X = System.Windows.Forms.Cursor.Position.X;
                pt.Y = System.Windows.Forms.Cursor.Position.Y;
                // The window under the cursor is looked up, so painting stops while another window
                // covers the game.
                var windowHandle = WindowFromPoint(pt);

                // Not nudged: a nudge would slide the position off the tile just placed and
                // paint a second one beside it at once.
                gridPos = SelectTilePosition(gridPos, ActiveTilesetName, SelectedTileType, null, false);

                // A new tile is placed only on the game window, outside the palette, outside the
                // last placed tile's rect, and where nothing obstructs it.
                if (
                    (windowHandle == Game.Window.Handle) &&
                    (!_PaletteBounds.Contains(mousePos)) &&
                    (!_LastPlacedTile.GetRect(Game).Contains(gridPos)) &&
                    !CheckTileObstruction(gridPos, ActiveTilesetName, SelectedTileType, null, -1)
                )
                    PlaceTile(gridPos, SelectedTileType);
            }

            // HTML hit testing runs only when the mouse moves. Its background task sets
            // _MouseOverHTML when it completes, so wheel routing uses the latest finished result,
            // which may be from an earlier frame.
            if (mousePos != _LastMousePos) {
                _LastMousePos = mousePos;
                HTMLWindow.MouseMoved(mousePos.X, mousePos.Y);
                var f = Game.Scheduler.Start(GetHTMLChromeAt(mousePos.X, mousePos.Y), TaskExecutionPolicy.RunAsBackgroundTask);
                f.RegisterOnComplete(
                    (f_) => { _MouseOverHTML = f_.Result != null; }
                );
            }

            // The browser library is pumped every visible frame with an HTML window, after the
            // input has been forwarded.
            BerkeliumSharp.Update();
        }

        public int UpdateOrder {
            get { return 999; }
        }

        public event EventHandler UpdateOrderChanged;
    }
}
