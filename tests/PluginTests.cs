/*
 * Each test calls Start, which writes a config file into a fresh temporary directory, makes that
 * the working directory, sends console output into a buffer, and then loads the plug-in and the
 * world through Host in the same order as the example host's Main. The tests then send HTTP
 * requests to the plug-in's server and feed game events through Host.Handle. Dispose undoes all of
 * this: it quits the plug-in, clears the environment token, restores the console and the working
 * directory, and deletes the temporary directory. xUnit builds a new instance for each test, so
 * these fields never carry over between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ChestAPI;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The plug-in as the example host loads it, in the example world, over HTTP. The registry is one per
// process, so only the scan tests turn the scan on, and counts use items that only live chests hold.
public class PluginTests : IDisposable
{
    private const int Port = 18085;
    private readonly HttpClient _http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:" + Port) };
    private readonly StringWriter _log = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private string _dir;
    private GameObject _plugin;

    private void Start(string apiKey = "key", string envToken = null, bool scan = false)
    {
        _dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(_dir, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(_dir, "BepInEx", "config", Plugin.PluginGuid + ".cfg"),
            $"[Http]\nPort = {Port}\nApiKey = {apiKey}\n\n[Scan]\nScanUnloadedContainers = {scan}\nScanIntervalSeconds = 0.2\n");
        // BaseUnityPlugin's constructor reads BepInEx/config/<GUID>.cfg relative to the working
        // directory, so the directory must be changed before LoadPlugin.
        Directory.SetCurrentDirectory(_dir);
        // A null envToken removes the variable, so a test that passes none runs with no
        // environment token.
        Environment.SetEnvironmentVariable(Plugin.ApiTokenEnvVar, envToken);
        // Logging can come from timer threads as well as the test thread, so writes go through a
        // synchronized wrapper.
        Console.SetOut(TextWriter.Synchronized(_log));
        _plugin = Host.LoadPlugin();
        Host.LoadWorld(Path.Combine(AppContext.BaseDirectory, "world.json"));
    }

    public void Dispose()
    {
        if (_plugin != null) Host.Handle(_plugin, "quit");
        Environment.SetEnvironmentVariable(Plugin.ApiTokenEnvVar, null);
        Console.SetOut(_console);
        // The temporary directory is left before Delete removes it.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Directory.Delete(_dir, true);
    }

    private string Log() { lock (_log) return _log.ToString(); }

    /// <summary>
    /// A null key sends no X-Api-Key header at all. The body is parsed as JSON whatever the status,
    /// so error responses must be JSON as well.
    /// </summary>
    private async Task<(HttpStatusCode Status, JToken Body)> Get(string path, string key = "key")
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (key != null) request.Headers.Add("X-Api-Key", key);
        HttpResponseMessage response = await _http.SendAsync(request);
        return (response.StatusCode, JToken.Parse(await response.Content.ReadAsStringAsync()));
    }

    private async Task<JToken> Chest(string id) => (await Get("/api/chests/" + id)).Body;

    [Fact]
    public async Task Start_without_a_token_logs_a_warning_and_denies_every_request()
    {
        Start(apiKey: "");
        Assert.Contains("Loaded v" + Plugin.PluginVersion, Log());
        Assert.Contains("No API token configured", Log());
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/health")).Status);
        // With an empty ApiKey, a request is refused whether or not it carries a header.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/health", null)).Status);
    }

    [Fact]
    public async Task The_environment_token_wins_over_ApiKey_and_other_keys_are_refused()
    {
        Start(apiKey: "config", envToken: "env");
        Assert.Equal(HttpStatusCode.OK, (await Get("/health", "env")).Status);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/health", "config")).Status);
        // "envx" starts with the real token, so this checks that a key must match exactly, not by
        // prefix.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Get("/health", "envx")).Status);
    }

    [Fact]
    public async Task Lists_live_containers_with_position_biome_name_privacy_owner_and_items()
    {
        Start();
        JToken list = (await Get("/api/chests")).Body;
        JToken chest = list["Chests"].Single(c => (string)c["Id"] == "1:1");
        Assert.True((bool)chest["Loaded"]);
        Assert.Equal(10f, (float)chest["Position"]["X"]);
        Assert.Equal(90f, (float)chest["RotationEuler"]["Y"]);
        Assert.Equal("Meadows", (string)chest["Biome"]);
        Assert.Equal("Wood chest", (string)chest["DisplayName"]);
        Assert.Equal("Public", (string)chest["Privacy"]);
        Assert.Equal("Astrid", (string)chest["Owner"]["PlayerName"]);
        // AddItem fills slots in order, so items come back in the order the world file lists them.
        Assert.Equal(new[] { "Wood:50", "Stone:12" }, chest["Items"].Select(i => i["PrefabName"] + ":" + i["Stack"]));
        Assert.Equal("Private", (string)list["Chests"].Single(c => (string)c["Id"] == "1:2")["Privacy"]);
    }

    [Fact]
    public async Task Put_refreshes_the_snapshot_and_unload_flags_it_not_loaded()
    {
        Start();
        // "put" adds the stack to the first free slot and calls Container.Save. The new item is
        // the last in the inventory list, which is why the test reads Items.Last.
        Host.Handle(_plugin, "put 1:1 IronScrap 3");
        JToken added = (await Chest("1:1"))["Items"].Last;
        Assert.Equal(("IronScrap", 3, "Scrap iron"), ((string)added["PrefabName"], (int)added["Stack"], (string)added["DisplayName"]));

        // "unload" destroys the live object, which runs OnDestroy, but the chest stays listed with
        // Loaded false.
        Host.Handle(_plugin, "unload 1:2");
        Assert.False((bool)(await Chest("1:2"))["Loaded"]);
    }

    [Fact]
    public async Task The_scan_adds_unloaded_chests_from_the_saved_world_keeps_live_snapshots_and_drops_destroyed_ones()
    {
        Start(scan: true);
        DateTime started = DateTime.UtcNow;
        JToken chest = null;
        // The loop polls every 100 ms, up to 100 times. It stops once chest 1:3, which is never
        // loaded, has a snapshot stamped after this test started, meaning the scan of this run
        // produced it.
        for (int i = 0; i < 100 && (chest == null || (DateTime)chest["LastUpdatedUtc"] < started); i++)
        {
            await Task.Delay(100);
            chest = await Chest("1:3");
        }
        Assert.False((bool)chest["Loaded"]);
        Assert.Equal(("Wood", 20), ((string)chest["Items"][0]["PrefabName"], (int)chest["Items"][0]["Stack"]));
        Assert.Equal((1001L, "Astrid"), ((long)chest["Owner"]["PlayerId"], (string)chest["Owner"]["PlayerName"]));
        // LoadWorld sets privacy only on live Containers, and the saved ZDO holds none, so a chest
        // known only from the scan reports "Unknown".
        Assert.Equal(("Wood chest", "Plains", "Unknown"), ((string)chest["DisplayName"], (string)chest["Biome"], (string)chest["Privacy"]));
        Assert.Null((await Chest("1:4"))["Owner"].Value<string>());

        // After the scan, a live chest keeps its live snapshot with Loaded true and its real
        // privacy.
        JToken live = await Chest("1:1");
        Assert.True((bool)live["Loaded"]);
        Assert.Equal("Public", (string)live["Privacy"]);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/chests/1:5")).Status);

        // "destroy" removes the ZDO from the saved world as well. The loop then waits for a later
        // scan to drop the chest, after which the server answers 404.
        Host.Handle(_plugin, "destroy 1:2");
        for (int i = 0; i < 100 && (await Get("/api/chests/1:2")).Status == HttpStatusCode.OK; i++) await Task.Delay(100);
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/chests/1:2")).Status);
    }

    [Fact]
    public async Task Answers_a_chest_by_id_item_counts_health_and_404s()
    {
        Start();
        Assert.Equal("piece_chest", (string)(await Chest("1:2"))["PrefabName"]);
        var missing = await Get("/api/chests/9:9");
        Assert.Equal((HttpStatusCode.NotFound, "No chest with id '9:9'."), (missing.Status, (string)missing.Body["Error"]));

        JToken count = (await Get("/api/items/stone/count")).Body;
        // The lower-case "stone" matches the Stone stack, and only chest 1:1 holds it: 12 items in
        // one chest.
        Assert.Equal((12, 1), ((int)count["TotalStack"], (int)count["ChestCount"]));
        Assert.Equal(HttpStatusCode.NotFound, (await Get("/api/items/count")).Status);

        Assert.Equal("ok", (string)(await Get("/health")).Body["status"]);
        var unknown = await Get("/api/nothing");
        Assert.Equal((HttpStatusCode.NotFound, "Unknown endpoint."), (unknown.Status, (string)unknown.Body["Error"]));
    }

    [Fact]
    public async Task The_chest_list_takes_a_filter_query()
    {
        Start();
        JToken list = (await Get("/api/chests?prefab=piece_chest&loaded=true")).Body;
        Assert.Equal(new[] { "1:2" }, list["Chests"].Select(c => (string)c["Id"]));
        Assert.Equal(1, (int)list["Count"]);

        JToken bare = (await Get("/api/chests?owner=1001&loaded=true&includeItems=false")).Body["Chests"].Single();
        // With includeItems=false, Items is JSON null. The next assertion shows the stored
        // snapshot still has both items, so the parameter changes only the response.
        Assert.Equal(JTokenType.Null, bare["Items"].Type);
        Assert.Equal(2, (await Chest("1:1"))["Items"].Count());

        var bad = await Get("/api/chests?bogus=1");
        Assert.Equal((HttpStatusCode.BadRequest, "Unknown parameter 'bogus'."), (bad.Status, (string)bad.Body["Error"]));
    }

    [Fact]
    public async Task Quit_stops_the_scan_the_server_and_the_patches()
    {
        Start(scan: true);
        // The test waits for the first scan log line before quitting, so the scan is known to be
        // running.
        for (int i = 0; i < 100 && !Log().Contains("Persisted-world scan"); i++) await Task.Delay(100);
        Assert.False(Host.Handle(_plugin, "quit"));
        _plugin = null;

        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        await Assert.ThrowsAsync<HttpRequestException>(() => Get("/health"));
        // The count is taken after a pause longer than one 0.2 s scan interval, then again 600 ms
        // later. An equal count shows that no scan ran after quit. Split gives one more part than
        // there are matches, so comparing the two results is enough.
        Thread.Sleep(300);
        int scans = Log().Split("Persisted-world scan").Length;
        Thread.Sleep(600);
        Assert.Equal(scans, Log().Split("Persisted-world scan").Length);
    }
}
