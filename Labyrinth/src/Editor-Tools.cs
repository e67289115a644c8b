/*
 * Implements the editor's mouse-driven tools as iterator tasks that the Squared.Task scheduler
 * steps once per frame. Each tool captures the left and right mouse buttons. While the capture is
 * active, it polls the grid-space mouse position every step and updates a preview: either the
 * `_Highlight` polygons or the incomplete geometry. When the capture completes, it reads the
 * position once more and commits: a selection, node connections, a region or a piece of geometry.
 * `GetHTMLChromeAt` instead registers a one-off callback with the HTML overlay, sends it a hit
 * test and waits on a future for the reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Game;
using Squared.Task;
using Squared.Util;
using Squared.Util.Bind;
using Color = Microsoft.Xna.Framework.Graphics.Color;
using Keys = Microsoft.Xna.Framework.Input.Keys;
using System.Collections;
using System.Windows.Forms;

namespace Labyrinth {
    public partial class Editor : Microsoft.Xna.Framework.IGameComponent, Microsoft.Xna.Framework.IDrawable, Microsoft.Xna.Framework.IUpdateable, System.Windows.Forms.IWin32Window {
        /// <summary>
        /// Selects by dragging a rectangle. `getItems` returns the items inside an area and
        /// `getBaseObject` maps each item to the key stored in `HighlightedObjects`. With Shift or
        /// Alt held, the earlier highlight is kept; Alt also stores false instead of true for the
        /// items covered.
        /// </summary>
        private IEnumerator<object> SelectObjectRegion<T, U> (Func<Bounds, IEnumerable<T>> getItems, Func<T, U> getBaseObject, float margin = 8) {
            Point start = GetMousePosition(true);
            Point end;
            // The highlight is copied before the drag so that every move rebuilds the selection
            // from this starting set instead of piling up the results of earlier moves.
            var oldHighlight = HighlightedObjects.Keys.ToArray();

            Action<Point, Point> handleMouseMove = (a, b) => {
                // The highlight is cleared on every move, so items that a shrinking rectangle no
                // longer covers lose their highlight.
                HighlightedObjects.Clear();
                if (IsShiftHeld() || IsAltHeld()) {
                    foreach (var o in oldHighlight)
                        HighlightedObjects.Add(o, true);
                }

                var area = new Bounds(a.ToVec2(), b.ToVec2());
                // The hit area is grown by `margin` on both axes (8 by default), so even a click
                // with no drag has a non-empty area to test.
                area = area.Expand(margin, margin);
                _Highlight = new[] {
                    new DrawablePolygon(
                        new Vector2[] { area.TopLeft, area.TopRight, area.BottomRight, area.BottomLeft }
                    )
                };

                // The indexer overwrites entries, so under Alt a kept item that falls inside the
                // area flips from true to false, and several items with the same base object share
                // one entry.
                foreach (var item in getItems (area)) 
                    HighlightedObjects[getBaseObject (item)] = !IsAltHeld();

                RefreshObjectProperties();
            };

            // The loop yields one `WaitForNextStep` per frame until the capture reports completion
            // on button release.
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    handleMouseMove(start, end);
                    yield return new WaitForNextStep();
                }
            }

            // One last pass with the release position makes sure the selection matches where the
            // drag ended. Only the preview polygon is cleared afterwards; the highlighted objects
            // stay as the selection.
            end = GetMousePosition(true);
            handleMouseMove(start, end);
            _Highlight = null;
        }

        /// <summary>
        /// Works like the generic version, but it tests every object in `ActiveLayer` against an
        /// integer rectangle built from the two drag points, with no margin.
        /// </summary>
        private IEnumerator<object> SelectObjectRegion () {
            Point start = GetMousePosition(true);
            Point end = default(Point);
            var oldHighlight = HighlightedObjects.Keys.ToArray();

            Action<Point, Point> handleMouseMove = (a, b) => {
                HighlightedObjects.Clear();
                if (IsShiftHeld() || IsAltHeld()) {
                    foreach (var o in oldHighlight)
                        HighlightedObjects.Add(o, true);
                }

                // The rectangle is normalised for drags up or to the left. For example, with
                // a=(50,40) and b=(20,60) the width is -30, so a.X becomes 20 and the width 30.
                int width = b.X - a.X, height = b.Y - a.Y;
                if (width < 0) {
                    a.X += width;
                    width = -width;
                }
                if (height < 0) {
                    a.Y += height;
                    height = -height;
                }

                var bounds = new Rectangle(a.X, a.Y, width, height);
                _Highlight = new[] {
                    new DrawablePolygon(
                        new Vector2[] { a.ToVec2(), new Vector2(a.X + width, a.Y), new Vector2(a.X + width, a.Y + height), new Vector2(a.X, a.Y + height) }
                    )
                };

                for (int i = 0; i < ActiveLayer.Count; i++) {
                    var o = ActiveLayer[i];
                    if (o.GetRect(Game).Intersects(bounds)) {
                        HighlightedObjects[o] = !IsAltHeld();
                    }
                }

                RefreshObjectProperties();
            };

            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    handleMouseMove(start, end);
                    yield return new WaitForNextStep();
                }
            }

            end = GetMousePosition(true);
            handleMouseMove(start, end);
            _Highlight = null;
        }

        /// <summary>
        /// Connects nodes by dragging. The sources are the highlighted nodes, or only the node
        /// under the cursor if the drag starts on one.
        /// </summary>
        private IEnumerator<object> SelectNodeTarget () {
            var sourceNodes = HighlightedNodes.ToList();

            var hoverNode = FindNode(GetMousePosition(true));
            if (hoverNode != null) {
                sourceNodes.Clear();
                sourceNodes.Add(hoverNode);
            }

            Action<Point> handleMouseMove = (pos) => {
                // The preview is reset first, so moving off every node removes the lines.
                _Highlight = null;
                var node = FindNode(pos);
                if (node == null)
                    return;

                var lines = new List<DrawablePolygon>();
                foreach (var sourceNode in sourceNodes) {
                    lines.Add(new DrawablePolygon(
                        new[] { sourceNode.Anchor, node.Anchor }
                    ));
                }
                _Highlight = lines.ToArray();
            };

            Point mouse;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    mouse = GetMousePosition(true);
                    handleMouseMove(mouse);
                    yield return new WaitForNextStep();
                }
            }

            mouse = GetMousePosition(true);
            // Connections are added only if the button is released over a node; otherwise the drag
            // changes nothing.
            var selectedNode = FindNode(mouse);
            if (selectedNode != null) {
                foreach (var sourceNode in sourceNodes)
                    sourceNode.AddConnection(selectedNode);
            }

            _Highlight = null;
        }

        /// <summary>
        /// Draws a grid-snapped preview rectangle and, on release, creates a region of the type
        /// named by `regionType`.
        /// </summary>
        private IEnumerator<object> AddRegionTool (string regionType) {
            var start = GetMousePosition(true);
            Point end;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    SetIncompleteGeometry(LevelRectangle.FromPair(SnapToGrid(start.ToVec2()), SnapToGrid(end.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }
            // The preview geometry is removed before the result is committed, whether or not
            // anything gets added.
            SetIncompleteGeometry(null);

            end = GetMousePosition(true);
            var a = SnapToGrid(start.ToVec2());
            var b = SnapToGrid(end.ToVec2());
            // Nothing is added when both snapped corners land on the same point, for example a
            // tiny drag that snaps back to its start.
            if ((b - a).Length() > 0) {
                LevelRegion region = null;
                // Only "Camera", "Trigger" and "Reunion" are recognised; any other string leaves
                // `region` null, so no region is added.
                switch (regionType) {
                    case "Camera":
                        region = new LevelCameraRegion { Bounds = new Bounds(a, b) };
                        break;
                    case "Trigger":
                        region = new LevelTriggerRegion { Bounds = new Bounds(a, b) };
                        break;
                    case "Reunion":
                        region = new LevelReunionRegion { Bounds = new Bounds(a, b) };
                        break;
                }

                if (region != null)
                    AddRegion(region, true);
            }
        }

        /// <summary>
        /// Follows the same drag, snap and commit steps as the region tool, but adds a
        /// `LevelRectangle` to the level geometry.
        /// </summary>
        private IEnumerator<object> AddTileTool () {
            var start = GetMousePosition(true);
            Point end;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    SetIncompleteGeometry(LevelRectangle.FromPair(SnapToGrid(start.ToVec2()), SnapToGrid(end.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }
            SetIncompleteGeometry(null);

            end = GetMousePosition(true);
            var a = SnapToGrid(start.ToVec2());
            var b = SnapToGrid(end.ToVec2());
            if ((b - a).Length() > 0) {
                AddGeometry(LevelRectangle.FromPair(a, b), true);
            }
        }

        /// <summary>
        /// Same flow as the tile tool, with a `LevelClingPlate` used for both the preview and the
        /// committed geometry.
        /// </summary>
        private IEnumerator<object> AddClingplateTool () {
            var start = GetMousePosition(true);
            Point end;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    SetIncompleteGeometry(LevelClingPlate.FromPair(SnapToGrid(start.ToVec2()), SnapToGrid(end.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }
            SetIncompleteGeometry(null);

            end = GetMousePosition(true);
            var a = SnapToGrid(start.ToVec2());
            var b = SnapToGrid(end.ToVec2());
            if ((b - a).Length() > 0) {
                AddGeometry(LevelClingPlate.FromPair(a, b), true);
            }
        }

        /// <summary>
        /// Same flow as the tile tool, producing a `LevelMask`.
        /// </summary>
        private IEnumerator<object> AddMaskTool () {
            var start = GetMousePosition(true);
            Point end;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    SetIncompleteGeometry(LevelMask.FromPair(SnapToGrid(start.ToVec2()), SnapToGrid(end.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }
            SetIncompleteGeometry(null);

            end = GetMousePosition(true);
            var a = SnapToGrid(start.ToVec2());
            var b = SnapToGrid(end.ToVec2());
            if ((b - a).Length() > 0) {
                AddGeometry(LevelMask.FromPair(a, b), true);
            }
        }

        /// <summary>
        /// Same flow as the tile tool, producing a `LevelGradientMask`.
        /// </summary>
        private IEnumerator<object> AddGradientMaskTool () {
            var start = GetMousePosition(true);
            Point end;
            using (var mf = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!mf.Completed) {
                    end = GetMousePosition(true);
                    SetIncompleteGeometry(LevelGradientMask.FromPair(SnapToGrid(start.ToVec2()), SnapToGrid(end.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }
            SetIncompleteGeometry(null);

            end = GetMousePosition(true);
            var a = SnapToGrid(start.ToVec2());
            var b = SnapToGrid(end.ToVec2());
            if ((b - a).Length() > 0) {
                AddGeometry(LevelGradientMask.FromPair(a, b), true);
            }
        }

        /// <summary>
        /// Asks the HTML overlay which element lies at (x, y). The result is null when there is no
        /// overlay, when the point is outside `_HTMLBounds`, or when the hit is the page
        /// background; otherwise it is the element's id.
        /// </summary>
        private IEnumerator<object> GetHTMLChromeAt (int x, int y) {
            if (HTMLWindow == null)
                yield return new Result(null);

            if (!_HTMLBounds.Contains(x, y))
                yield return new Result(null);

            var result = new Future<string[]>();
            Action<string[]> cb = _result => result.SetResult(_result, null);
            // An increasing counter gives every hit test its own callback name, so replies to
            // overlapping requests reach the right future.
            var callbackName = String.Format("__hittest_{0}__", _NextCallbackId++);
            HTMLWindow.ChromeSend.Register(callbackName, cb);

            // The callback name is passed to the page so that its `hitTest` answer comes back
            // through the registered callback and completes `result`.
            HTMLSend("hitTest($0, $1, $2)", x, y, callbackName);

            // The task suspends here until the page calls back with a tag name and id.
            yield return result;

            // The overlay can be closed while the task waits, so it is checked again before the
            // callback is unregistered.
            if (HTMLWindow == null)
                yield return new Result(null);

            HTMLWindow.ChromeSend.Unregister(callbackName);

            var tagName = result.Result[0].ToLower();
            var id = result.Result[1];

            // A hit on body, html or container means no chrome element is under the point, so the
            // result is null.
            switch (tagName) {
                case "body":
                case "html":
                case "container":
                    yield return new Result(null);
                    yield break;
            }

            // A hit element with no id gives an empty string, which keeps it distinct from the
            // null returned when nothing was hit.
            yield return new Result(id ?? "");
        }
    }
}
