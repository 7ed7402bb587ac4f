/*
 * Builds a chest filter from a URL query and tests chests against it. Parse rejects unknown keys,
 * unreadable numbers or booleans, unknown player names or areas, a partial circle and inverted
 * ranges; it returns null and sets error on the first problem. Matches requires every criterion
 * that was set to hold, and a null field means no restriction. Apply runs Matches over a list.
 * Parse needs the area map and the player names to resolve names into areas and owner ids.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace ChestAPI
{
    public sealed class ChestFilter
    {
        public bool PlayerOnly;
        /// <summary>
        /// For these sets, null means no restriction. List never returns an empty set.
        /// </summary>
        public HashSet<long> OwnerIds;
        public HashSet<string> Prefabs;
        public HashSet<string> ExcludePrefabs;
        public HashSet<string> Biomes;
        public HashSet<string> Items;
        public List<Area> NamedAreas;
        public Area Circle;
        public double? MinX, MaxX, MinZ, MaxZ, MinY, MaxY;
        public bool? Loaded;
        public bool IncludeItems = true;

        // Every parameter the filter understands; an unknown one is reported rather than ignored, so a
        // typo cannot silently widen the results to "everything".
        private static readonly string[] CommonParams =
        {
            "owner", "prefab", "excludePrefab", "biome", "area", "minX", "maxX", "minZ", "maxZ", "minY", "maxY",
            "x", "z", "radius", "loaded", "item", "includeItems",
        };

        // extraParams lets other endpoints accept the same filter style plus their own parameters.
        public static ChestFilter Parse(NameValueCollection query, bool playerOnly,
            IDictionary<string, Area> areas, PlayerNames names, string[] extraParams, out string error)
        {
            error = null;
            // Parameter names are accepted without regard to case. Null keys are skipped rather
            // than reported.
            var allowed = new HashSet<string>(CommonParams.Concat(extraParams ?? new string[0]), StringComparer.OrdinalIgnoreCase);
            foreach (var key in query.AllKeys)
            {
                if (key != null && !allowed.Contains(key))
                {
                    error = "Unknown parameter '" + key + "'.";
                    return null;
                }
            }

            var f = new ChestFilter { PlayerOnly = playerOnly };
            f.Prefabs = List(query, "prefab");
            f.ExcludePrefabs = List(query, "excludePrefab");
            f.Biomes = List(query, "biome");
            f.Items = List(query, "item");

            var owners = List(query, "owner");
            if (owners != null)
            {
                f.OwnerIds = new HashSet<long>();
                // A numeric token is taken as an id. Any other token is looked up as a name, and
                // every id carrying that name is added.
                foreach (var token in owners)
                {
                    long id;
                    if (long.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        f.OwnerIds.Add(id);
                    else
                    {
                        // A display name: chests carry only the numeric id, so look it up in the known names.
                        var matched = names == null ? new List<long>() : names.FindIds(token);
                        // With no names available, any non-numeric owner is reported as unknown.
                        if (matched.Count == 0)
                        {
                            error = "Unknown player '" + token + "'. Use a player id, or see /api/players for known names.";
                            return null;
                        }
                        foreach (var m in matched) f.OwnerIds.Add(m);
                    }
                }
            }

            var areaNames = List(query, "area");
            if (areaNames != null)
            {
                f.NamedAreas = new List<Area>();
                foreach (var a in areaNames)
                {
                    Area found;
                    // How area names compare depends on the map's comparer; AreaParser builds one
                    // that ignores case.
                    if (areas == null || !areas.TryGetValue(a, out found))
                    {
                        error = "Unknown area '" + a + "'. See /api/areas.";
                        return null;
                    }
                    f.NamedAreas.Add(found);
                }
            }

            // The || chain stops at the first bad number, and Number has already set error.
            if (!Number(query, "minX", out f.MinX, ref error) || !Number(query, "maxX", out f.MaxX, ref error) ||
                !Number(query, "minZ", out f.MinZ, ref error) || !Number(query, "maxZ", out f.MaxZ, ref error) ||
                !Number(query, "minY", out f.MinY, ref error) || !Number(query, "maxY", out f.MaxY, ref error))
                return null;

            double? cx, cz, cr;
            if (!Number(query, "x", out cx, ref error) || !Number(query, "z", out cz, ref error) || !Number(query, "radius", out cr, ref error))
                return null;
            // The circle is all or nothing. Example: x and z without radius counts 2 and is
            // rejected.
            int circleParts = (cx != null ? 1 : 0) + (cz != null ? 1 : 0) + (cr != null ? 1 : 0);
            if (circleParts == 3)
            {
                if (cr.Value <= 0) { error = "radius must be greater than 0."; return null; }
                f.Circle = new Area { Kind = "circle", X = cx.Value, Z = cz.Value, Radius = cr.Value };
            }
            else if (circleParts != 0)
            {
                error = "x, z and radius must be given together.";
                return null;
            }

            // A comparison involving a null double? is false, so this only fires when both bounds
            // are set. Example: minX=10 with maxX=5 is rejected, while minX=10 alone passes.
            if (f.MinX > f.MaxX || f.MinZ > f.MaxZ || f.MinY > f.MaxY)
            {
                error = "A min value is greater than its max.";
                return null;
            }

            // Accepts true, false, 1 or 0, in any case. A blank value leaves Loaded unset.
            if (!Bool(query, "loaded", out f.Loaded, ref error)) return null;
            bool? includeItems;
            if (!Bool(query, "includeItems", out includeItems, ref error)) return null;
            if (includeItems.HasValue) f.IncludeItems = includeItems.Value;
            return f;
        }

        public bool Matches(ChestDto c)
        {
            // The checks that need no position run first, and each one returns false on the first
            // failure.
            if (PlayerOnly && !c.PlayerPlaced) return false;
            // A chest with no owner fails any owner filter.
            if (OwnerIds != null && (c.Owner == null || !OwnerIds.Contains(c.Owner.PlayerId))) return false;
            // A null prefab compares as the empty string, which never matches a list because List
            // drops empty entries.
            if (Prefabs != null && !Prefabs.Contains(c.PrefabName ?? string.Empty)) return false;
            if (ExcludePrefabs != null && ExcludePrefabs.Contains(c.PrefabName ?? string.Empty)) return false;
            if (Biomes != null && !Biomes.Contains(c.Biome ?? string.Empty)) return false;
            if (Loaded.HasValue && c.Loaded != Loaded.Value) return false;

            // Listed items combine with OR: one matching item in the chest is enough.
            if (Items != null && !c.Items.Any(i => Items.Contains(i.PrefabName ?? string.Empty))) return false;

            var p = c.Position;
            if (p == null)
                // No position: it can only ever match a position-free filter.
                return NamedAreas == null && Circle == null && MinX == null && MaxX == null && MinZ == null && MaxZ == null && MinY == null && MaxY == null;

            // Every bound includes its edge value, and the box, circle and areas must all hold
            // together.
            if (MinX != null && p.X < MinX.Value) return false;
            if (MaxX != null && p.X > MaxX.Value) return false;
            if (MinZ != null && p.Z < MinZ.Value) return false;
            if (MaxZ != null && p.Z > MaxZ.Value) return false;
            if (MinY != null && p.Y < MinY.Value) return false;
            if (MaxY != null && p.Y > MaxY.Value) return false;
            if (Circle != null && !Circle.Contains(p.X, p.Z)) return false;
            // Named areas combine with OR: a chest in any listed area matches.
            if (NamedAreas != null && !NamedAreas.Any(a => a.Contains(p.X, p.Z))) return false;
            return true;
        }

        /// <summary>
        /// ToList runs the filter at once instead of leaving a deferred query.
        /// </summary>
        public List<ChestDto> Apply(IEnumerable<ChestDto> chests) => chests.Where(Matches).ToList();

        // A comma list; repeated keys merge and empty entries (e.g. the trailing one in "a,") are dropped.
        private static HashSet<string> List(NameValueCollection q, string key)
        {
            var values = q.GetValues(key);
            if (values == null) return null;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in values)
                foreach (var t in v.Split(new[] { ',' }))
                {
                    var trimmed = t.Trim();
                    if (trimmed.Length > 0) set.Add(trimmed);
                }
            // A key given only empty entries, such as "prefab=,", counts as absent.
            return set.Count == 0 ? null : set;
        }

        private static bool Number(NameValueCollection q, string key, out double? value, ref string error)
        {
            value = null;
            var raw = q[key];
            // A blank value is treated as absent, so "minX=" sets no bound.
            if (string.IsNullOrWhiteSpace(raw)) return true;
            double v;
            if (double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            {
                value = v;
                return true;
            }
            error = "'" + key + "' must be a number.";
            return false;
        }

        private static bool Bool(NameValueCollection q, string key, out bool? value, ref string error)
        {
            value = null;
            var raw = q[key];
            if (string.IsNullOrWhiteSpace(raw)) return true;
            switch (raw.Trim().ToLowerInvariant())
            {
                case "true": case "1": value = true; return true;
                case "false": case "0": value = false; return true;
                default: error = "'" + key + "' must be true or false."; return false;
            }
        }
    }
}
