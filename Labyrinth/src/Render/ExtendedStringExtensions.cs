/*
 * Lays out and draws strings built from text, space, tab, image and line break items. Measure
 * walks the items once to record each line's width and height. Draw walks them again, using those
 * heights to place and vertically center items and wrapping text that runs past the right edge.
 * Images with an alignment leave the flow: they take no space on a line and are drawn against the
 * left or right edge of the bounds, which narrows the area left for text. GetLength gives a count
 * over the items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using LabyrinthModel;
using Microsoft.Xna.Framework.Graphics;
using Squared.Game;

namespace Labyrinth.Render
{
    public static class ExtendedStringExtensions
    {
        /// <summary>
        /// Packs the game's image lookup and text measurer so measuring and drawing use the same
        /// sources.
        /// </summary>
        public static TextDrawContext GetDrawContext(Game game)
        {
            return new TextDrawContext(game._GetTextImage, game._MeasureText);
        }

        public static MeasuredString Measure(this ExtendedString text, Game game, TextDrawParams drawParams)
        {
            return Measure(text, GetDrawContext(game), drawParams);
        }

        /// <summary>
        /// Builds one LineSizes entry per line, so there is one entry per LineBreak plus one.
        /// TotalSize is the widest line by the summed line heights. For example, "ab", LineBreak, "c"
        /// with heights 10 and 12 gives LineSizes [(w_ab, 10), (w_c, 12)] and a TotalSize.Y of 22.
        /// </summary>
        public static MeasuredString Measure(this ExtendedString text, TextDrawContext drawContext, TextDrawParams drawParams)
        {
            var result = MeasuredString.New();
            var lineOffset = Vector2.Zero;
            var totalSize = Vector2.Zero;
            var lineHeight = (float)0;

            result.DrawContext = drawContext;
            result.DrawParams = drawParams;
            
            var getImage = drawContext.GetImage;
            var measureText = drawContext.MeasureText;
            // A missing scale defaults to 1, so a null TextScale leaves text at its measured size.
            var imageScale = drawParams.ImageScale.GetValueOrDefault(1.0f);
            var textScale = drawParams.TextScale.GetValueOrDefault(1.0f);

            foreach (var item in text.Items)
            {
                var measured = Vector2.Zero;
                switch (item.Type)
                {
                    case ExtendedStringItemType.Text:
                        measured = measureText(item.Text) * textScale;
                        lineHeight = Math.Max(lineHeight, measured.Y);
                        break;
                    case ExtendedStringItemType.Image:
                        // An image item may list several images; it takes the largest size found
                        // on each axis and skips keys with no image. With images 16x8 and 10x12
                        // the item measures 16x12.
                        foreach (var imageKey in item.Images)
                        {
                            var img = getImage(imageKey);
                            if (img == null)
                                continue;

                            var sz = img.Size.ToVec2() * imageScale;
                            measured.X = Math.Max(measured.X, sz.X);
                            measured.Y = Math.Max(measured.Y, sz.Y);
                        }

                        // Aligned images are drawn at the edges rather than in the line, so they
                        // add neither width nor height.
                        if (item.Alignment != null)
                            measured = Vector2.Zero;

                        lineHeight = Math.Max(lineHeight, measured.Y);
                        break;
                    case ExtendedStringItemType.LineBreak:
                        result.LineSizes.Add(new Vector2(lineOffset.X, lineHeight));
                        lineOffset.X = 0;
                        lineOffset.Y += lineHeight;
                        lineHeight = 0;
                        break;
                    case ExtendedStringItemType.Space:
                        measured = measureText(" ") * textScale;
                        lineHeight = Math.Max(lineHeight, measured.Y);
                        break;
                    case ExtendedStringItemType.Tab:
                        // A tab is measured as four spaces, the same string Draw uses.
                        measured = measureText("    ") * textScale;
                        lineHeight = Math.Max(lineHeight, measured.Y);
                        break;
                }

                // LineBreak leaves measured at zero, so the reset line width stays 0.
                lineOffset.X += measured.X;

                // X keeps the widest line so far; Y only tracks the top of the current line, and
                // the last line's height is added after the loop.
                totalSize.X = Math.Max(totalSize.X, lineOffset.X);
                totalSize.Y = Math.Max(totalSize.Y, lineOffset.Y);
            }

            // The last line has no trailing LineBreak, so its height and size are added here. This
            // also means LineSizes is never empty.
            totalSize.Y += lineHeight;
            result.LineSizes.Add(new Vector2(lineOffset.X, lineHeight));
            result.TotalSize = totalSize;
            return result;
        }

        public static void Draw(
            this ExtendedString text, Vector2 topLeft, StringBatch stringBatch,
            BitmapBatch bitmapBatch, TextDrawContext drawContext, TextDrawParams drawParams
        )
        {
            // Bounds span exactly the measured size at topLeft, and with no clip given, images are
            // cropped to those bounds. The measurement is disposed once drawing finishes.
            using (var measured = text.Measure(drawContext, drawParams))
                text.Draw(new Bounds(topLeft, topLeft + measured.TotalSize), null, stringBatch, bitmapBatch, measured);
        }

        /// <summary>
        /// measured must come from this same text, because each LineBreak reads the next LineSizes
        /// entry. The first pass narrows the text area by the edge images, and the second pass lays
        /// items out.
        /// </summary>
        public static void Draw(this ExtendedString text, Bounds bounds, Bounds? clipBounds, StringBatch stringBatch, BitmapBatch bitmapBatch, MeasuredString measured)
        {
            // Returns when there is no first-line height to start from.
            if (measured.LineSizes.Count < 1)
                return;

            var lineOffset = Vector2.Zero;
            var lineHeight = measured.LineSizes[0].Y;
            float leftWidth = 0, rightWidth = 0;
            var multiplyColor = measured.DrawParams.MultiplyColor;
            // The shadow color is black with the multiply color's alpha, so shadows fade along
            // with the text; images use the premultiplied form of the multiply color.
            var blackWithAlpha = new Color((byte)0, (byte)0, (byte)0, multiplyColor.A);
            var premultiplied = multiplyColor.Premultiply();
            var textScale = measured.DrawParams.TextScale.GetValueOrDefault(1.0f);
            var imageScale = measured.DrawParams.ImageScale.GetValueOrDefault(1.0f);
            var getImage = measured.DrawContext.GetImage;
            
            // Only image items with an alignment reach the switch. Each adds its widest image to
            // the left or right total, and any other alignment value adds nothing.
            foreach (var item in text.Items)
            {
                if (item.Type != ExtendedStringItemType.Image)
                    continue;

                if (item.Alignment == null)
                    continue;

                float width = 0;
                foreach (var imageKey in item.Images) {
                    var imageRef = getImage(imageKey);
                    if (imageRef != null)
                        width = Math.Max(width, imageRef.Size.X * imageScale);
                }

                switch (item.Alignment)
                {
                    case "left":
                        leftWidth += width;
                        break;
                    case "right":
                        rightWidth += width;
                        break;
                }
            }

            // Text is laid out inside bounds less the edge images: bounds 0..200 with a 24-wide
            // left image and a 16-wide right one leave 24..184.
            var textBounds = bounds;
            textBounds.TopLeft.X += leftWidth;
            textBounds.BottomRight.X -= rightWidth;

            // Without a clip, images are cropped to the full bounds, edge images included.
            var clip = clipBounds ?? bounds;

            int lineIndex = 0;

            foreach (var item in text.Items)
            {
                var itemSize = Vector2.Zero;
                switch (item.Type)
                {
                    case ExtendedStringItemType.Text:
                    case ExtendedStringItemType.Tab:
                    case ExtendedStringItemType.Space:
                        string itemText = " ";
                        if (item.Type == ExtendedStringItemType.Text)
                            itemText = item.Text;
                        else if (item.Type == ExtendedStringItemType.Tab)
                            itemText = "    ";

                        var call = new StringDrawCall(
                            itemText, lineOffset + textBounds.TopLeft, blackWithAlpha, textScale
                        );
                        itemSize = stringBatch.Measure(ref call);

                        // Centers the item vertically in the current line: a 12-high item on a
                        // 20-high line moves down 4.
                        var nudge = new Vector2(0, (lineHeight - itemSize.Y) * 0.5f);

                        call.Position += nudge;

                        // Wrapping does not advance lineIndex, so later LineBreak items still line
                        // up with their LineSizes entries.
                        if (call.Position.X + itemSize.X > textBounds.BottomRight.X)
                        {
                            lineOffset.X = 0;
                            lineOffset.Y += lineHeight;
                            // lineIndex is unchanged here, so the wrapped line reuses the height
                            // of the line it wrapped from.
                            lineHeight = measured.LineSizes[lineIndex].Y;
                            call.Position = lineOffset + textBounds.TopLeft + nudge;
                        }

                        // The black copy one pixel down and right is the shadow; the second copy
                        // at the original position uses the multiply color.
                        call.Position += Vector2.One;
                        stringBatch.Add(call);

                        call.Position -= Vector2.One;
                        call.Color = multiplyColor;

                        stringBatch.Add(call);
                        break;
                    case ExtendedStringItemType.Image:
                        var sortKey = 0;
                        var alignment = item.Alignment;
                        // Unaligned images start at the current pen position. Left and right ones
                        // are placed against the outer bounds, not textBounds, and centered
                        // vertically over the whole bounds.
                        var pos = lineOffset + textBounds.TopLeft;
                        
                        foreach (var imageKey in item.Images)
                        {
                            var imageRef = getImage(imageKey);
                            if (imageRef == null)
                                continue;

                            var sz = imageRef.Size.ToVec2() * imageScale;
                            itemSize.X = Math.Max(itemSize.X, sz.X);
                            itemSize.Y = Math.Max(itemSize.Y, sz.Y);

                            switch (alignment)
                            {
                                case "left":
                                    pos = new Vector2(bounds.TopLeft.X, bounds.TopLeft.Y + (bounds.Size.Y - sz.Y) * 0.5f);
                                    break;
                                case "right":
                                    pos = new Vector2(bounds.BottomRight.X - sz.X, bounds.TopLeft.Y + (bounds.Size.Y - sz.Y) * 0.5f);
                                    break;
                            }

                            // SortKey counts up within the item, giving each image its listed
                            // position as sort key; an image is added only when Crop against clip
                            // returns true.
                            var bitmapCall = new BitmapDrawCall(imageRef.Texture, pos.Round(), imageRef.TextureRegion) {
                                ScaleF = imageScale,
                                MultiplyColor = premultiplied,
                                SortKey = sortKey++
                            };
                            if (bitmapCall.Crop(clip))
                                bitmapBatch.Add(ref bitmapCall);
                        }

                        if (item.Text != null)
                        {
                            var labelCall = new StringDrawCall(item.Text, Vector2.Zero, blackWithAlpha);
                            var size = stringBatch.Measure(ref labelCall);
                            // The label is centered over the item's largest image size, measured
                            // from the pen position.
                            labelCall.Position = lineOffset + ((itemSize - size) * 0.5f) + textBounds.TopLeft;
                            stringBatch.Add(ref labelCall);
                        }

                        // Aligned images are reset to zero size so the pen does not advance,
                        // matching how Measure counts them.
                        if (alignment != null)
                            itemSize = Vector2.Zero;

                        break;
                    case ExtendedStringItemType.LineBreak:
                        lineOffset.X = 0;
                        lineOffset.Y += lineHeight;
                        // Pre-increment moves to the next line's entry. Measure always leaves one
                        // entry more than there are LineBreaks.
                        lineHeight = measured.LineSizes[++lineIndex].Y;
                        break;
                }
                
                // For a wrapped text item, the pen ends just past that item on the new line.
                lineOffset.X += itemSize.X;
            }
        }

        /// <summary>
        /// Counts text characters, 1 per image item and 2 per LineBreak. Space and Tab count 0.
        /// For example, "ab", image, LineBreak, "c" gives 6.
        /// </summary>
        public static int GetLength(this ExtendedString text)
        {
            var result = 0;
            foreach (var item in text.Items) {
                switch (item.Type) {
                    case ExtendedStringItemType.Text:
                        result += item.Text.Length;
                        break;
                    case ExtendedStringItemType.Image:
                        result += 1;
                        break;
                    case ExtendedStringItemType.LineBreak:
                        result += 2;
                        break;
                }
            }
            return result;
        }
    }
}
