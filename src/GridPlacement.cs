/*
 * Scene-independent arithmetic for laying out copies of a build piece in a grid: GridVector and
 * GridBasis carry the two axes, and GridLayout clamps counts, maps an index to a cell, picks a
 * centre offset and chooses spacing.
 */
using System;
using UnityEngine;

namespace ValheimBuildCamera
{
    // Plain vector for indexed build-grid cells, usable without a scene.
    internal struct GridVector
    {
        internal float X, Y, Z;
        internal GridVector(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    internal struct GridBasis
    {
        // Across is the column axis and Along the row axis.
        internal GridVector Across, Along;
        internal string Label, RowLabel;
        internal GridBasis(GridVector across, GridVector along, string label, string rowLabel)
        {
            Across = across; Along = along; Label = label; RowLabel = rowLabel;
        }
    }

    internal static class GridLayout
    {
        internal const int MaximumSide = 10;

        /// <summary>
        /// Keeps a side count within 1..MaximumSide, e.g. 0 becomes 1 and 25 becomes 10.
        /// </summary>
        internal static int ClampCount(int value)
        {
            return Math.Max(1, Math.Min(MaximumSide, value));
        }

        /// <summary>
        /// Centre index of a clamped row, e.g. 4 gives 1.5, so offsets run from -1.5 to 1.5.
        /// </summary>
        internal static float Middle(int count)
        {
            return (ClampCount(count) - 1) * 0.5f;
        }

        // Near zero, keep the previous sign so the layout does not flip.
        internal static int WidthSign(float screenRightDot, int previous)
        {
            // Values within ±0.015 keep the previous sign; a previous value of 0 counts as
            // positive.
            if (screenRightDot > 0.015f) return 1;
            if (screenRightDot < -0.015f) return -1;
            return previous >= 0 ? 1 : -1;
        }

        /// <summary>
        /// Row-major after clamping the width: index 13 with width 4 gives column 1, row 3, and a
        /// width of 0 acts as 1.
        /// </summary>
        internal static void Cell(int index, int width, out int column, out int row)
        {
            width = ClampCount(width);
            column = index % width;
            row = index / width;
        }

        /// <summary>
        /// Prefers a snap extent above 0.05, otherwise the mesh extent. Invalid or tiny results
        /// become 1, and the result is kept within 0.05..50, e.g. snap 0.02 with mesh 80 gives 50.
        /// </summary>
        internal static float Spacing(float snapExtent, float meshExtent)
        {
            float spacing = snapExtent > 0.05f ? snapExtent : meshExtent;
            if (float.IsNaN(spacing) || float.IsInfinity(spacing) || spacing < 0.05f) spacing = 1f;
            return Math.Max(0.05f, Math.Min(50f, spacing));
        }
    }
}
