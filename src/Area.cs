/*
 * Parses text of named rectangles and circles into a map keyed by name, ignoring case, and tests
 * whether an X/Z point lies inside a shape. Parse splits the text into entries, checks each one,
 * and records a message in problems for each rejected entry instead of throwing, so one bad entry
 * leaves the others usable. Shapes are flat footprints: Contains never looks at a height.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ChestAPI
{
    public sealed class Area
    {
        public string Name;
        public string Kind;          // "rect" or "circle"
        public double MinX, MinZ, MaxX, MaxZ;   // rect
        public double X, Z, Radius;             // circle

        /// <summary>
        /// The circle test compares squared distance with squared radius, so no square root is
        /// needed. Both tests include the edge. Example: centre (0,0), radius 5, point (3,4) gives
        /// 9+16=25 &lt;= 25, so the point is inside. Any Kind other than "circle" is tested as a
        /// rectangle.
        /// </summary>
        public bool Contains(double x, double z)
        {
            if (Kind == "circle")
            {
                double dx = x - X, dz = z - Z;
                return dx * dx + dz * dz <= Radius * Radius;
            }
            return x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;
        }
    }

    public static class AreaParser
    {
        // "Base:rect:1000,1000,1800,1800;Camp:circle:5000,-3000,300"
        public static Dictionary<string, Area> Parse(string text, out List<string> problems)
        {
            problems = new List<string>();
            // Names ignore case, so "base" and "Base" are one area. A later entry with the same
            // name replaces the earlier one, because the entries below are stored through the
            // indexer.
            var areas = new Dictionary<string, Area>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(text)) return areas;

            foreach (var raw in text.Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var entry = raw.Trim();
                if (entry.Length == 0) continue;

                // Splits into at most three parts: name, kind, and the whole number list.
                var fields = entry.Split(new[] { ':' }, 3);
                if (fields.Length != 3 || fields[0].Trim().Length == 0)
                {
                    problems.Add("'" + entry + "': expected name:rect:minX,minZ,maxX,maxZ or name:circle:x,z,radius");
                    continue;
                }
                var name = fields[0].Trim();
                var kind = fields[1].Trim().ToLowerInvariant();
                var nums = new List<double>();
                bool ok = true;
                foreach (var s in fields[2].Split(','))
                {
                    double v;
                    if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v)) nums.Add(v);
                    else ok = false;
                }
                // A single unreadable number rejects the whole entry.
                if (!ok) { problems.Add("'" + entry + "': coordinates must be numbers"); continue; }

                // Min and Max put the corners in order, so "1800,1800,1000,1000" gives the same
                // rectangle as "1000,1000,1800,1800". A circle needs a positive radius. A wrong
                // count or an unknown kind is reported.
                if (kind == "rect" && nums.Count == 4)
                    areas[name] = new Area
                    {
                        Name = name, Kind = "rect",
                        MinX = Math.Min(nums[0], nums[2]), MaxX = Math.Max(nums[0], nums[2]),
                        MinZ = Math.Min(nums[1], nums[3]), MaxZ = Math.Max(nums[1], nums[3]),
                    };
                else if (kind == "circle" && nums.Count == 3 && nums[2] > 0)
                    areas[name] = new Area { Name = name, Kind = "circle", X = nums[0], Z = nums[1], Radius = nums[2] };
                else
                    problems.Add("'" + entry + "': expected rect with 4 numbers or circle with 3 numbers and a positive radius");
            }
            return areas;
        }
    }
}
