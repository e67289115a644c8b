/*
 * Moves a horizontal or vertical scroll bar by a signed delta and clamps the result to the range a
 * user can actually reach.
 */
using System.Windows.Forms;

namespace Labyrinth
{
    public static class EditorExtensionMethods
    {
        public static void ScrollValue(this HScrollBar scrollbar, int delta)
        {
            int newValue = scrollbar.Value + delta;
            // The top reachable value is Maximum + 1 - LargeChange; with Maximum 100 and
            // LargeChange 10, a value of 95 scrolled by 20 clamps to 91.
            var maxValue = scrollbar.Maximum + 1 - scrollbar.LargeChange;

            if (newValue < scrollbar.Minimum)
                newValue = scrollbar.Minimum;
            if (newValue > maxValue)
                newValue = maxValue;

            scrollbar.Value = newValue;
        }

        public static void ScrollValue(this VScrollBar scrollbar, int delta)
        {
            int newValue = scrollbar.Value + delta;
            var maxValue = scrollbar.Maximum + 1 - scrollbar.LargeChange;

            if (newValue < scrollbar.Minimum)
                newValue = scrollbar.Minimum;
            if (newValue > maxValue)
                newValue = maxValue;

            scrollbar.Value = newValue;
        }
    }
}
