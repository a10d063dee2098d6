/*
 * Chooses a rectangle for a scaled hint box in a y-up space near the left of a safe area, keeping
 * a scaled gap from the safe edges and from every toolbar slot. PlaceHint tries three kinds of
 * position in order: hung a fixed distance under the safe top and pushed below any upper-half slot
 * in its column, then above each slot in list order, then at the bottom of the safe area.
 */
using System;
using System.Collections.Generic;

namespace ValheimBuildCamera
{
    // Places the hint box inside the safe area without overlapping toolbar slots.
    internal static class GridHudLayout
    {
        internal struct Box
        {
            internal float X, Y, W, H;
            internal float Right { get { return X + W; } }
            internal float Top { get { return Y + H; } }
            internal Box(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }
            internal bool Overlaps(Box other)
            {
                return X < other.Right && Right > other.X && Y < other.Top && Top > other.Y;
            }
        }

        internal static bool PlaceHint(
            Box safe,
            float scale,
            float width,
            float height,
            IList<Box> toolbar,
            out Box result)
        {
            // Example at scale 1 with a 40-high hint and a safe area with Y 0 and H 1080: the top
            // starts at 1080 - 286 = 794, so the first box spans 754 to 794; taller hints start
            // 180 below the top.
            float gap = 16 * scale, hintWidth = width * scale, hintHeight = height * scale;
            float x = safe.X + 20 * scale, cap = safe.Y + safe.H * .5f;
            float y = safe.Top - (height <= 40 ? 286 : 180) * scale;

            // Placement remains adaptive around fixed launchers, but launcher
            // anchors never retreat: hints yield to static toolbar furniture.
            foreach (var slot in toolbar)
            {
                // Only slots whose top lies above the safe area's midline and that overlap the
                // hint's columns, widened by the gap, push the hint down.
                if (slot.Top > cap && slot.X < x + hintWidth + gap && slot.Right > x - gap)
                    y = Math.Min(y, slot.Y - gap);
            }

            result = new Box(x, y - hintHeight, hintWidth, hintHeight);
            if (Fits(result, safe, toolbar, gap)) return true;

            foreach (var slot in toolbar)
            {
                var candidate = new Box(x, slot.Top + gap, hintWidth, hintHeight);
                if (Fits(candidate, safe, toolbar, gap))
                {
                    result = candidate;
                    return true;
                }
            }

            result = new Box(x, safe.Y + gap, hintWidth, hintHeight);
            // The fallback box is returned even when it does not fit, and false tells the caller
            // so.
            return Fits(result, safe, toolbar, gap);
        }

        private static bool Fits(Box box, Box safe, IList<Box> toolbar, float gap)
        {
            // Overlaps uses strict comparisons, so a box that exactly touches a reservation edge
            // still fits.
            if (box.X < safe.X + gap || box.Right > safe.Right - gap || box.Y < safe.Y + gap || box.Top > safe.Top - gap)
                return false;
            foreach (var slot in toolbar)
            {
                var reservation = new Box(slot.X - gap, slot.Y - gap, slot.W + 2 * gap, slot.H + 2 * gap);
                if (box.Overlaps(reservation)) return false;
            }

            return true;
        }
    }
}
