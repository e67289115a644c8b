/*
 * Keeps the camera inside the camera region that holds its viewport center. A newly entered
 * region's limits ease in over a fixed tick span, and the previous region's limits ease out over
 * the span after that. UpdateConstraints blends the limits, shifts ViewportPosition to fit, sets
 * ListenerPosition from the unrounded center, then rounds the position and rebuilds Bounds. The
 * camera also acts as an audio emitter at ListenerPosition with zero velocity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Squared.Game;
using Squared.Util;
using Labyrinth.Framework;

namespace Labyrinth {
    public partial class Camera : IAudioListener, IAudioEmitter {
        public void UpdateConstraints (RuntimeLevel runtimeLevel) {
            var level = runtimeLevel.Level;

            UpdateBounds();
            var vpb = Bounds;

            float minX = Bounds.TopLeft.X;
            float minY = Bounds.TopLeft.Y;
            float maxX = Bounds.BottomRight.X;
            float maxY = Bounds.BottomRight.Y;
            var now = Time.Ticks;
            const float lerpTicks = 4000000.0f;

            foreach (var region in level.Regions.Values) {
                var cr = region as LevelCameraRegion;

                // When several regions hold the center, the last one visited becomes current.
                if ((cr != null) && region.Bounds.Contains(vpb.Center)) {
                    if (cr != CurrentRegion) {
                        if (CurrentRegion == null) {
                            // Never enter the game focused on a camera region
                            cr.LastActive = 0;
                        } else if (cr != LastRegion) {
                            cr.LastActive = now;
                        }

                        LastRegion = CurrentRegion;
                    }

                    CurrentRegion = cr;
                }
            }

            if (CurrentRegion != null) {
                // Example: 2,000,000 ticks after entry gives 0.5, which is squared below to 0.25;
                // with LastActive 0 the ratio is far above 1 and clamps to full weight.
                float crWeight = ((now - CurrentRegion.LastActive) / lerpTicks);
                if (LastRegion == null)
                    crWeight = 1.0f;

                float currentWeight = crWeight.Clamp(0, 1);
                currentWeight *= currentWeight;

                {
                    var cr = CurrentRegion;
                    // Taking the larger edge means a region can only pull edges inward; an unset
                    // limit returns the current edge and changes nothing.
                    minX = minX.Lerp(Math.Max(cr.MinX.GetValueOrDefault(minX), minX), currentWeight);
                    minY = minY.Lerp(Math.Max(cr.MinY.GetValueOrDefault(minY), minY), currentWeight);
                    maxX = maxX.Lerp(Math.Min(cr.MaxX.GetValueOrDefault(maxX), maxX), currentWeight);
                    maxY = maxY.Lerp(Math.Min(cr.MaxY.GetValueOrDefault(maxY), maxY), currentWeight);
                }

                if (LastRegion != null) {
                    // Stays 1 until crWeight reaches 1, then falls to 0 at crWeight 2; for
                    // example, crWeight 1.5 gives 0.5.
                    var lastWeight = 1.0f - (crWeight - 1.0f).Clamp(0, 1);

                    {
                        var cr = LastRegion;
                        minX = minX.Lerp(Math.Max(cr.MinX.GetValueOrDefault(minX), minX), lastWeight);
                        minY = minY.Lerp(Math.Max(cr.MinY.GetValueOrDefault(minY), minY), lastWeight);
                        maxX = maxX.Lerp(Math.Min(cr.MaxX.GetValueOrDefault(maxX), maxX), lastWeight);
                        maxY = maxY.Lerp(Math.Min(cr.MaxY.GetValueOrDefault(maxY), maxY), lastWeight);
                    }

                    if (lastWeight <= 0)
                        LastRegion = null;
                }

                Bounds.TopLeft = new Vector2(minX, minY);
                Bounds.BottomRight = new Vector2(maxX, maxY);

                // The viewport size is fixed, so the camera moves by however far each edge was
                // pushed.
                ViewportPosition += (Bounds.TopLeft - vpb.TopLeft);
                ViewportPosition += (Bounds.BottomRight - vpb.BottomRight);
            }

            ListenerPosition = ViewportPosition + (ViewportSize * 0.5f);

            ViewportPosition = ViewportPosition.Round();

            UpdateBounds();
        }

        public void Reset () {
            // The next region entered then gets LastActive 0 and applies at full weight at once.
            LastRegion = CurrentRegion = null;
        }

        Vector2 IAudioEmitter.Position { get { return ListenerPosition; } }
        Vector2 IAudioEmitter.Velocity { get { return Vector2.Zero; } }
        int IAudioEmitter.Facing { get { return 0; } }
    }
}
