/*
 * Holds the editor's interop structs, mouse enums and editing modes. It also holds two coroutines
 * that build a triangle or a curve from three mouse clicks. Each coroutine takes its first point
 * from the cursor at start. It then waits through two mouse captures and yields WaitForNextStep
 * every frame, redrawing a preview with SetIncompleteGeometry. When both captures end, it clears
 * the preview, snaps the three points to the grid, and adds the shape only if the three points are
 * distinct.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;
using Microsoft.Xna.Framework.Input;
using LabyrinthModel;
using Labyrinth.Render;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Zip;
using Squared;
using Squared.Game;
using Squared.Util;
using Squared.Task;
using System.Collections.Generic;

using System.Windows.Forms;

namespace Labyrinth
{
    public partial class Editor : IGameComponent, IDrawable, Microsoft.Xna.Framework.IUpdateable, IWin32Window
    {
        /// <summary>
        /// A pair of ints in declaration order for native interop.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// A fixed field layout for native thread-info queries; its rectangle is held as four
        /// private ints.
        /// </summary>
        private struct GUITHREADINFO
        {
            public int cbSize;
            public uint flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            private int RectLeft, RectTop, RectRight, RectBottom;
        }

        /// <summary>
        /// Bits that can be combined; All is the union of the three buttons, 0x1 | 0x2 | 0x4.
        /// </summary>
        [Flags]
        public enum MouseButtons
        {
            Left   = 0x1,
            Middle = 0x2,
            Right  = 0x4,

            All    = 0x7
        }

        /// <summary>
        /// Bit flags that can be combined, such as a button-down flag together with ABSOLUTE.
        /// </summary>
        [Flags]
        public enum MouseEventFlags : uint
        {
            LEFTDOWN   = 0x00000002,
            LEFTUP     = 0x00000004,
            MIDDLEDOWN = 0x00000020,
            MIDDLEUP   = 0x00000040,
            MOVE       = 0x00000001,
            ABSOLUTE   = 0x00008000,
            RIGHTDOWN  = 0x00000008,
            RIGHTUP    = 0x00000010
        }

        public enum Mode {
            Tiles,
            Geometry,
            Entities,
            Nodes,
            Regions,
        }

        private IEnumerator<object> InteractivelyCreateTriangle () {
            var initial = GetMousePosition(true);

            // Either button completes the capture. During this first phase the preview is a
            // degenerate triangle with its second and third corners both at the cursor.
            using (var waitLMB = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!waitLMB.Completed) {
                    var current = GetMousePosition(true);

                    SetIncompleteGeometry(
                        LevelTriangle.FromTriplet(
                            SnapToGrid(initial.ToVec2()), SnapToGrid(current.ToVec2()), SnapToGrid(current.ToVec2())
                        )
                    );

                    yield return new WaitForNextStep();
                }
            }

            // Read once the first capture completes, this becomes the fixed second corner for the
            // next phase.
            var secondPointChosen = GetMousePosition(true);

            using (var waitLMB = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!waitLMB.Completed) {
                    var current = GetMousePosition(true);

                    SetIncompleteGeometry(
                        LevelTriangle.FromTriplet(
                            SnapToGrid(initial.ToVec2()), SnapToGrid(secondPointChosen.ToVec2()), SnapToGrid(current.ToVec2())
                        )
                    );

                    yield return new WaitForNextStep();
                }
            }

            SetIncompleteGeometry(null);

            var lastPointChosen = GetMousePosition(true);

            var firstVec   = SnapToGrid(initial.ToVec2());
            var secondVec  = SnapToGrid(secondPointChosen.ToVec2());
            var finalVec   = SnapToGrid(lastPointChosen.ToVec2());

            // All three pairwise distances must be non-zero after snapping. For example, if the
            // first two clicks snap to the same grid point, nothing is added.
            if ((secondVec - firstVec).Length() > 0)
            if ((finalVec - firstVec).Length() > 0)
            if ((finalVec - secondVec).Length() > 0) { 
                AddGeometry(
                    LevelTriangle.FromTriplet(
                        firstVec, secondVec, finalVec
                    ), true
                );
            }
        }

        private IEnumerator<object> InteractivelyCreateCurve () {
            var initial = GetMousePosition(true);

            // The option is a percentage: "10" becomes a step of 0.1. A non-numeric value makes
            // float.Parse throw.
            var stepSizeStr = GetOption("subdivision", "10") as string;
            var stepSize = float.Parse(stepSizeStr) / 100f;

            var type = GetOption("curveType", "Convex") as string;
            // Only the exact string "Concave" selects concave; any other value builds a convex
            // curve.
            var concave = (type == "Concave");

            using (var waitLMB = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!waitLMB.Completed) {
                    var current = GetMousePosition(true);

                    SetIncompleteGeometry(
                        LevelCurve.FromTriplet(
                            SnapToGrid(initial.ToVec2()), SnapToGrid(current.ToVec2()), SnapToGrid(current.ToVec2()), stepSize, concave
                        )
                    );

                    yield return new WaitForNextStep();
                }
            }

            var secondPointChosen = GetMousePosition(true);

            // The same two-phase capture as the triangle, but the preview is a curve built with
            // the chosen step and concavity.
            using (var waitLMB = CaptureMouse(MouseButtons.Left | MouseButtons.Right)) {
                while (!waitLMB.Completed) {
                    var current = GetMousePosition(true);

                    SetIncompleteGeometry(
                        LevelCurve.FromTriplet(
                            SnapToGrid(initial.ToVec2()), SnapToGrid(secondPointChosen.ToVec2()), SnapToGrid(current.ToVec2()), stepSize, concave
                        )
                    );

                    yield return new WaitForNextStep();
                }
            }

            var lastPointChosen = GetMousePosition(true);

            SetIncompleteGeometry(null);

            var firstVec   = SnapToGrid(initial.ToVec2());
            var secondVec  = SnapToGrid(secondPointChosen.ToVec2());
            var finalVec   = SnapToGrid(lastPointChosen.ToVec2());

            // Like the triangle, a curve is added only when its three snapped points differ
            // pairwise.
            if ((secondVec - firstVec).Length() > 0)
            if ((finalVec - firstVec).Length() > 0)
            if ((finalVec - secondVec).Length() > 0) { 
                AddGeometry(
                    LevelCurve.FromTriplet(
                        firstVec, secondVec, finalVec, stepSize, concave
                    ), true
                );
            }
        }
    }
}
