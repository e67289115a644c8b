/*
 * Lays out items in one vertical column, stacked top to bottom with no gaps. A caller-supplied
 * function gives each item's size, called once per item visited in enumeration order. GetTotalSize
 * returns the widest width and summed height. HitTest finds the item under a point measured from
 * the column's top-left, and GetVisibleItems yields items whose placed rectangles cross a region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Labyrinth
{
    public static class ListHelper
    {
        public struct Item<T>
        {
            public Rectangle Rectangle;
            public T Value;
        }

        public static Point GetTotalSize<T>(IEnumerable<T> items, Func<T, Point> computeItemSize)
        {
            var result = new Point();
            foreach (var item in items)
            {
                var size = computeItemSize(item);

                // Sizes (30,10) and (50,20) give a total of (50,30).
                result.X = Math.Max(result.X, size.X);
                result.Y += size.Y;
            }
            return result;
        }

        public static bool HitTest<T>(Point point, IEnumerable<T> items, Func<T, Point> computeItemSize, ref T result)
        {
            var totalSize = new Point();
            foreach (var item in items)
            {
                var size = computeItemSize(item);
                // Each rectangle is only as wide as its own item, so a point beside a narrow item
                // misses it even within the column's total width.
                var rect = new Rectangle(0, totalSize.Y, size.X, size.Y);

                if (rect.Contains(point))
                {
                    result = item;
                    return true;
                }

                totalSize.Y += size.Y;
            }
            return false;
        }

        public static IEnumerable<Item<T>> GetVisibleItems<T>(Rectangle region, Point scrollOffset,
            IEnumerable<T> items, Func<T, Point> computeItemSize)
        {
            // Only scrollOffset.Y matters; it is added to region.Y. With 20-high items, region Y 0
            // and height 40, and offset -30, the first item spans -30 to -10 and is skipped, while
            // the second and third are yielded.
            var totalSize = scrollOffset;

            // The iterator is lazy and walks every item on each enumeration, even past the bottom
            // of the region.
            foreach (var item in items)
            {
                var size = computeItemSize(item);
                var rect = new Rectangle(region.X, region.Y + totalSize.Y, size.X, size.Y);

                if (rect.Intersects(region))
                    yield return new Item<T> { Value = item, Rectangle = rect };

                totalSize.Y += size.Y;
            }
        }
    }
}
