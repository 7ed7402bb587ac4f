/*
 * Summarises a chest list that has already been filtered: counts and age for the result, total
 * stack per item prefab, a check of stored amounts against a list of needs, and chest counts per
 * owner. ParseNeeds turns query strings into ordered name/amount pairs, and Check consumes those
 * pairs. Check builds on Totals, restricted to the needed prefabs, and attaches Meta. None of
 * these methods change the chests they read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ChestAPI
{
    public class ResultMeta
    {
        /// <summary>
        /// LiveChests plus ScannedChests always equals ChestCount, because every chest is either
        /// Loaded or not.
        /// </summary>
        public int ChestCount;
        public int LiveChests;
        public int ScannedChests;
        public DateTime? OldestUpdateUtc;
        public DateTime GeneratedAtUtc;
    }

    public class ItemTotal
    {
        public string PrefabName;
        public string DisplayName;
        public int TotalStack;
        public int ChestCount;
    }

    public class ItemLocation
    {
        public string ChestId;
        public string ChestPrefab;
        public Vec3Dto Position;
        public int Stack;
    }

    public class NeedLine
    {
        public string PrefabName;
        public string DisplayName;
        public int Needed;
        public int Have;
        public int Missing;
        public List<ItemLocation> Where;      // null unless locations were asked for
    }

    public class NeedResult
    {
        public bool AllSatisfied;
        public List<NeedLine> Items;
        public ResultMeta Meta;
    }

    public class PlayerSummary
    {
        public long PlayerId;
        public string PlayerName;
        public int ChestCount;
    }

    // Pure grouping math over a chest list that has already been filtered.
    public static class ChestAggregates
    {
        /// <summary>
        /// OldestUpdateUtc is null for an empty list, because Min over an empty sequence of
        /// DateTime throws.
        /// </summary>
        public static ResultMeta Meta(IList<ChestDto> chests) => new ResultMeta
        {
            ChestCount = chests.Count,
            LiveChests = chests.Count(c => c.Loaded),
            ScannedChests = chests.Count(c => !c.Loaded),
            OldestUpdateUtc = chests.Count == 0 ? (DateTime?)null : chests.Min(c => c.LastUpdatedUtc),
            GeneratedAtUtc = DateTime.UtcNow,
        };

        /// <summary>
        /// When only is null, every prefab is totalled. Whether the only filter ignores case
        /// depends on the comparer of the set passed in.
        /// </summary>
        public static List<ItemTotal> Totals(IEnumerable<ChestDto> chests, ISet<string> only)
        {
            var byPrefab = new Dictionary<string, ItemTotal>(StringComparer.OrdinalIgnoreCase);
            foreach (var chest in chests)
            {
                // A chest adds 1 to ChestCount for a prefab however many stacks it holds. Example:
                // stacks of Wood 50 and 30 in one chest add 80 to TotalStack and 1 to ChestCount.
                var countedThisChest = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in chest.Items)
                {
                    // Items with a null prefab are grouped under the empty string.
                    var prefab = item.PrefabName ?? string.Empty;
                    if (only != null && !only.Contains(prefab)) continue;
                    ItemTotal total;
                    if (!byPrefab.TryGetValue(prefab, out total))
                    {
                        // DisplayName comes from the first item seen for that prefab.
                        total = new ItemTotal { PrefabName = prefab, DisplayName = item.DisplayName };
                        byPrefab[prefab] = total;
                    }
                    total.TotalStack += item.Stack;
                    if (countedThisChest.Add(prefab)) total.ChestCount++;
                }
            }
            // Largest total comes first, and ties are ordered by name.
            return byPrefab.Values
                .OrderByDescending(t => t.TotalStack)
                .ThenBy(t => t.PrefabName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // "Iron:20,Wood:50" or "Iron=20" -> ordered prefab-name -> amount pairs. The name is not validated
        // against anything on purpose: a typo resolves at query time to zero chests, which is the actual
        // answer, and needs nothing baked into the plugin.
        public static List<KeyValuePair<string, int>> ParseNeeds(string[] raw, out string error)
        {
            // Any bad entry aborts the whole parse, returning null with error set. Example:
            // ["Iron:20,Wood", "iron=5"] gives [Iron 25, Wood 1]: a missing amount counts as 1,
            // and repeats are summed under the first spelling and position.
            error = null;
            var merged = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            var order = new List<string>();
            foreach (var r in raw ?? new string[0])
                foreach (var entry in r.Split(new[] { ',' }))
                {
                    var trimmed = entry.Trim();
                    if (trimmed.Length == 0) continue;
                    // Whichever of ':' or '=' comes first separates the name from the amount.
                    int sep = trimmed.IndexOfAny(new[] { ':', '=' });
                    string name = (sep < 0 ? trimmed : trimmed.Substring(0, sep)).Trim();
                    int amount = 1;
                    // Fails on values such as "2.5" or a number too large for int.
                    if (sep >= 0 && !int.TryParse(trimmed.Substring(sep + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
                    {
                        error = "'" + trimmed + "': the amount must be a whole number.";
                        return null;
                    }
                    // Zero and negative amounts are rejected along with empty names.
                    if (name.Length == 0 || amount <= 0)
                    {
                        error = "'" + trimmed + "': need an item name and an amount above 0.";
                        return null;
                    }
                    if (!merged.ContainsKey(name)) { merged[name] = 0; order.Add(name); }
                    merged[name] += amount;
                }
            if (order.Count == 0)
            {
                error = "Give at least one item, e.g. need=Iron:20,Wood:50.";
                return null;
            }
            return order.Select(n => new KeyValuePair<string, int>(n, merged[n])).ToList();
        }

        /// <summary>
        /// have is keyed without regard to case. Totals already merged prefabs that way, so
        /// ToDictionary finds no duplicate keys.
        /// </summary>
        public static NeedResult Check(IList<ChestDto> chests, List<KeyValuePair<string, int>> needs, bool includeWhere)
        {
            var prefabs = new HashSet<string>(needs.Select(n => n.Key), StringComparer.OrdinalIgnoreCase);
            var have = Totals(chests, prefabs).ToDictionary(t => t.PrefabName, StringComparer.OrdinalIgnoreCase);

            var lines = new List<NeedLine>();
            foreach (var need in needs)
            {
                ItemTotal t;
                have.TryGetValue(need.Key, out t);
                // An item that no chest holds counts as 0. Missing never goes negative: need 20
                // and have 12 gives 8, while have 30 gives 0.
                int haveCount = t == null ? 0 : t.TotalStack;
                var line = new NeedLine
                {
                    PrefabName = t == null ? need.Key : t.PrefabName,
                    DisplayName = t == null ? null : t.DisplayName,
                    Needed = need.Value,
                    Have = haveCount,
                    Missing = Math.Max(0, need.Value - haveCount),
                };
                if (includeWhere)
                {
                    // Rescans every chest for each need line, summing that prefab's stacks in each
                    // chest. Chests holding none are dropped, and the largest holdings come first.
                    line.Where = chests
                        .Select(c => new ItemLocation
                        {
                            ChestId = c.Id,
                            ChestPrefab = c.PrefabName,
                            Position = c.Position,
                            Stack = c.Items.Where(i => string.Equals(i.PrefabName, need.Key, StringComparison.OrdinalIgnoreCase)).Sum(i => i.Stack),
                        })
                        .Where(l => l.Stack > 0)
                        .OrderByDescending(l => l.Stack)
                        .ToList();
                }
                lines.Add(line);
            }

            // All returns true for an empty list, so AllSatisfied is true only when no line is
            // short.
            return new NeedResult
            {
                AllSatisfied = lines.All(l => l.Missing == 0),
                Items = lines,
                Meta = Meta(chests),
            };
        }

        /// <summary>
        /// Only player-placed chests are counted, grouped by owner id. The name comes from the
        /// first chest in the group carrying a non-empty one, then from the learned names, and is
        /// null when neither has it. Owners with the most chests come first.
        /// </summary>
        public static List<PlayerSummary> Players(IEnumerable<ChestDto> chests, PlayerNames names) => chests
            .Where(c => c.PlayerPlaced)
            .GroupBy(c => c.Owner.PlayerId)
            .Select(g => new PlayerSummary
            {
                PlayerId = g.Key,
                PlayerName = g.Select(c => c.Owner.PlayerName).FirstOrDefault(n => !string.IsNullOrEmpty(n)) ?? names?.GetName(g.Key),
                ChestCount = g.Count(),
            })
            .OrderByDescending(p => p.ChestCount)
            .ToList();
    }
}
