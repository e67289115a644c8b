/*
 * Draws a strip along the longer axis of a bounds: a begin cap, an end cap and a repeating middle
 * tile filling the body between them. The first overload forwards to the second with a white tint.
 * The second scales every piece to the strip's short side and queues both caps. It then lays
 * middle sections from a scrolled starting point, cropping each to the body, and stops at the
 * first section that crops away entirely.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;
using Squared.Util;
using Labyrinth.Render;
using LabyrinthModel;

namespace Labyrinth {
    public static class GeometryRenderingExtensions {
        public static void DrawCappedBitmapStrip (
            this BitmapBatch batch, Bounds bounds, Bounds? clipBounds,
            TileInfo beginTile, TileInfo midTile, TileInfo endTile, 
            float scroll, ITimeProvider timeProvider
        ) {
            DrawCappedBitmapStrip(
                batch, bounds, clipBounds, beginTile, midTile, endTile, 
                scroll, timeProvider, Color.White
            );
        }

        public static void DrawCappedBitmapStrip (
            this BitmapBatch batch, Bounds bounds, Bounds? clipBounds,
            TileInfo beginTile, TileInfo midTile, TileInfo endTile, 
            float scroll, ITimeProvider timeProvider,
            Color color
        ) {
            // The strip's width is the short side, e.g. bounds 40x200 give 40 and a vertical
            // strip; the middle tile is stretched on each axis to a 40x40 square.
            var stripWidth = Math.Min(bounds.Size.X, bounds.Size.Y);

            var midScale = new Vector2(
                stripWidth / (float)midTile.Rectangle.Width,
                stripWidth / (float)midTile.Rectangle.Height
            );

            // Caps scale uniformly by their longer side so they never exceed the strip width, e.g.
            // a 20x10 cap with width 40 scales by 2.
            var beginScale = stripWidth / (float)Math.Max(beginTile.Rectangle.Width, beginTile.Rectangle.Height);
            var endScale = stripWidth / (float)Math.Max(endTile.Rectangle.Width, endTile.Rectangle.Height);

            var axis = Vector2.Zero;

            // Equal sides fall to the vertical axis.
            if (bounds.Size.X > bounds.Size.Y) {
                axis.X = 1.0f;
            } else {
                axis.Y = 1.0f;
            }

            // The body starts where the begin cap ends, and the end cap starts at the bounds' far
            // edge minus its own scaled length.
            var stripBeginEdge = bounds.TopLeft + beginTile.Size * beginScale * axis;
            var stripEndEdge = bounds.TopLeft + bounds.Size * axis - endTile.Size * endScale * axis;

            // The body keeps the full cross size and loses both scaled cap lengths along the axis.
            Bounds bodyBounds = new Bounds(
                stripBeginEdge, stripBeginEdge + bounds.Size - ((beginTile.Size * beginScale) + (endTile.Size * endScale)) * axis
            );
            batch.Add(new BitmapDrawCall(
                beginTile.Texture, bounds.TopLeft,
                beginTile.GetBounds(0, timeProvider),
                color, beginScale
            ));
            batch.Add(new BitmapDrawCall(
                endTile.Texture, stripEndEdge,
                endTile.GetBounds(0, timeProvider),
                color, endScale
            ));

            // Clipping to the visible region applies only while the strip is not scrolling; with
            // no overlap the body is skipped, but the caps are already queued.
            if (clipBounds.HasValue && (scroll == 0)) {
                var completeSection = Bounds.FromIntersection(bodyBounds, clipBounds.Value);
                if (completeSection == null)
                    return;

                bodyBounds = completeSection.Value;
            }

            // Wraps scroll into [0, stripWidth): with width 40, scroll -50 becomes -10 after the
            // remainder, then +40 gives 30.
            scroll = scroll % stripWidth;
            if (scroll < 0) {
                scroll += (float)Math.Ceiling(Math.Abs(scroll) / stripWidth) * stripWidth;
            }

            // The first section starts up to one tile before the body edge; Crop trims the part
            // that falls outside. Sections wholly before a clipped body are skipped.
            var sectionTopLeft = stripBeginEdge - axis * scroll;
            var sectionSize = axis * stripWidth;
            // E.g. a clipped body starting 130 units past the first section with width 40 skips
            // floor(3.25) = 3 sections.
            var skippedSections = (float)Math.Floor(Vector2.Dot(bodyBounds.TopLeft - sectionTopLeft, axis) / stripWidth);
            if (skippedSections > 0)
                sectionTopLeft += sectionSize * skippedSections;

            var midBounds = midTile.GetBounds(0, timeProvider);
            var dc = new BitmapDrawCall(
                midTile.Texture, sectionTopLeft,
                midBounds,
                color, midScale
            );

            // The loop ends only when Crop reports that a section lies wholly outside the body.
            while (true) {
                // Position and region are reset on every pass because Crop trims them in place.
                dc.Position = sectionTopLeft;
                dc.TextureRegion = midBounds;
                if (!dc.Crop(bodyBounds))
                    return;
                batch.Add(dc);

                sectionTopLeft += sectionSize;
            }
        }
    }
}
