/*
 * Supplies the editor's camera position, floored to whole pixels, and gives it full weight only
 * while the editor is visible.
 */
using System;
using Microsoft.Xna.Framework;

namespace Labyrinth
{
    public class EditorCameraController : ICameraController
    {
        public Editor Editor;
        public Vector2 Position;

        public Vector2 GetCameraPosition(float screenWidth, float screenHeight)
        {
            // Snap camera position to pixels to prevent filtering jerkiness
            return new Vector2((float)Math.Floor(Position.X), (float)Math.Floor(Position.Y));
        }

        public float GetWeight()
        {
            if (!Editor.Visible)
                return 0;
            else
                return 1;
        }
    }
}
