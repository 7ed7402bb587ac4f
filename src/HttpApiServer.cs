/*
 * Serves read-only JSON over HTTP from the registry's snapshots. A background thread accepts
 * requests and hands each one to the thread pool. There, Handle checks the X-Api-Key header and
 * then routes by path to the health, chest list, single chest or item count answer. Every
 * response, errors included, goes out through WriteJson, which also closes the output stream. Stop
 * clears the running flag before stopping the listener, so the accept loop exits without logging.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ChestAPI
{
    /// <summary>
    /// Minimal HttpListener-based loopback API. Runs on a background thread; reads from
    /// ChestRegistry (thread-safe concurrent dictionary) so no Valheim/Unity calls are made
    /// off the main thread.
    /// </summary>
    internal class HttpApiServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _apiKey;
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop writes it on the caller's thread while Loop reads it on the
        /// listener thread.
        /// </summary>
        private volatile bool _running;

        public HttpApiServer(string bindAddress, int port, string apiKey)
        {
            _apiKey = apiKey;
            // HttpListener wants either an explicit host (127.0.0.1 / *) or +; arbitrary IPs
            // alone throw HttpListenerException, so normalize 0.0.0.0 -> * here.
            string prefixHost = bindAddress == "0.0.0.0" || bindAddress == "::" ? "*" : bindAddress;
            _listener.Prefixes.Add($"http://{prefixHost}:{port}/");
        }

        public void Start()
        {
            // This can throw if the prefix cannot be bound, and then no listener thread is
            // created.
            _listener.Start();
            _running = true;
            _thread = new Thread(Loop) { IsBackground = true, Name = "ChestAPI-Http" };
            _thread.Start();
            Plugin.Log?.LogInfo("[ChestAPI] HTTP API listening on " + string.Join(", ", _listener.Prefixes));
        }

        public void Stop()
        {
            // The flag is cleared first so that the exception GetContext throws once the listener
            // stops is not logged as an error.
            _running = false;
            try { _listener.Stop(); } catch { }
            try { _listener.Close(); } catch { }
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    // GetContext blocks until a request arrives. Queuing the handler lets the loop
                    // go straight back to accepting, so one slow request does not hold up the
                    // others.
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
                catch (Exception ex)
                {
                    if (_running) Plugin.Log?.LogWarning("[ChestAPI] HTTP listener error: " + ex.Message);
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                // Authentication runs before routing, so /health and unknown paths also get 401
                // without a valid key.
                if (!CheckAuth(context))
                {
                    WriteJson(context, 401, new ErrorResponse { Error = "Missing or invalid API key." });
                    return;
                }

                // Trimming makes /api/chests/ match the list route rather than the single-chest
                // route with an empty id. The root path becomes an empty string and ends as an
                // unknown endpoint.
                string path = context.Request.Url.AbsolutePath.TrimEnd('/');

                if (path.Equals("/health", StringComparison.OrdinalIgnoreCase))
                {
                    WriteJson(context, 200, new { status = "ok", utc = DateTime.UtcNow });
                    return;
                }

                if (path.Equals("/api/chests", StringComparison.OrdinalIgnoreCase))
                {
                    // This version has no setting for named areas or player names, so area= and
                    // owner=<name> get the filter's own errors.
                    ChestFilter filter = ChestFilter.Parse(context.Request.QueryString, false, null, null, null, out string filterError);
                    // A null filter means the query was rejected, and its error text is returned
                    // with status 400.
                    if (filter == null)
                    {
                        WriteJson(context, 400, new ErrorResponse { Error = filterError });
                        return;
                    }
                    var chests = filter.Apply(ChestRegistry.Instance.GetAll());
                    // Copies, so the registry's snapshots keep their items.
                    if (!filter.IncludeItems)
                        chests = chests.Select(c => { var copy = JObject.FromObject(c).ToObject<ChestDto>(); copy.Items = null; return copy; }).ToList();
                    WriteJson(context, 200, new ChestListResponse
                    {
                        Count = chests.Count,
                        GeneratedAtUtc = DateTime.UtcNow,
                        Chests = chests
                    });
                    return;
                }

                if (path.StartsWith("/api/chests/", StringComparison.OrdinalIgnoreCase))
                {
                    // The id is URL-decoded and then looked up exactly, with case-sensitive
                    // matching, against the ZDO uid strings the registry uses as keys.
                    string id = Uri.UnescapeDataString(path.Substring("/api/chests/".Length));
                    ChestDto chest = ChestRegistry.Instance.GetById(id);
                    if (chest == null)
                    {
                        WriteJson(context, 404, new ErrorResponse { Error = $"No chest with id '{id}'." });
                        return;
                    }
                    // The registry's own snapshot object is serialized directly, with items
                    // included.
                    WriteJson(context, 200, chest);
                    return;
                }

                // The length test keeps at least one character for the prefab, so "/api/items/count"
                // falls through to the unknown-endpoint answer.
                if (path.StartsWith("/api/items/", StringComparison.OrdinalIgnoreCase) && path.EndsWith("/count", StringComparison.OrdinalIgnoreCase)
                    && path.Length > "/api/items/".Length + "/count".Length)
                {
                    // For "/api/items/Wood/count" this yields "Wood".
                    string prefab = path.Substring("/api/items/".Length, path.Length - "/api/items/".Length - "/count".Length);
                    prefab = Uri.UnescapeDataString(prefab);

                    var chests = ChestRegistry.Instance.GetAll();
                    // Matching ignores case. For example, one chest holding Wood 50, another
                    // holding Wood 30 and a third holding wood 10 give TotalStack 90 and
                    // ChestCount 3.
                    var matching = chests.SelectMany(c => c.Items).Where(i => string.Equals(i.PrefabName, prefab, StringComparison.OrdinalIgnoreCase)).ToList();

                    WriteJson(context, 200, new ItemCountResponse
                    {
                        PrefabName = prefab,
                        TotalStack = matching.Sum(i => i.Stack),
                        ChestCount = chests.Count(c => c.Items.Any(i => string.Equals(i.PrefabName, prefab, StringComparison.OrdinalIgnoreCase))),
                        GeneratedAtUtc = DateTime.UtcNow
                    });
                    return;
                }

                WriteJson(context, 404, new ErrorResponse { Error = "Unknown endpoint." });
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[ChestAPI] Request handling error: " + ex.Message);
                // Writing the 500 can itself fail if a response was already partly sent, so that
                // failure is swallowed.
                try { WriteJson(context, 500, new ErrorResponse { Error = "Internal error." }); } catch { }
            }
        }

        private bool CheckAuth(HttpListenerContext context)
        {
            // Fail closed: no configured token means no request is authorized, period.
            // This API exposes live inventory, player names, and base coordinates -
            // a hand-off default like "change-me" being discoverable in-repo would be a
            // complete bypass, so we deliberately have no such fallback.
            if (string.IsNullOrEmpty(_apiKey)) return false;

            // Header names are matched without regard to case.
            string supplied = context.Request.Headers["X-Api-Key"];
            if (string.IsNullOrEmpty(supplied)) return false;

            // Constant-time comparison to avoid timing side-channels on the key
            return FixedTimeEquals(supplied, _apiKey);
        }

        private static bool FixedTimeEquals(string a, string b)
        {
            byte[] aBytes = Encoding.UTF8.GetBytes(a);
            byte[] bBytes = Encoding.UTF8.GetBytes(b);
            // Seeding diff with the XOR of the lengths makes any length mismatch fail, while the
            // loop still walks the shared prefix. For example, "abc" against "abcd" gives 3^4 = 7,
            // which is nonzero even though the first three bytes agree.
            int diff = aBytes.Length ^ bBytes.Length;
            for (int i = 0; i < Math.Min(aBytes.Length, bBytes.Length); i++)
            {
                diff |= aBytes[i] ^ bBytes[i];
            }
            return diff == 0;
        }

        private void WriteJson(HttpListenerContext context, int statusCode, object payload)
        {
            string json = JsonConvert.SerializeObject(payload, Formatting.None);
            byte[] buffer = Encoding.UTF8.GetBytes(json);

            context.Response.StatusCode = statusCode;
            context.Response.ContentType = "application/json; charset=utf-8";
            // The length is set before the body is written so the response has a fixed size.
            // Closing the stream then completes the response.
            context.Response.ContentLength64 = buffer.Length;
            context.Response.OutputStream.Write(buffer, 0, buffer.Length);
            context.Response.OutputStream.Close();
        }
    }
}
