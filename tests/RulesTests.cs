/*
 * Exercises the chest API's rule classes with xUnit: area parsing, chest aggregates (totals, meta,
 * needs, checks, players), query filters and the player name store. Chests are built in memory by
 * the Chest helper, so the tests need no server or world. The Filter helper turns a query string
 * into a ChestFilter with two fixed areas, Base and Camp, which the filter tests rely on. Only the
 * PlayerNames tests touch disk, each in its own new temp directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using ChestAPI;
using Xunit;

// The classes from other versions that stay in the build: their rules, branches and error paths.
public class RulesTests
{
    /// <summary>
    /// Owner 0 stands for an unowned chest (Owner is null). Each item's DisplayName is its prefab
    /// plus "!", so a test can see which item's display name a total kept. Y is left at 0.
    /// </summary>
    private static ChestDto Chest(string id, long owner = 0, bool loaded = true, float x = 0, float z = 0, params (string Prefab, int Stack)[] items) => new ChestDto
    {
        Id = id,
        PrefabName = "piece_chest",
        Biome = "Meadows",
        Owner = owner == 0 ? null : new OwnerDto { PlayerId = owner },
        Loaded = loaded,
        Position = new Vec3Dto { X = x, Z = z },
        Items = items.Select(i => new ItemDto { PrefabName = i.Prefab, DisplayName = i.Prefab + "!", Stack = i.Stack }).ToList(),
    };

    [Fact]
    public void AreaParser_builds_rects_and_circles_whose_edges_are_inside()
    {
        // Looking up "base" finds "Base", so the returned area names ignore case. The newline
        // before the second entry does not stop it parsing.
        var areas = AreaParser.Parse("Base:rect:1800,1800,1000,1000;\nCamp:circle:0,0,5", out var problems);
        Assert.Empty(problems);
        // x=1000 lies on the rect's edge and counts as inside; 999 is outside.
        Assert.True(areas["base"].Contains(1000, 1800));
        Assert.False(areas["Base"].Contains(999, 1500));
        // (3,4) is exactly 5 from the centre, on the circle, so it counts as inside; (4,4) is
        // about 5.66 away, so it is outside.
        Assert.True(areas["Camp"].Contains(3, 4));
        Assert.False(areas["Camp"].Contains(4, 4));
    }

    [Fact]
    public void AreaParser_reports_each_bad_entry_and_keeps_the_good_ones()
    {
        // Five entries are bad: no kind, a blank name, a non-number, a zero radius and a rect with
        // only three numbers. Each gets its own problem, and only Ok is kept.
        var areas = AreaParser.Parse("NoKind; :rect:1,2,3,4;Bad:rect:1,2,x,4;Zero:circle:0,0,0;Few:rect:1,2,3;Ok:circle:1,1,1", out var problems);
        Assert.Equal(5, problems.Count);
        Assert.Equal(new[] { "Ok" }, areas.Keys);
    }

    [Fact]
    public void Totals_sum_stacks_count_each_chest_once_and_order_by_total()
    {
        // "Wood" and "wood" merge: 10+5+10 = 25 in 2 chests. Chest a is counted once although it
        // holds two stacks. Stone has 20, so Wood comes first.
        var chests = new[] { Chest("a", items: new[] { ("Wood", 10), ("wood", 5), ("Stone", 20) }), Chest("b", items: new[] { ("Wood", 10) }) };
        var totals = ChestAggregates.Totals(chests, null);
        Assert.Equal(new[] { ("Wood", 25, 2, "Wood!"), ("Stone", 20, 1, "Stone!") }, totals.Select(t => (t.PrefabName, t.TotalStack, t.ChestCount, t.DisplayName)));
        // A prefab set keeps only the names in it; null keeps all.
        Assert.Equal(new[] { "Stone" }, ChestAggregates.Totals(chests, new HashSet<string> { "Stone" }).Select(t => t.PrefabName));
    }

    [Fact]
    public void Meta_counts_live_and_scanned_chests_and_has_no_oldest_update_when_empty()
    {
        // An empty list gives null rather than a default date.
        Assert.Null(ChestAggregates.Meta(new List<ChestDto>()).OldestUpdateUtc);
        var old = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        var live = Chest("a");
        live.LastUpdatedUtc = old.AddHours(1);
        var scanned = Chest("b", loaded: false);
        scanned.LastUpdatedUtc = old;
        var meta = ChestAggregates.Meta(new[] { live, scanned });
        // A loaded chest counts as live and an unloaded one as scanned. The oldest update is the
        // earlier of the two times.
        Assert.Equal((2, 1, 1, (DateTime?)old), (meta.ChestCount, meta.LiveChests, meta.ScannedChests, meta.OldestUpdateUtc));
    }

    [Fact]
    public void ParseNeeds_merges_repeats_in_first_order_and_defaults_the_amount_to_one()
    {
        // ':' and '=' both split name from amount, and blank entries and spaces are skipped.
        // "wood:3" merges into Wood (5+3 = 8) at its first place and spelling; "Stone" with no
        // amount becomes 1.
        var needs = ChestAggregates.ParseNeeds(new[] { "Wood:5, Iron=2,", "wood:3,Stone" }, out string error);
        Assert.Null(error);
        Assert.Equal(new[] { ("Wood", 8), ("Iron", 2), ("Stone", 1) }, needs.Select(n => (n.Key, n.Value)));
    }

    [Theory]
    [InlineData("Wood:x", "'Wood:x': the amount must be a whole number.")]
    [InlineData("Wood:0", "'Wood:0': need an item name and an amount above 0.")]
    [InlineData(":5", "':5': need an item name and an amount above 0.")]
    [InlineData(" , ", "Give at least one item, e.g. need=Iron:20,Wood:50.")]
    public void ParseNeeds_rejects_bad_entries(string raw, string expected)
    {
        // On any error the result is null and error holds the message. " , " has only blank
        // entries, so nothing is left.
        Assert.Null(ChestAggregates.ParseNeeds(new[] { raw }, out string error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void Check_reports_what_is_missing_and_where_each_item_lies()
    {
        var chests = new[] { Chest("a", items: new[] { ("Wood", 10), ("Wood", 5) }), Chest("b", items: new[] { ("Wood", 20) }), Chest("c") };
        // "wood" matches Wood regardless of case. Have is 10+5+20 = 35, so 30 needed leaves 0
        // missing. Iron has none, so 1 is missing.
        var result = ChestAggregates.Check(chests, new List<KeyValuePair<string, int>> { new("wood", 30), new("Iron", 1) }, true);
        Assert.False(result.AllSatisfied);
        Assert.Equal(new[] { ("Wood", 35, 0), ("Iron", 0, 1) }, result.Items.Select(l => (l.PrefabName, l.Have, l.Missing)));
        // Where sums stacks within each chest (a: 10+5 = 15) and lists the largest first.
        Assert.Equal(new[] { ("b", 20), ("a", 15) }, result.Items[0].Where.Select(w => (w.ChestId, w.Stack)));
        Assert.Empty(result.Items[1].Where);
        Assert.Equal(3, result.Meta.ChestCount);
        // Having exactly 35 of 35 counts as satisfied.
        Assert.True(ChestAggregates.Check(chests, new List<KeyValuePair<string, int>> { new("Wood", 35) }, false).AllSatisfied);
    }

    [Fact]
    public void Players_groups_owned_chests_and_falls_back_to_learned_names()
    {
        var named = Chest("a", owner: 1);
        named.Owner.PlayerName = "Astrid";
        var names = new PlayerNames(null);
        names.Learn(2, "Bjorn");
        // Player 1 owns x and a and takes the name on chest a. Player 2's chest has no name, so
        // the learned "Bjorn" is used. The unowned chest c is left out.
        var players = ChestAggregates.Players(new[] { Chest("x", owner: 1), named, Chest("b", owner: 2), Chest("c") }, names);
        Assert.Equal(new[] { (1L, "Astrid", 2), (2L, "Bjorn", 1) }, players.Select(p => (p.PlayerId, p.PlayerName, p.ChestCount)));
    }

    /// <summary>
    /// "need" is passed as a key the parser accepts, so a query holding it is not rejected as
    /// unknown.
    /// </summary>
    private static ChestFilter Filter(string query, out string error, bool playerOnly = false, PlayerNames names = null) =>
        ChestFilter.Parse(HttpUtility.ParseQueryString(query), playerOnly,
            AreaParser.Parse("Base:rect:0,0,10,10;Camp:circle:100,100,5", out _), names, new[] { "need" }, out error);

    [Fact]
    public void ChestFilter_keeps_only_chests_that_meet_every_criterion()
    {
        var chests = new[]
        {
            Chest("home", owner: 1, x: 5, z: 5, items: new[] { ("Wood", 1) }),
            Chest("camp", owner: 2, x: 101, z: 100, items: new[] { ("Wood", 1) }),
            Chest("far", owner: 1, loaded: false, x: 500, z: 500),
            Chest("wild", x: 6, z: 6),
        };
        string Ids(string query, bool playerOnly = false) => string.Join(",", Filter(query, out _, playerOnly).Apply(chests).Select(c => c.Id));

        // need is not a criterion, and an empty prefab list filters nothing.
        Assert.Equal("home,camp,far,wild", Ids("need=Wood&prefab=,"));
        // Player-only mode drops the unowned wild chest.
        Assert.Equal("home,camp,far", Ids("", playerOnly: true));
        // Owner and biome must both match; the biome matches regardless of case.
        Assert.Equal("home,far", Ids("owner=1&biome=meadows"));
        Assert.Equal("home,camp", Ids("item=wood"));
        Assert.Equal("far", Ids("loaded=0"));
        // Listed areas are alternatives: home and wild lie in Base, and camp at (101,100) is 1
        // from Camp's centre.
        Assert.Equal("home,camp,wild", Ids("area=base,camp"));
        // Only camp lies within 2 of (100,100).
        Assert.Equal("camp", Ids("x=100&z=100&radius=2"));
        // Bounds are inclusive: (5,5) and (6,6) pass. Every chest has Y 0, so minY=maxY=0 passes.
        Assert.Equal("home,wild", Ids("minX=5&maxX=6&minZ=5&maxZ=6&minY=0&maxY=0"));
        Assert.Equal("", Ids("excludePrefab=piece_chest"));

        Assert.False(Filter("includeItems=false", out _).IncludeItems);
        var noPosition = Chest("p");
        noPosition.Position = null;
        // A chest with no position passes while no position criterion is set, but fails any bound.
        Assert.True(Filter("", out _).Matches(noPosition));
        Assert.False(Filter("maxY=1", out _).Matches(noPosition));
    }

    [Fact]
    public void ChestFilter_finds_owners_by_every_id_that_carries_the_name()
    {
        var names = new PlayerNames(null);
        names.Learn(7, "Astrid");
        names.Learn(8, "astrid");
        // The name matches ids 7 and 8 regardless of case, and the bare 9 is taken as an id. The
        // ids are sorted because their order is not fixed.
        Assert.Equal(new long[] { 7, 8, 9 }, Filter("owner=ASTRID,9", out _, names: names).OwnerIds.OrderBy(id => id));
    }

    [Theory]
    [InlineData("bogus=1", "Unknown parameter 'bogus'.")]
    [InlineData("owner=Nobody", "Unknown player 'Nobody'. Use a player id, or see /api/players for known names.")]
    [InlineData("area=Nowhere", "Unknown area 'Nowhere'. See /api/areas.")]
    [InlineData("minX=1&maxY=abc", "'maxY' must be a number.")]
    [InlineData("x=1&z=2", "x, z and radius must be given together.")]
    [InlineData("x=1&z=2&radius=0", "radius must be greater than 0.")]
    [InlineData("minZ=5&maxZ=3", "A min value is greater than its max.")]
    [InlineData("loaded=maybe", "'loaded' must be true or false.")]
    [InlineData("includeItems=2", "'includeItems' must be true or false.")]
    public void ChestFilter_rejects_a_bad_query_with_its_reason(string query, string expected)
    {
        Assert.Null(Filter(query, out string error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void PlayerNames_saves_what_it_learned_and_a_fresh_load_reads_it_back()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "names.json");
        var names = new PlayerNames(path);
        // Learn returns true only when it stores something new. A repeat, id 0 and a blank name
        // all return false. Another id with the same name in other case is accepted.
        Assert.True(names.Learn(1, "Astrid"));
        Assert.False(names.Learn(1, "Astrid"));
        Assert.False(names.Learn(0, "Zero"));
        Assert.False(names.Learn(2, " "));
        Assert.True(names.Learn(3, "ASTRID"));
        names.SaveIfDirty();

        var loaded = new PlayerNames(path);
        loaded.Load();
        // Two names were saved, for ids 1 and 3; id 2 was never stored.
        Assert.Equal(("Astrid", null, 2), (loaded.GetName(1), loaded.GetName(2), loaded.Count));
        // FindIds needs the whole name (case ignored); a prefix finds nothing.
        Assert.Equal(new long[] { 1, 3 }, loaded.FindIds("astrid").OrderBy(id => id));
        Assert.Empty(loaded.FindIds("Astri"));

        // Nothing new since the last save: the file is not written again.
        File.Delete(path);
        // Deleting the file does not make the store dirty; renaming id 1 does.
        names.SaveIfDirty();
        Assert.False(File.Exists(path));
        Assert.True(names.Learn(1, "Bjorn"));
        names.SaveIfDirty();
        Assert.Contains("Bjorn", File.ReadAllText(path));
    }

    [Fact]
    public void PlayerNames_load_skips_zero_ids_blank_names_and_bad_keys()
    {
        string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "names.json");
        // Keys are id strings. The zero id, the blank name and the non-numeric key are skipped,
        // leaving only 6.
        File.WriteAllText(path, "{\"0\":\"Zero\",\"5\":\" \",\"x\":\"Bad\",\"6\":\"Six\"}");
        var names = new PlayerNames(path);
        names.Load();
        Assert.Equal((1, "Six"), (names.Count, names.GetName(6)));
    }
}
