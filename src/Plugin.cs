/*
 * Boots the mod on load. It binds the HTTP and scan settings and resolves the API token, with the
 * environment variable ahead of the config entry. It then applies each Harmony patch class in the
 * assembly one at a time, starts the HTTP server and, when enabled, schedules the persisted-world
 * scan. OnDestroy undoes this by cancelling the scan, stopping the server and removing the
 * patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace ChestAPI
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "quasaren.valheim.chestapi";
        public const string PluginName = "ChestAPI";
        public const string PluginVersion = "0.1.3";

        /// <summary>
        /// Environment variable that, when set, always takes priority over the
        /// ApiKey config entry. Prefer this for anything shared or published.
        /// </summary>
        public const string ApiTokenEnvVar = "CHESTAPI_API_TOKEN";

        /// <summary>
        /// Set first thing in Awake. Other classes call Log?., so messages sent before it is set
        /// are skipped rather than throwing.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;
        private HttpApiServer _server;

        private ConfigEntry<string> _bindAddress;
        private ConfigEntry<int> _port;
        private ConfigEntry<string> _apiKey;
        private ConfigEntry<bool> _scanUnloadedContainers;
        private ConfigEntry<float> _scanIntervalSeconds;

        private void Awake()
        {
            Log = Logger;

            _bindAddress = Config.Bind("Http", "BindAddress", "127.0.0.1", "Address to bind the HTTP API to. Use 127.0.0.1 unless you specifically want it reachable from other machines (then also set ApiKey).");
            _port = Config.Bind("Http", "Port", 8085, "TCP port for the HTTP API.");
            _apiKey = Config.Bind("Http", "ApiKey", "", "Clients must send this value in an 'X-Api-Key' header. Fallback only - prefer setting the CHESTAPI_API_TOKEN environment variable instead, which always takes priority over this value. The API denies every request until a token is set by one of these two methods.");
            _scanUnloadedContainers = Config.Bind("Scan", "ScanUnloadedContainers", true, "Periodically sweep the server's full persisted world state to find chests outside currently loaded zones (e.g. far-away bases with nobody nearby). Without this, those chests only show up once a player gets close enough for the zone to load. Experimental - see README.");
            _scanIntervalSeconds = Config.Bind("Scan", "ScanIntervalSeconds", 60f, "How often to run the unloaded-container scan. It runs on the main thread, so very low values on a large world could cost a noticeable chunk of a server tick.");

            // An empty token is still passed to the server, which then answers 401 to every
            // request.
            string resolvedApiKey = ResolveApiToken();
            if (string.IsNullOrEmpty(resolvedApiKey))
            {
                Log.LogWarning("[ChestAPI] No API token configured - set the CHESTAPI_API_TOKEN environment variable (recommended) or the ApiKey config entry. Until then, the HTTP API will deny every request (fail closed).");
            }

            _harmony = new Harmony(PluginGuid);
            // Patching type by type, rather than all at once, lets a failing patch class be logged
            // and skipped while the rest still apply.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Plugin).Assembly))
            {
                try
                {
                    _harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception ex)
                {
                    // One bad patch shouldn't keep the HTTP API (a different, more reliable
                    // source of container data) from coming up.
                    Log.LogError($"[ChestAPI] Patch {type.Name} failed, continuing without it: {ex.Message}");
                }
            }

            // An exception from Start leaves Awake before the scan is scheduled.
            _server = new HttpApiServer(_bindAddress.Value, _port.Value, resolvedApiKey);
            _server.Start();

            if (_scanUnloadedContainers.Value)
            {
                // The first delay equals the repeat rate, so with the default of 60 the first
                // sweep runs a minute after load. The interval is read only here, so a changed
                // setting applies only on the next load.
                InvokeRepeating(nameof(RunUnloadedContainerScan), _scanIntervalSeconds.Value, _scanIntervalSeconds.Value);
            }

            Log.LogInfo($"[ChestAPI] Loaded v{PluginVersion}.");
        }

        private void RunUnloadedContainerScan()
        {
            ChestRegistry.Instance.ScanPersistedWorld();
        }

        private string ResolveApiToken()
        {
            string fromEnv = Environment.GetEnvironmentVariable(ApiTokenEnvVar);
            // An unset or empty variable falls back to the config value. For example, with the
            // variable unset and ApiKey "", the result is "", which Awake warns about.
            return string.IsNullOrEmpty(fromEnv) ? _apiKey.Value : fromEnv;
        }

        private void OnDestroy()
        {
            CancelInvoke(nameof(RunUnloadedContainerScan));
            _server?.Stop();
            _harmony?.UnpatchSelf();
        }
    }
}
