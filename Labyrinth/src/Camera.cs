/*
 * Holds the camera's viewport state; UpdateBounds sets Bounds to the world rectangle the viewport
 * covers, which shrinks as Zoom grows, so a 1280x720 rect at Zoom 2 covers 640x360.
 */
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;

namespace Labyrinth {
    public partial class Camera {
        public Rectangle ViewportRect;
        public Vector2 ViewportPosition;
        public float Zoom = 1.0f;

        public Vector2 ListenerPosition;
        public Bounds Bounds;

        LevelCameraRegion LastRegion, CurrentRegion;

        internal void UpdateBounds () {
            Bounds.TopLeft = ViewportPosition;
            Bounds.BottomRight = ViewportPosition + ViewportSize;
        }

        private Vector2 ViewportSize {
            get {
                return new Vector2(ViewportRect.Width / Zoom, ViewportRect.Height / Zoom);
            }
        }
    }
}
