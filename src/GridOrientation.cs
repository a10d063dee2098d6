/*
 * Picks a two-vector GridBasis for a piece from its lowercased name, its size on each axis, its
 * mesh extents and its snap points. Name keywords are checked first in a fixed priority: floor,
 * upright, then roof cap. Snap-point geometry then measures a rise along X and Z to detect stairs,
 * roofs and inclines, and mesh or size proportions settle the remaining cases between Ground and
 * Wall.
 */
using System;
using System.Collections.Generic;

namespace ValheimBuildCamera
{
    // Resolves physical piece shape and installation side from native candidates.
    internal static class GridOrientation
    {
        internal static GridBasis Ground(float x, float z)
        {
            return new GridBasis(new GridVector(x, 0, 0), new GridVector(0, 0, z), "Ground", "Depth");
        }

        /// <summary>
        /// Uses the longer horizontal extent, X on ties, as the horizontal vector paired with the
        /// vertical one.
        /// </summary>
        internal static GridBasis Wall(float x, float y, float z)
        {
            return new GridBasis(
                x >= z ? new GridVector(x, 0, 0) : new GridVector(0, 0, z),
                new GridVector(0, y, 0),
                "Upright",
                "Height");
        }

        private static bool Has(string name, params string[] words)
        {
            foreach (var candidate in words)
            {
                // A plain substring match, so a keyword also matches inside longer words.
                if (name.Contains(candidate)) return true;
            }

            return false;
        }

        internal static GridBasis Resolve(
            string name,
            float x,
            float y,
            float z,
            float meshX,
            float meshY,
            float meshZ,
            IList<GridVector> snaps,
            bool groundOnly,
            bool wallOnly)
        {
            name = (name ?? "").ToLowerInvariant();
            bool isFloor = Has(name, "floor", "flooring", "paving", "platform");
            bool isOpening = Has(name, "stair", "ladder", "ramp", "steps");
            bool isUpright = Has(name, "wall", "fence", "gate", "door", "window", "divider", "railing");
            bool isRoof = Has(name, "roof", "shingle");
            bool isPole = Has(name, "beam", "pole", "pillar", "column", "post", "log");

            // Order matters: a floor name wins unless it also names an opening, and an upright
            // name only beats a roof name when it contains "wall".
            if (isFloor && !isOpening) return Ground(x, z);
            if (isUpright && !isOpening && (!isRoof || Has(name, "wall"))) return Wall(x, y, z);
            // A roof apex can straddle top and gable points. Its horizontal cap
            // is the ground brush; the sloped shell remains independent.
            if (isRoof && Has(name, "ridge", "roof_top", "rooftop", "corner")) return Ground(x, z);

            float rx = EdgeRise(snaps, true), rz = EdgeRise(snaps, false);
            // A rise counts only if it exceeds 0.05 and is more than 8% of the axis size. Example:
            // x = 2 with rx = 1 gives 0.5, an incline, while rx = 0.1 gives 0.05 and does not
            // count.
            bool riseX = Math.Abs(rx) > 0.05f && Math.Abs(rx) / Math.Max(0.05f, x) > 0.08f;
            bool riseZ = Math.Abs(rz) > 0.05f && Math.Abs(rz) / Math.Max(0.05f, z) > 0.08f;
            bool incline = riseX || riseZ;
            if (isOpening || isRoof || (isPole && incline) || (!groundOnly && !wallOnly && IsSlopedPlane(snaps, rx, rz, x, z)))
            {
                // With an incline, the axis with the larger rise wins, X on ties; without one, a
                // pole runs along X only when X is longer.
                bool alongX = incline ? (riseX && (!riseZ || Math.Abs(rx) >= Math.Abs(rz))) : (isPole && x > z);
                float run = alongX ? x : z, rise = alongX ? rx : rz, thickness = alongX ? meshX : meshZ;
                // An opening that is thin along its run compared with its mesh height, and shows
                // no measured rise, becomes upright.
                if (isOpening && thickness < meshY * 0.12f && !incline) return Wall(x, y, z);
                if (Math.Abs(rise) < 0.05f)
                {
                    // With no measured rise, a name containing "26" sets the rise to half the run,
                    // "45" to the full run, and otherwise the piece height is used.
                    float ratio = Has(name, "26") ? .5f : (Has(name, "45") ? 1f : 0);
                    rise = ratio > 0 ? run * ratio : y;
                }
                float direction = rise < 0 ? -1 : 1;
                // The first vector spans the axis across the slope and the second climbs along it,
                // pointing toward negative run when the measured rise was negative.
                return new GridBasis(
                    alongX ? new GridVector(0, 0, z) : new GridVector(x, 0, 0),
                    alongX ? new GridVector(direction * run, Math.Abs(rise), 0) : new GridVector(0, Math.Abs(rise), direction * run),
                    isOpening ? "Stairs" : (isRoof ? "Roof slope" : "Incline"),
                    "Length");
            }
            if (groundOnly) return Ground(x, z);
            if (wallOnly) return Wall(x, y, z);
            // Poles taller than 1.5 times their larger horizontal size stand upright, and the mesh
            // test then makes tall, narrow shapes upright too.
            if (isPole && y > Math.Max(x, z) * 1.5f) return Wall(x, y, z);
            if (meshY > Math.Min(meshX, meshZ) * 2f && Math.Min(meshX, meshZ) < Math.Max(meshX, meshZ) * .45f)
                return Wall(x, y, z);
            return Ground(x, z);
        }

        // Signed height difference between the far and near edges along one
        // axis; a floor is approximately zero.
        private static float EdgeRise(IList<GridVector> points, bool axisX)
        {
            if (points == null || points.Count < 2) return 0;
            float first = float.MaxValue, last = float.MinValue;
            foreach (var vector in points)
            {
                float value = axisX ? vector.X : vector.Z;
                first = Math.Min(first, value);
                last = Math.Max(last, value);
            }

            // Points within 1.5% of the span, and at least 0.01, of either end are averaged.
            // Example: snaps at x 0, y 0 and x 2, y 1 give a rise of 1 - 0 = 1; a span under 0.05
            // returns 0.
            float span = last - first, tolerance = Math.Max(.01f, span * .015f);
            float low = 0, high = 0; int lowCount = 0, highCount = 0;
            foreach (var vector in points)
            {
                float value = axisX ? vector.X : vector.Z;
                if (value <= first + tolerance) { low += vector.Y; lowCount++; }
                if (value >= last - tolerance) { high += vector.Y; highCount++; }
            }

            return highCount > 0 && lowCount > 0 && span >= .05f ? high / highCount - low / lowCount : 0;
        }

        // Detects a real slope when three or more points lie close to one
        // inclined plane.
        private static bool IsSlopedPlane(IList<GridVector> points, float rx, float rz, float x, float z)
        {
            if (points == null || points.Count < 3 || Math.Max(Math.Abs(rx), Math.Abs(rz)) < 0.15f) return false;
            float sx = rx / Math.Max(.05f, x), sz = rz / Math.Max(.05f, z);
            float low = float.MaxValue, high = float.MinValue;
            foreach (var vector in points)
            {
                // Subtracting the plane through the origin with slopes sx and sz leaves residuals,
                // and only their spread is tested, so any height offset is allowed; the spread
                // must stay under 8% of the larger rise, and at least 0.05.
                float residual = vector.Y - vector.X * sx - vector.Z * sz;
                low = Math.Min(low, residual); high = Math.Max(high, residual);
            }

            return high - low < Math.Max(.05f, Math.Max(Math.Abs(rx), Math.Abs(rz)) * .08f);
        }
    }
}
