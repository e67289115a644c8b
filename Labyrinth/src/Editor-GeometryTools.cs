/*
 * Mouse-driven placement tools for the editor, each written as an iterator that yields a
 * WaitForNextStep between steps so it can run across many frames. Drag tools record the start
 * point, hold a mouse capture on both buttons and, on every step, replace a single preview object
 * through SetIncompleteGeometry with a piece spanning the start point and the current cursor. When
 * the capture completes they clear the preview and hand the final piece to AddGeometry. Spike
 * strips and one-way platforms add a second capture that picks a direction. Hinged doors, cranks
 * and switches are committed at once from one point.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Squared.Util;
using XnaInput = Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Squared.Task;
using Squared.Game;

namespace Labyrinth {
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window {
        /// <summary>
        /// Drag tool for fluid: the start corner stays fixed and the opposite corner follows the
        /// cursor until the capture completes.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawFluid() {
            // Read once before the loop, so this point stays the fixed corner for the whole drag
            // and for the committed piece.
            var a = GetMousePosition(true);

            // The using block disposes the capture as soon as it reports Completed, before the
            // piece is committed.
            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    // The preview is rebuilt from both raw points every step, so each corner goes
                    // through SnapToGrid on its own.
                    SetIncompleteGeometry(LevelFluid.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            // The preview is cleared before the commit, so the incomplete piece and the finished
            // one are never shown together.
            SetIncompleteGeometry(null);

            // The cursor is read again after the capture ends, so the end corner is the position
            // at release, not the last previewed one.
            Point finalPoint = GetMousePosition(true);
            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(finalPoint.ToVec2());
            // Rejects a drag whose corners snap to the same point: if both land on (0,0), the
            // difference is (0,0), its length is 0 and nothing is added.
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelFluid.FromPair(x1, x2), true);
            }
        }

        /// <summary>
        /// Same two-corner drag as DrawFluid, but it builds falling fluid.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawFallingFluid() {
            var a = GetMousePosition(true);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    SetIncompleteGeometry(LevelFallingFluid.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            SetIncompleteGeometry(null);

            Point finalPoint = GetMousePosition(true);
            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(finalPoint.ToVec2());
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelFallingFluid.FromPair(x1, x2), true);
            }
        }

        /// <summary>
        /// Same start-corner, live-preview and commit sequence as DrawFluid, building a moving
        /// platform from the two snapped corners.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawMovingPlatform() {
            var a = GetMousePosition(true);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    SetIncompleteGeometry(LevelMovingPlatform.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            SetIncompleteGeometry(null);

            Point finalPoint = GetMousePosition(true);
            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(finalPoint.ToVec2());
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelMovingPlatform.FromPair(x1, x2), true);
            }
        }

        /// <summary>
        /// Same drag sequence again, producing a retractable door spanning the two snapped corners.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawRetractableDoor() {
            var a = GetMousePosition(true);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    SetIncompleteGeometry(LevelRetractableDoor.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            SetIncompleteGeometry(null);

            Point finalPoint = GetMousePosition(true);
            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(finalPoint.ToVec2());
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelRetractableDoor.FromPair(x1, x2), true);
            }
        }

        /// <summary>
        /// One-point tool: there is no capture loop, so the door is added from the point under the
        /// cursor when the tool starts.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawHingedDoor() {
            var a = GetMousePosition(true);
            var anchor = SnapToGrid(a.ToVec2());

            AddGeometry(new LevelHingedDoor() {
                Anchor = anchor
            }, true);

            // Ends the iterator without yielding, so the tool finishes within the step in which it
            // starts.
            yield break;
        }

        /// <summary>
        /// Places a LevelSwitch at the snapped click point.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawSwitch() {
            var a = GetMousePosition(true);
            var anchor = SnapToGrid(a.ToVec2());

            AddGeometry(new LevelSwitch() {
                Anchor = anchor
            }, true);

            yield break;
        }

        /// <summary>
        /// Same single-point pattern as DrawHingedDoor, placing a crank at the snapped cursor
        /// position.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawCrank() {
            var a = GetMousePosition(true);
            var anchor = SnapToGrid(a.ToVec2());

            AddGeometry(new LevelCrank()
            {
                Anchor = anchor
            }, true);

            yield break;
        }

        /// <summary>
        /// Drag tool for pressure plates; the end point is read before the preview is cleared,
        /// which gives the same result as the other drag tools.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawPressurePlate() {
            var a = GetMousePosition(true);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    SetIncompleteGeometry(LevelPressurePlate.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            var p3 = GetMousePosition(true);

            SetIncompleteGeometry(null);

            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(p3.ToVec2());
            if ((x2 - x1).Length() > 0) {
                // Snaps both raw points again instead of reusing x1 and x2; the arguments are
                // identical to those values.
                AddGeometry(LevelPressurePlate.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p3.ToVec2())), true);
            }
        }

        /// <summary>
        /// Two-capture tool: the first capture sets the strip's extent, the second sets its
        /// direction from where the cursor is relative to that extent.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawSpikeStrip() {
            var a = GetMousePosition(true);
            // Starts at zero, so if every PickDirection call throws, the strip is committed with a
            // zero direction.
            var lastDrawnDirection = Vector2.Zero;

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    // During the first capture no direction exists yet, so null is passed.
                    SetIncompleteGeometry(LevelSpikeStrip.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2()), null));
                    yield return new WaitForNextStep();
                }
            }

            // Second phase
            var p1 = GetMousePosition(true);

            // The extent is fixed at p1 from here on; only the direction changes during this
            // capture.
            using (var f2 = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f2.Completed) {
                    var p2 = GetMousePosition(true);

                    try {
                        // The empty catch keeps the previous direction when PickDirection throws,
                        // so the preview keeps the last valid choice.
                        lastDrawnDirection = PickDirection(a, p1, p2);
                    } catch {
                    }

                    SetIncompleteGeometry(LevelSpikeStrip.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p1.ToVec2()), lastDrawnDirection));
                    yield return new WaitForNextStep();
                }
            }

            // The cursor position at the end of the second capture decides the final direction.
            var p3 = GetMousePosition(true);

            SetIncompleteGeometry(null);

            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(p1.ToVec2());

            try {
                // Recomputed from the release point; if this throws, the last direction from the
                // preview loop is used.
                lastDrawnDirection = PickDirection(a, p1, p3);
            } catch {
            }

            // Only the extent decides whether anything is added; a zero direction does not stop
            // the commit.
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelSpikeStrip.FromPair(x1, x2, lastDrawnDirection), true);
            }
        }

        /// <summary>
        /// Same two-phase pattern as DrawSpikeStrip, but the direction is passed as a "{x, y}"
        /// string. PickDirection is not guarded here, so an exception ends the tool.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawOneWayPlatform() {
            // Left unassigned here because every path that reads it assigns it first through
            // PickDirection.
            var a = GetMousePosition(true);
            Vector2 lastDrawnDirection;

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    // The first capture previews the shape with the fixed direction string "{0,
                    // 0}".
                    SetIncompleteGeometry(LevelOneWayRectangle.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2()), "{0, 0}"));
                    yield return new WaitForNextStep();
                }
            }

            // Second phase
            var p1 = GetMousePosition(true);

            using (var f2 = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f2.Completed) {
                    var p2 = GetMousePosition(true);

                    lastDrawnDirection = PickDirection(a, p1, p2);

                    // The doubled braces print literal braces, so a direction with X = 1 and Y = 0
                    // gives the string "{1, 0}".
                    SetIncompleteGeometry(LevelOneWayRectangle.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p1.ToVec2()), string.Format("{{{0}, {1}}}", lastDrawnDirection.X, lastDrawnDirection.Y)));
                    yield return new WaitForNextStep();
                }
            }

            var p3 = GetMousePosition(true);

            SetIncompleteGeometry(null);

            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(p1.ToVec2());
            // Computed before the length check, so it runs even when the piece is then rejected.
            lastDrawnDirection = PickDirection(a, p1, p3);
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelOneWayRectangle.FromPair(x1, x2, string.Format("{{{0}, {1}}}", lastDrawnDirection.X, lastDrawnDirection.Y)), true);
            }
        }

        /// <summary>
        /// Same drag sequence as DrawPressurePlate, reading the release point before clearing the
        /// preview and committing a pivot platform from the two snapped corners.
        /// </summary>
        System.Collections.Generic.IEnumerator<object> DrawPivotPlatform() {
            var a = GetMousePosition(true);

            using (var f = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!f.Completed) {
                    var p = GetMousePosition(true);

                    SetIncompleteGeometry(LevelPivotPlatform.FromPair(SnapToGrid(a.ToVec2()), SnapToGrid(p.ToVec2())));
                    yield return new WaitForNextStep();
                }
            }

            Point finalPoint = GetMousePosition(true);

            SetIncompleteGeometry(null);

            var x1 = SnapToGrid(a.ToVec2());
            var x2 = SnapToGrid(finalPoint.ToVec2());
            if ((x2 - x1).Length() > 0) {
                AddGeometry(LevelPivotPlatform.FromPair(x1, x2), true);
            }
        }
    }
}
