/*
 * Wraps each launcher call to the game's web API, and to the static asset hosts, in a static
 * method. Failures come back as null, false or a failure object; only DownloadLockedException and
 * PlayLockedException are let out. Most calls go through GetAsync, PostJsonAsync, DeleteAsync,
 * SendJsonAsync or SendAuthedAsync. These append a path to AuthBase, attach the bearer from
 * Session.Current and pass each response to ReadIfSuccessAsync. That helper logs non-2xx answers,
 * records the last failure for DescribeRecentFailure, and raises SessionExpired once per login
 * when the token is refused. Shared state is two HttpClient instances, a one-entry manifest cache
 * in memory and on disk, a launcher-info cache, and a few static latches.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Quavilia.Libs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quavilia.Libs
{
    using static Newton;

    /// <summary>
    /// Talks to the TalviRo API. Two kinds of host serve two different concerns:
    /// the API itself (auth, account creation, password resets, balance, ledger,
    /// server status, account info, stats, maintenance flag, shop, market, admin)
    /// and the static-file hosts (launcher info and the public game-file manifest).
    ///
    /// Endpoints that require authentication are sent the session token as
    /// `Authorization: Bearer {token}`.
    /// </summary>
    internal static class ApiHandler
    {
        /// <summary>
        /// QUAVILIA_API_BASE, read once, points every host below at one other server (a local
        /// stand-in); unset, the hosts in the code are used. The test channel's files sit under
        /// /test there.
        /// </summary>
        private static readonly string HostOverride = Environment.GetEnvironmentVariable("QUAVILIA_API_BASE")?.TrimEnd('/');

        /// <summary>
        /// With the override set, launcher info is read from the override host plus
        /// "/GetLauncherInfo.json". The TrimEnd('/') above keeps the join from producing a double
        /// slash.
        /// </summary>
        private static readonly string LauncherInfoUrl = (HostOverride ?? "https://launcherassets.gameportal.example") + "/GetLauncherInfo.json";

        /// <summary>
        /// Every API path below starts with "/" and is appended to this base. The base therefore
        /// must not end in a slash, which the TrimEnd on the override guarantees for that case.
        /// </summary>
        private static readonly string AuthBase = HostOverride ?? "https://webapi.gameportal.example";
        private static readonly string ProdAssetsBase = HostOverride ?? "https://launcherassets.gameportal.example";
        /// <summary>
        /// Live and test files differ only by base. With an override, test files sit one folder
        /// deeper at override + "/test". Without one, they come from a separate host.
        /// </summary>
        private static readonly string TestAssetsBase = HostOverride != null ? HostOverride + "/test" : "https://testlauncherassets.gameportal.example";

        // One client for the launcher's whole life: every call shares the connection
        // pool instead of paying for a new TCP connection and TLS handshake per call.
        private static readonly HttpClient _http = CreateHttp();

        // Large transfers (the game-module download and the patch-image upload) use their own
        // client without the overall time limit, so a slow connection can still finish them.
        private static readonly HttpClient _httpLong = CreateLongHttp();

        /// <summary>
        /// Same handler chain and process-wide connection settings as the shared client; only the
        /// timeout is lifted. A transfer on it ends when the server finishes, the connection fails,
        /// or the caller cancels.
        /// </summary>
        private static HttpClient CreateLongHttp()
        {
            var http = CreateHttp();
            http.Timeout = System.Threading.Timeout.InfiniteTimeSpan;
            return http;
        }

        /// <summary>
        /// Both clients are built here, so the two ServicePointManager writes run twice. They are
        /// process-wide settings, not per-client. The connection limit only ever grows: Math.Max
        /// keeps a higher value already set. SecurityProtocol is assigned, not OR-ed, so after this
        /// only TLS 1.2 is enabled for the process.
        /// </summary>
        private static HttpClient CreateHttp()
        {
            // More connections per host, so the launcher's own polls don't queue
            // behind an in-flight download.
            System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(64, System.Net.ServicePointManager.DefaultConnectionLimit);
            // Older Windows versions default to TLS 1.0/1.1, which the API refuses.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // Handlers run outermost first. StaleConnectionRetryHandler wraps everything, so it
            // sees exceptions thrown anywhere inside. Ipv4FirstHandler sits between it and the
            // HttpClientHandler that owns the sockets. UseProxy = false ignores any system proxy.
            // GZip/Deflate bodies are decompressed before ReadAsStringAsync ever sees them.
            var http = new HttpClient(new StaleConnectionRetryHandler(new Ipv4FirstHandler(new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate,
                AllowAutoRedirect = true,
                UseProxy = false,
            })));
            // This limit covers every call on the shared client. The game-module download and the
            // patch-image upload go through the long-transfer client instead. When it runs out, it
            // surfaces as a TaskCanceledException, which several methods here report as "didn't
            // answer in time".
            http.Timeout = TimeSpan.FromSeconds(20);
            return http;
        }

        /// <summary>
        /// Last successfully parsed launcher info. A failed fetch never writes it, so an older good
        /// copy survives a failed refresh. While it is null, every call goes to the network.
        /// </summary>
        private static LauncherInfo _launcherInfoCache;
        /// <summary>
        /// One-slot semaphore so concurrent first callers produce a single request. It is a
        /// SemaphoreSlim rather than a lock because the guarded body awaits.
        /// </summary>
        private static readonly SemaphoreSlim _launcherInfoLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// While the server says the gated manifest isn't ready, don't ask again on every
        /// step — wait until this time before the next round-trip.
        /// </summary>
        private static DateTime _gatedManifestRetryAt = DateTime.MinValue;

        /// <summary>
        /// Returns the cached info unless forceRefresh is set, otherwise fetches once under
        /// _launcherInfoLock. Network errors, non-2xx answers (EnsureSuccessStatusCode throws) and
        /// JSON errors are logged and return null. A failed forced refresh therefore returns null
        /// even though an older copy is still cached and will be served to the next non-forced
        /// call.
        /// </summary>
        public static async Task<LauncherInfo> GetLauncherInfoAsync(bool forceRefresh = false)
        {
            // Lock-free fast path: a plain reference read of the cache, so the common case never
            // touches the semaphore.
            if (!forceRefresh && _launcherInfoCache != null) return _launcherInfoCache;
            await _launcherInfoLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-checked after acquiring the semaphore. A caller that waited while another
                // caller fetched returns that result instead of requesting again.
                if (!forceRefresh && _launcherInfoCache != null) return _launcherInfoCache;
                using (var resp = await _http.GetAsync(LauncherInfoUrl).ConfigureAwait(false))
                {
                    resp.EnsureSuccessStatusCode();
                    var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // If FromJson yields null, null is cached, and the fast path above keeps
                    // refetching on later calls.
                    _launcherInfoCache = LauncherInfo.FromJson(body);
                    // The icon host is reconfigured after every successful fetch, including forced
                    // refreshes. A null info passes a null base through the ?. operator.
                    IconCdn.Configure(_launcherInfoCache?.IconBase);
                    return _launcherInfoCache;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("GetLauncherInfo failed", ex);
                return null;
            }
            finally
            {
                // In finally, so an early return or an exception inside the try still releases the
                // slot. Without it, every later call would wait forever.
                _launcherInfoLock.Release();
            }
        }

        public static async Task<(bool mustUpdate, string oldVersion, string target)> CompareLauncherVersionAsync()
        {
            var info = await GetLauncherInfoAsync().ConfigureAwait(false);
            if (info == null) return (false, null, null);
            var current = Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            return info.LauncherVersion != current ? (true, current, info.LauncherVersion) : (false, null, null);
        }

        /// <summary>
        /// Fetches the manifest once per Patch Files check: first the authenticated
        /// server copy, then the public copy.
        ///
        /// Null means nothing could be fetched — the update state is unknown. An empty
        /// list is a real answer.
        /// </summary>
        public static async Task<List<GameFile>> GetGameFilesAsync()
        {
            // Sits outside the try below, so a DownloadLockedException from the gated fetch
            // reaches the caller instead of becoming null. The channel is read from settings on
            // every call, giving "test" or "live" in the query.
            var gated = await GetGatedGameFilesAsync(AuthBase + "/launcher/manifest?channel=" + (SettingsManager.Current.IsTestServer ? "test" : "live")).ConfigureAwait(false);
            // Any non-null server list wins, an empty one included. Only null falls through to the
            // public copy.
            if (gated != null) return gated;

            // AssetsBaseUrl re-reads the test-server flag, so a channel switch takes effect on the
            // next check. ManifestCache keeps one URL at a time. Alternating between the gated and
            // public URLs replaces the cached entry, and the next request for the other URL goes
            // out without validators.
            var url = AssetsBaseUrl() + "/GameFileList.json";
            try
            {
                // ETag/Last-Modified: a 304 says the cached manifest is still current
                // without downloading it again.
                var cached = ManifestCache.Load(url);
                // false: the public host is queried without a bearer.
                var fetch = await ConditionalGetAsync(url, cached?.ETag, cached?.LastModified, false).ConfigureAwait(false);
                // A 304 is used only when a cached list exists. Validators come from that cache,
                // so a 304 without one is not expected; if one arrives, the null body below turns
                // it into an unknown state.
                if (fetch.NotModified && cached != null) return cached.Files;

                // Non-2xx answers arrive here too, because ReadIfSuccessAsync gave a null body.
                // The throw routes them to the catch, which returns null.
                if (fetch.Body == null) throw new HttpRequestException("GameFileList.json: no response body.");
                // A body that does not parse is treated as unknown. Nothing is saved, so the
                // previous cache entry stays in memory and on disk.
                var files = GameFile.FromJson(fetch.Body) ?? throw new FormatException("GameFileList.json did not parse.");
                // The raw body is stored, not the parsed list. Load re-parses it with
                // GameFile.FromJson when it comes from disk.
                ManifestCache.Save(url, fetch.Body, files, fetch.ETag, fetch.LastModified);
                return files;
            }
            catch (Exception ex)
            {
                // Logged at Error level; the gated path logs at Warn because this public copy is
                // still behind it, and nothing is behind this one.
                Logger.Error("GetGameFiles failed — update state is unknown", ex);
                return null;
            }
        }

        /// <summary>
        /// The server-side file list, addressed with the account's Bearer token. Returns
        /// null when it cannot say — the caller then falls back to the public copy.
        /// A refusal that names an access lock is raised as DownloadLockedException.
        /// </summary>
        internal static async Task<List<GameFile>> GetGatedGameFilesAsync(string url)
        {
            // Returns null at once when signed out, or until the time set by a 404 has passed. For
            // example, a 404 at time T makes every call before T + 10 minutes skip the request and
            // use the public copy.
            if (!Session.Current.IsLoggedIn || DateTime.UtcNow < _gatedManifestRetryAt) return null;
            try
            {
                // Keyed by URL: a channel change is a different URL.
                var cached = ManifestCache.Load(url);
                // true: the bearer goes with this request, so a 401 here can raise SessionExpired
                // inside ReadIfSuccessAsync.
                var fetch = await ConditionalGetAsync(url, cached?.ETag, cached?.LastModified, true).ConfigureAwait(false);
                if (fetch.NotModified && cached != null) return cached.Files;

                // Only a 403 whose JSON names a code AccessCodes recognises becomes
                // DownloadLockedException. A 403 with any other body falls through, Body is null,
                // and the method returns null.
                if (fetch.Status == 403 && TryReadAccessLock(fetch.ErrorBody, out var lockCode, out var lockMessage))
                    throw new DownloadLockedException(lockCode, lockMessage);
                // A 404 sets the back-off; other failures do not. The back-off is kept in a static
                // field, so it applies to both channels.
                if (fetch.Status == 404)
                {
                    // Not ready yet: stop asking for a while.
                    _gatedManifestRetryAt = DateTime.UtcNow.AddMinutes(10);
                    return null;
                }
                // A dropped read gets no cache write.
                if (fetch.Body == null) return null;
                // An unparseable 2xx body is treated like no answer: null, with nothing written to
                // the cache.
                var files = GameFile.FromJson(fetch.Body);
                if (files == null) return null;
                ManifestCache.Save(url, fetch.Body, files, fetch.ETag, fetch.LastModified);
                return files;
            }
            catch (DownloadLockedException)
            {
                // Rethrown so the general catch below cannot swallow it into a null. That path is
                // how GetGameFilesAsync lets the lock reach the UI.
                throw;
            }
            catch (Exception ex)
            {
                // Failures here are logged at Warn only. HTTP errors were already logged and
                // recorded by ReadIfSuccessAsync.
                Logger.Warn("Server file list unavailable; using the public copy", ex);
                return null;
            }
        }

        /// <summary>
        /// Reads a refusal body such as {"code":" Discord ","message":""}. The code is trimmed and
        /// lower-cased to "discord". If AccessCodes.IsKnown accepts it, the blank message is
        /// replaced with the built-in Discord sentence. Returns false, with both outputs null, for
        /// a missing or unknown code, a non-object body, or unparseable text.
        /// </summary>
        private static bool TryReadAccessLock(string body, out string code, out string message)
        {
            code = null;
            message = null;
            try
            {
                // The ?? keeps null out of JObject.Parse. An empty string still throws, and the
                // catch turns that into false.
                var json = JObject.Parse(body ?? "");
                var c = ((string)json["code"])?.Trim().ToLowerInvariant();
                if (!AccessCodes.IsKnown(c)) return false;

                code = c;
                var m = (string)json["message"];
                // Any non-blank server message wins and is trimmed. The defaults match exact
                // codes; any other known code gets the generic sentence.
                message = !string.IsNullOrWhiteSpace(m)
                    ? m.Trim()
                    : c == "discord" ? "Link your Discord account to download and play."
                    : c == "whitelist" ? "The server is in invite-only mode."
                    : "The server didn't let this account into the game.";
                return true;
            }
            catch
            {
                // Any parse failure, e.g. a top-level JSON array, means "not an access lock".
                return false;
            }
        }

        /// <summary>
        /// A GET that says "you already have this" when it does, instead of paying for
        /// the body. Sends only one validator: the ETag when there is one, else the
        /// Last-Modified date.
        /// </summary>
        private static async Task<ConditionalResult> ConditionalGetAsync(string url, string etag, string lastModified, bool useAuth)
        {
            // Runs on the shared 20-second client and serves both manifests and the icon map.
            // Callers pass back the ETag and Last-Modified values they stored from an earlier
            // ConditionalResult.
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                if (useAuth) AddBearer(req);
                EntityTagHeaderValue parsedTag;
                // An ETag that doesn't parse as an entity tag is dropped without error, and the
                // Last-Modified date is tried instead. With neither, the request is a plain GET.
                if (!string.IsNullOrEmpty(etag) && EntityTagHeaderValue.TryParse(etag, out parsedTag)) req.Headers.IfNoneMatch.Add(parsedTag);
                else if (!string.IsNullOrEmpty(lastModified) && DateTimeOffset.TryParse(lastModified, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var since)) req.Headers.IfModifiedSince = since;
                using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                {
                    // Returns before the body is read, with Body null. Callers must therefore test
                    // NotModified before Body.
                    if (resp.StatusCode == System.Net.HttpStatusCode.NotModified)
                        return new ConditionalResult { NotModified = true, Status = 304 };
                    // Used only in the log line and the recorded failure. API URLs lose the
                    // AuthBase prefix (e.g. "/launcher/manifest?channel=live"); asset-host URLs
                    // are shown in full.
                    var path = url.StartsWith(AuthBase, StringComparison.OrdinalIgnoreCase) ? url.Substring(AuthBase.Length) : url;
                    // For a non-2xx status this logs, records the failure, and may raise
                    // SessionExpired on a 401. It returns null in that case.
                    var body = await ReadIfSuccessAsync(resp, "GET", path).ConfigureAwait(false);
                    // On success, Body holds the text (possibly empty) and ErrorBody is null. On
                    // failure, Body is null and ErrorBody holds the refusal text that
                    // TryReadAccessLock inspects. LastModified is kept in RFC 1123 ("R") form,
                    // which the request side parses back with AssumeUniversal.
                    return new ConditionalResult
                    {
                        Status = (int)resp.StatusCode,
                        Body = body,
                        ErrorBody = body == null ? await resp.Content.ReadAsStringAsync().ConfigureAwait(false) : null,
                        ETag = resp.Headers.ETag?.ToString(),
                        LastModified = resp.Content.Headers.LastModified?.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    };
                }
            }
        }

        /// <summary>
        /// Field bag for one conditional fetch. Status is 304 together with NotModified; otherwise
        /// it is the response's numeric code.
        /// </summary>
        internal sealed class ConditionalResult
        {
            public bool NotModified;
            public int Status;
            public string Body;         // null when nothing arrived or on 304
            public string ETag;
            public string LastModified;
            public string ErrorBody;    // on a non-success, the response body
        }

        /// <summary>
        /// The last manifest read, with the validators that came with it, in memory
        /// and on disk. Keyed by URL.
        /// </summary>
        private static class ManifestCache
        {
            /// <summary>
            /// One cached manifest: the URL it was fetched from, its validators and the parsed
            /// list.
            /// </summary>
            internal sealed class Entry
            {
                public string Url;
                public string ETag;
                public string LastModified;
                public List<GameFile> Files;
            }

            /// <summary>
            /// _gate serialises Load and Save within this process, so the memory slot and the two
            /// files are never read mid-update by another call here.
            /// </summary>
            private static readonly object _gate = new object();
            /// <summary>
            /// A single slot: a Load for another URL misses it and goes to disk.
            /// </summary>
            private static Entry _mem;

            /// <summary>
            /// The folder is created only by Save. Load copes with its absence through the
            /// File.Exists check.
            /// </summary>
            private static string Dir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalviRo");
            /// <summary>
            /// One body file and one meta file for all URLs: saving any URL overwrites the previous
            /// entry.
            /// </summary>
            private static string BodyPath => Path.Combine(Dir, "manifest-cache.json");
            private static string MetaPath => Path.Combine(Dir, "manifest-cache.meta");

            /// <summary>
            /// Memory first, then disk. The disk copy is used only when the meta file's first line
            /// equals url exactly (ordinal, case-sensitive). The test-channel manifest URL
            /// therefore never serves the live entry.
            /// </summary>
            public static Entry Load(string url)
            {
                lock (_gate)
                {
                    if (_mem != null && _mem.Url == url) return _mem;
                    try
                    {
                        if (!File.Exists(MetaPath) || !File.Exists(BodyPath)) return null;
                        var meta = File.ReadAllLines(MetaPath);
                        // Fewer than three lines, or a different URL, means there is no usable
                        // entry.
                        if (meta.Length < 3 || meta[0] != url) return null;
                        var files = GameFile.FromJson(File.ReadAllText(BodyPath));
                        if (files == null) return null;
                        // An empty validator line reads back as null, matching the ?? "" Save
                        // uses. The loaded entry then becomes the memory slot.
                        _mem = new Entry { Url = url, Files = files, ETag = meta[1].Length > 0 ? meta[1] : null, LastModified = meta[2].Length > 0 ? meta[2] : null };
                        return _mem;
                    }
                    catch (Exception ex)
                    {
                        // An unreadable cache only costs a full download, so the error goes to the
                        // debug log and the method returns null.
                        Logger.Debug("Manifest cache unreadable: " + ex.Message);
                        return null;
                    }
                }
            }

            /// <summary>
            /// Memory is updated first and unconditionally. Even if the disk write fails, the rest
            /// of this run uses the new list and validators.
            /// </summary>
            public static void Save(string url, string body, List<GameFile> files, string etag, string lastModified)
            {
                lock (_gate)
                {
                    _mem = new Entry { Url = url, Files = files, ETag = etag, LastModified = lastModified };
                    try
                    {
                        Directory.CreateDirectory(Dir);
                        File.WriteAllText(BodyPath, body);
                        // Nulls are written as empty lines so the meta file always has the three
                        // lines Load requires.
                        File.WriteAllLines(MetaPath, new[] { url, etag ?? "", lastModified ?? "" });
                    }
                    catch (Exception ex)
                    {
                        // A failed write is logged at Debug and otherwise ignored. The next run
                        // then fetches in full.
                        Logger.Debug("Manifest cache write failed: " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// The launcher's patch notes, served by the API. Falls back to a single
        /// placeholder entry when they can't be loaded.
        /// </summary>
        public static async Task<List<PatchNote>> GetPatchNotesAsync()
        {
            try
            {
                // GetAsync catches its own errors, so a null feed here is the usual failure path
                // rather than an exception. The bearer is attached whenever the session has a
                // token.
                var feed = await GetAsync<PatchNotesFeed>("/patchnotes?limit=20", useAuth: true);
                // An empty list is treated like a failure and also gets the placeholder.
                if (feed?.Notes != null && feed.Notes.Count > 0) return feed.Notes;
            }
            catch (Exception ex)
            {
                Logger.Warn("GetPatchNotes failed", ex);
            }

            // Never blank the News panel just because the API had a moment of trouble.
            return new List<PatchNote>
            {
                new PatchNote
                {
                    // The placeholder carries the date in local time as yyyy-MM-dd and uses the
                    // same sentence as summary and body.
                    Id = "offline",
                    Version = "v—",
                    Title = "Patch notes unavailable",
                    DateIso = DateTime.Today.ToString("yyyy-MM-dd"),
                    Summary = "Patch notes couldn't load. Try again later.",
                    Body = "Patch notes couldn't load. Try again later.",
                }
            };
        }

        public static Task<List<TopupPackage>> GetTopupPackagesAsync()
        {
            // Null on any failure, as with every GetAsync wrapper here.
            return GetAsync<List<TopupPackage>>("/topup/packages", useAuth: true);
        }

        // ================================================================== Port gate

        /// <summary>Asks the server to open the game port for this machine, sending the
        /// MAC the game will connect with when it can be read.</summary>
        public static async Task<PortGateResponse> OpenGamePortAsync()
        {
            try
            {
                // The MAC lookup runs on a pool thread with the current test-server flag. A null
                // result sends an empty JSON object; otherwise the body is {"gameMac":"…"}.
                var gameMac = await Task.Run(() => MacAddressHelper.GetGameMacAsync(SettingsManager.Current.IsTestServer)).ConfigureAwait(false);
                var json = gameMac == null ? "{}" : JsonConvert.SerializeObject(new { gameMac = gameMac });
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var req = new HttpRequestMessage(HttpMethod.Post, AuthBase + "/launcher/portgate/open") { Content = content })
                {
                    AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // A failed response is checked for a named play lock before giving up. A
                        // 403 without one, or any other status, ends as null two lines down.
                        var body = await ReadIfSuccessAsync(resp, "POST", "/launcher/portgate/open").ConfigureAwait(false);
                        if (body == null) await ThrowIfPlayLockedAsync(resp).ConfigureAwait(false);
                        // A 2xx with an empty body also returns null, the same as a failure.
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        return JsonConvert.DeserializeObject<PortGateResponse>(body);
                    }
                }
            }
            catch (PlayLockedException) { throw; }
            catch (Exception ex)
            {
                // Everything except the lock exception returns null, including MAC lookup and JSON
                // errors. The failure is recorded with status 0, which DescribeRecentFailure shows
                // as "couldn't reach".
                Logger.Warn("POST /launcher/portgate/open failed", ex);
                NoteTransport("POST", "/launcher/portgate/open", ex);
                return null;
            }
        }

        /// <summary>A 403 whose body names an access lock becomes a PlayLockedException.</summary>
        private static async Task ThrowIfPlayLockedAsync(HttpResponseMessage resp)
        {
            // Only 403 is inspected; other statuses return without reading the body.
            if (resp.StatusCode != System.Net.HttpStatusCode.Forbidden) return;
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A 403 naming an unknown code, or carrying a non-JSON body, returns normally and
            // leaves the caller's null path in charge.
            if (TryReadAccessLock(body, out var lockCode, out var lockMessage))
                throw new PlayLockedException(lockCode, lockMessage);
        }

        public static Task<PortGateStatus> AdminPortGateStatusAsync()
            => GetAsync<PortGateStatus>("/admin/portgate/status", useAuth: true);

        /// <summary>
        /// limit goes into the query string as given; what range it accepts is up to the server.
        /// </summary>
        public static Task<List<PortGateGrant>> AdminPortGateGrantsAsync(int limit = 500)
            => GetAsync<List<PortGateGrant>>($"/admin/portgate/grants?limit={limit}", useAuth: true);

        public static async Task<ApiResult> AdminPortGateSetEnforcingAsync(bool enforcing)
        {
            // The message is built from the requested state. The reply's own Success flag and
            // Message are not read: any non-null reply counts as success.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/portgate/enforcing", new { Enforcing = enforcing }, useAuth: true);
            if (parsed == null) return ApiResult.NetworkError();
            return new ApiResult { Success = true, Message = enforcing ? "Enforcing." : "Not enforcing." };
        }

        public static async Task<ApiResult> AdminKickAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>("/admin/kick", new { AccountId = accountId }, useAuth: true);
            // A null reply (transport failure or any non-2xx) becomes NetworkError. Otherwise the
            // server's Success and Message are passed on.
            return parsed == null ? ApiResult.NetworkError() : ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminPortGateRevokeAsync(string ip)
        {
            // ip is sent as the caller wrote it, with no format check here.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/portgate/revoke", new { Ip = ip }, useAuth: true);
            return parsed == null ? ApiResult.NetworkError() : ToApiResult(parsed);
        }

        // ================================================================== Patch notes (admin)

        public static Task<List<AdminPatchNoteRow>> AdminListPatchNotesAsync(int limit = 200)
            => GetAsync<List<AdminPatchNoteRow>>($"/admin/patchnotes?limit={limit}", useAuth: true);

        public static async Task<ApiResult> AdminUpsertPatchNoteAsync(Guid? id, string version, string title, string summary, string body, string tagsCsv, DateTime publishedAt, bool isPublished, bool pinned)
        {
            // Id null creates a note; a Guid updates that note. Tags travel as the single
            // comma-separated string the caller built, and publishedAt is serialised by Newtonsoft
            // in its default ISO 8601 form.
            var req = new
            {
                Id = id,
                Version = version,
                Title = title,
                Summary = summary,
                Body = body,
                Tags = tagsCsv,
                PublishedAt = publishedAt,
                IsPublished = isPublished,
                Pinned = pinned,
            };
            var parsed = await PostJsonAsync<GenericResponse>("/admin/patchnotes", req, useAuth: true);
            // ToApiResult maps a null reply to NetworkError, so callers need no null check of
            // their own.
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDeletePatchNoteAsync(Guid id)
        {
            // DeleteAsync always attaches the bearer, so there is no useAuth flag to pass.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/patchnotes/{id}");
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminPublishPatchNoteAsync(Guid id, bool published)
        {
            // Publish and unpublish share one endpoint; the Published flag in the body picks
            // which.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/patchnotes/{id}/publish", new { Published = published }, useAuth: true);
            return ToApiResult(parsed);
        }

        public static async Task<PatchImageUploadResponse> AdminUploadPatchImageAsync(string filePath, IProgress<int> progress)
        {
            try
            {
                // Existence is checked up front. A file removed between here and the send fails
                // inside ProgressStreamContent. It then ends in the outer catch, with ex.Message
                // as the error.
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    return new PatchImageUploadResponse { Success = false, Error = "File not found." };

                // Pre-flight local cap so we don't even start an upload the server would reject.
                var info = new FileInfo(filePath);
                // 8L * 1024 * 1024 = 8,388,608 bytes. A file of exactly that size is sent; one
                // byte more is refused before any network traffic.
                if (info.Length > 8L * 1024 * 1024)
                    return new PatchImageUploadResponse { Success = false, Error = "File is over the 8 MB cap." };

                using (var content = new MultipartFormDataContent())
                {
                    // The file is not read here. ProgressStreamContent streams it during the send
                    // and reports whole percentages to progress as bytes go out.
                    var fileContent = new ProgressStreamContent(filePath, progress);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue(GuessMimeType(filePath));
                    // The form field is "file", and the part carries the file's own name, e.g.
                    // "banner.png", plus a content type guessed from the extension.
                    content.Add(fileContent, "file", info.Name);

                    using (var req = new HttpRequestMessage(HttpMethod.Post, AuthBase + "/admin/patchnotes/upload-image") { Content = content })
                    {
                        AddBearer(req);
                        // Runs on the long-transfer client with ResponseHeadersRead. SendAsync
                        // returns once headers arrive, and the body is read on the next line.
                        using (var resp = await _httpLong.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                        {
                            // The body is read for every status, because error replies may still
                            // be JSON with an "error" field.
                            var raw = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                            try
                            {
                                var parsed = JsonConvert.DeserializeObject<PatchImageUploadResponse>(raw) ?? new PatchImageUploadResponse();
                                // Success is decided here and never by the server, since the
                                // property is JsonIgnore. It needs a 2xx status and a non-empty
                                // url; a 2xx without a url is a failure.
                                parsed.Success = resp.IsSuccessStatusCode && !string.IsNullOrEmpty(parsed.Url);
                                // A server-supplied error is kept as written. Otherwise the status
                                // fills it in; for example, a 413 with body {} gives "Upload
                                // failed (413).".
                                if (!parsed.Success && string.IsNullOrEmpty(parsed.Error))
                                    parsed.Error = "Upload failed (" + (int)resp.StatusCode + ").";
                                return parsed;
                            }
                            catch
                            {
                                // A non-JSON body, such as an HTML error page, lands here and
                                // reports only the status code.
                                return new PatchImageUploadResponse { Success = false, Error = "Upload failed (" + (int)resp.StatusCode + ")." };
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Patch-image upload failed", ex);
                // Local failures (unreadable file, connection loss) reach the operator as the
                // exception's own message.
                return new PatchImageUploadResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// The extension is lower-cased first, so "photo.JPG" maps to image/jpeg. Anything else,
        /// including a file with no extension (GetExtension gives ""), is sent as
        /// application/octet-stream.
        /// </summary>
        private static string GuessMimeType(string path)
        {
            switch (Path.GetExtension(path)?.ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                default: return "application/octet-stream";
            }
        }

        private static string AssetsBaseUrl()
        {
            // Read on every call, so flipping the test-server setting switches hosts without a
            // restart.
            return SettingsManager.Current.IsTestServer ? TestAssetsBase : ProdAssetsBase;
        }

        // ================================================================== Auth / Accounts

        public static async Task<LoginResult> LoginAsync(string userId, string password)
        {
            // The outcome ladder: a 5xx status gives ServerError, and a blank body also gives
            // ServerError. Otherwise the body is parsed even for a 4xx status, because refusals
            // carry their reason in JSON, which ToLoginResult sorts. Only transport failures and
            // timeouts give NetworkError. The body is form-encoded, and the device token is looked
            // up with the user id exactly as typed.
            try
            {
                // Form-encoded. A null value is sent as "".
                var body = new FormUrlEncodedContent(new[]
                {
                    new KeyValuePair<string, string>("Username", userId ?? string.Empty),
                    new KeyValuePair<string, string>("Password", password ?? string.Empty),
                    new KeyValuePair<string, string>("Mac", MacAddressHelper.GetActiveAdapterMac()),
                    new KeyValuePair<string, string>("Hwid", HardwareId.Get()),
                    new KeyValuePair<string, string>("Fingerprint", HardwareFingerprint.ToJson()),
                    new KeyValuePair<string, string>("DeviceToken", TrustedDeviceStore.Load(userId) ?? string.Empty),
                    new KeyValuePair<string, string>("DeviceLabel", DeviceLabel),
                });
                // Sent with plain PostAsync and no bearer, because login is anonymous. It runs on
                // the shared 20-second client, so a stalled login server ends in the
                // TaskCanceledException branch after about 20 seconds.
                using (var resp = await _http.PostAsync(AuthBase + "/auth/login", body).ConfigureAwait(false))
                {
                    // A 5xx means the server was reached and failed — "couldn't reach"
                    // would be the wrong thing to say.
                    if ((int)resp.StatusCode >= 500)
                        return new LoginResult { Outcome = LoginOutcome.ServerError, Message = "The login server reported an error." };

                    // The body is read regardless of status; 4xx replies carry the refusal text.
                    var responseBody = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // An empty answer means the server was reached but sent nothing back.
                    if (string.IsNullOrWhiteSpace(responseBody))
                        return new LoginResult { Outcome = LoginOutcome.ServerError, Message = "The login server didn't respond. Try again." };

                    // If FromJson yields null, ToLoginResult reports InvalidCredentials with the
                    // default message.
                    return ToLoginResult(LoginResponse.FromJson(responseBody));
                }
            }
            catch (HttpRequestException ex)
            {
                Logger.Warn("Login network error", ex);
                // Connection-level failures land here (DNS, refused connection, TLS), and the user
                // is told the server couldn't be reached.
                return new LoginResult { Outcome = LoginOutcome.NetworkError, Message = "Couldn't reach the login server." };
            }
            catch (TaskCanceledException ex)
            {
                // The shared client's 20-second timeout surfaces as this exception type.
                Logger.Warn("Login timeout", ex);
                return new LoginResult { Outcome = LoginOutcome.NetworkError, Message = "Login server didn't respond." };
            }
            catch (Exception ex)
            {
                Logger.Error("Login unexpected", ex);
                // Anything else, e.g. an exception from the hardware identifier helpers or the
                // trusted-device store, is reported as a server error.
                return new LoginResult { Outcome = LoginOutcome.ServerError, Message = "Unexpected error during login." };
            }
        }

        /// <summary>
        /// Recomputed on every read: the launcher label plus the machine name in parentheses. If
        /// the machine name can't be read, the bare label is used.
        /// </summary>
        private static string DeviceLabel
        {
            get
            {
                try
                {
                    return "TalviRo launcher (" + Environment.MachineName + ")";
                }
                catch
                {
                    return "TalviRo launcher";
                }
            }
        }

        /// <summary>
        /// Shared by password login and second-factor verification. Checks run in a fixed order and
        /// the first match wins: second factor pending, second factor blocked, any other
        /// unauthenticated reply, then success.
        /// </summary>
        private static LoginResult ToLoginResult(LoginResponse parsed)
        {
            // Store the mark the server handed out, if any.
            if (parsed != null && !string.IsNullOrEmpty(parsed.PlantMark))
                BanMark.Plant(parsed.PlantMark);

            // The password was right and a second factor is pending.
            if (parsed != null && parsed.TwoFactorRequired && !string.IsNullOrEmpty(parsed.Challenge))
                return new LoginResult { Outcome = LoginOutcome.TwoFactorRequired, Message = parsed.Message, Challenge = parsed.Challenge };

            // Blocked counts only when Authenticated is false. An authenticated reply with
            // TwoFactorBlocked set still falls through to Success.
            if (parsed != null && !parsed.Authenticated && parsed.TwoFactorBlocked)
                return new LoginResult { Outcome = LoginOutcome.TwoFactorFailed, Message = parsed.Message };

            // A null parse lands here too, with the default message.
            if (parsed == null || !parsed.Authenticated)
            {
                var msg = parsed?.Message ?? "Invalid username or password.";
                // The outcome is picked from the message text, and "locked" is tested before
                // "link". "Account locked; link Discord" is AccountLocked. The default "Invalid username
                // or password." contains neither word and becomes InvalidCredentials. "link" also
                // matches inside words such as "unlinked".
                var outcome = msg.IndexOf("locked", StringComparison.OrdinalIgnoreCase) >= 0
                    ? LoginOutcome.AccountLocked
                    : msg.IndexOf("link", StringComparison.OrdinalIgnoreCase) >= 0
                        ? LoginOutcome.NotLinked
                        : LoginOutcome.InvalidCredentials;
                return new LoginResult { Outcome = outcome, Message = msg };
            }

            // The token and recovery-code fields are copied through unchanged. Nothing here stores
            // them; that is left to the caller.
            return new LoginResult
            {
                Outcome = LoginOutcome.Success,
                User = parsed.User,
                Token = parsed.Token,
                TokenExpiresAt = parsed.TokenExpiresAt,
                HasRecoveryCode = parsed.HasRecoveryCode,
                GeneratedRecoveryCode = parsed.GeneratedRecoveryCode,
                DeviceToken = parsed.DeviceToken,
            };
        }

        /// <summary>Finishes a sign-in that paused at a second factor, carrying the
        /// server's challenge.</summary>
        public static async Task<LoginResult> VerifyLoginAsync(string challenge, string code, bool rememberDevice)
        {
            // Sent as JSON, not form-encoded like LoginAsync, and without a bearer. The same
            // device identifiers as the first step go with it, plus the remember-device choice and
            // the label.
            var parsed = await PostJsonAsync<LoginResponse>("/auth/login/verify", new
            {
                Challenge = challenge,
                Code = code,
                RememberDevice = rememberDevice,
                DeviceLabel = DeviceLabel,
                Mac = MacAddressHelper.GetActiveAdapterMac(),
                Hwid = HardwareId.Get(),
                Fingerprint = HardwareFingerprint.ToJson(),
            }, useAuth: false).ConfigureAwait(false);

            // PostJsonAsync returns null both for a transport failure and for any non-2xx reply,
            // and both become NetworkError here. Only a 2xx reply reaches ToLoginResult.
            if (parsed == null)
                return new LoginResult { Outcome = LoginOutcome.NetworkError, Message = "Couldn't reach the login server." };
            return ToLoginResult(parsed);
        }

        /// <summary>Asks the server to send the sign-in code again for a pending challenge.</summary>
        public static Task<TwoFactorStart> ResendLoginCodeAsync(string challenge)
            => PostJsonAsync<TwoFactorStart>("/auth/login/resend", new { Challenge = challenge }, useAuth: false);

        /// <summary>The server's two-factor state for the signed-in account.</summary>
        public static Task<TwoFactorStatus> GetTwoFactorStatusAsync()
        {
            // Null when there is no session token or on any failure.
            return GetAsync<TwoFactorStatus>("/auth/2fa/status", useAuth: true);
        }

        public static Task<TwoFactorStart> TwoFactorEnableStartAsync(string currentPassword)
        {
            // Only the password goes with this start step. The confirm step below takes the
            // challenge string from the reply together with the code.
            return PostJsonAsync<TwoFactorStart>("/auth/2fa/enable/start", new { CurrentPassword = currentPassword }, useAuth: true);
        }

        public static Task<TwoFactorConfirm> TwoFactorEnableConfirmAsync(string challenge, string code)
        {
            // Unlike the disable confirm, this sends the device label along with the challenge and
            // code.
            return PostJsonAsync<TwoFactorConfirm>("/auth/2fa/enable/confirm", new
            {
                Challenge = challenge,
                Code = code,
                DeviceLabel = DeviceLabel,
            }, useAuth: true);
        }

        public static Task<TwoFactorStart> TwoFactorDisableStartAsync(string currentPassword)
        {
            // Mirrors the enable start: re-sends the current password with the bearer.
            return PostJsonAsync<TwoFactorStart>("/auth/2fa/disable/start", new { CurrentPassword = currentPassword }, useAuth: true);
        }

        public static Task<TwoFactorConfirm> TwoFactorDisableConfirmAsync(string challenge, string code)
        {
            return PostJsonAsync<TwoFactorConfirm>("/auth/2fa/disable/confirm", new
            {
                Challenge = challenge,
                Code = code,
            }, useAuth: true);
        }

        /// <summary>Resends the code for a pending enable/disable challenge.</summary>
        public static Task<TwoFactorStart> TwoFactorResendAsync(string challenge)
        {
            // Unlike ResendLoginCodeAsync, this attaches the bearer, because the enable and
            // disable flows run inside a live session.
            return PostJsonAsync<TwoFactorStart>("/auth/2fa/resend", new { Challenge = challenge }, useAuth: true);
        }

        public static async Task<ApiResult> TwoFactorForgetDevicesAsync(string currentPassword)
        {
            // Sends the current password with the bearer and passes the server's answer back as an
            // ApiResult.
            var parsed = await PostJsonAsync<GenericResponse>("/auth/2fa/devices/forget", new { CurrentPassword = currentPassword }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDisableTwoFactorAsync(Guid accountId)
        {
            // The account id travels in the path; the body is an empty JSON object.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/2fa/disable", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// The Task&lt;bool&gt; from SendAuthedAsync is returned as a plain Task. Callers can wait
        /// for completion but cannot learn whether the server accepted the logout.
        /// </summary>
        public static Task LogoutAsync()
            => SendAuthedAsync<object>(HttpMethod.Post, "/auth/logout", null);

        public static async Task<RegisterResult> RegisterAsync(string userId, string password, string email, string birthDateIso, string referrer = null)
        {
            // Sent without a bearer. BirthDateIso travels as the caller's string. A blank referrer
            // becomes JSON null and any other is trimmed, e.g. "  ab12 " becomes "ab12".
            var req = new
            {
                Username = userId,
                Password = password,
                Email = email,
                BirthDateIso = birthDateIso,
                Mac = MacAddressHelper.GetActiveAdapterMac(),
                Hwid = HardwareId.Get(),
                Fingerprint = HardwareFingerprint.ToJson(),
                Referrer = string.IsNullOrWhiteSpace(referrer) ? null : referrer.Trim(),
            };
            var parsed = await PostJsonAsync<RegisterResponse>("/auth/register", req, useAuth: false);
            // Null covers both an unreachable server and any non-2xx reply.
            if (parsed == null) return new RegisterResult { Success = false, Message = "Couldn't reach the server." };
            // As with login, the mark is planted before success is known.
            if (!string.IsNullOrEmpty(parsed.PlantMark))
                BanMark.Plant(parsed.PlantMark);
            // Message falls back to "OK" or "Registration failed." when the server sends none.
            // Field and UserId are passed through as given.
            return new RegisterResult
            {
                Success = parsed.Success,
                Message = parsed.Message ?? (parsed.Success ? "OK" : "Registration failed."),
                RecoveryCode = parsed.RecoveryCode,
                UserId = parsed.UserId,
                Field = parsed.Field,
            };
        }

        /// <summary>POST /auth/change-password. Requires a live session and the CURRENT
        /// password, which the server re-checks before changing anything.</summary>
        public static async Task<ApiResult> ChangePasswordAsync(string currentPassword, string newPassword)
        {
            var req = new { CurrentPassword = currentPassword, NewPassword = newPassword };
            // Both passwords go in one JSON body with the bearer.
            var parsed = await PostJsonAsync<GenericResponse>("/auth/change-password", req, useAuth: true);
            return ToApiResult(parsed);
        }

        /// <summary>Signs this account out of every other session.</summary>
        public static async Task<ApiResult> ForceLogoutOtherSessionsAsync()
        {
            // An empty JSON object is the body; the bearer decides which account's other sessions
            // are meant.
            var parsed = await PostJsonAsync<GenericResponse>("/account/sessions/force-logout-others", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // The recovery code alone identifies the account for a reset.
        public static async Task<ResetResult> ResetPasswordAsync(string userId, string recoveryCode, string newPassword)
        {
            // RecoveryCode.Normalize runs before sending, so the server receives the code in
            // Normalize's form rather than as typed. Sent without a bearer, since the user is not
            // signed in.
            var req = new { Username = userId, RecoveryCode = RecoveryCode.Normalize(recoveryCode), NewPassword = newPassword };
            var parsed = await PostJsonAsync<ResetPasswordResponse>("/auth/reset-password", req, useAuth: false);
            // The reply may ask for a second factor. ToResetResult copies TwoFactorRequired and
            // Challenge for VerifyResetPasswordAsync.
            return ToResetResult(parsed);
        }

        public static async Task<ResetResult> VerifyResetPasswordAsync(string userId, string recoveryCode, string newPassword, string challenge, string code)
        {
            // The second step sends everything from the first again, plus the challenge and the
            // code, with the recovery code normalised the same way.
            var req = new { Username = userId, RecoveryCode = RecoveryCode.Normalize(recoveryCode), NewPassword = newPassword, Challenge = challenge, Code = code };
            var parsed = await PostJsonAsync<ResetPasswordResponse>("/auth/reset-password/verify", req, useAuth: false);
            return ToResetResult(parsed);
        }

        public static Task<TwoFactorStart> ResendResetCodeAsync(string challenge)
            => PostJsonAsync<TwoFactorStart>("/auth/reset-password/resend", new { Challenge = challenge }, useAuth: false);

        /// <summary>
        /// NetworkError is set only for a null reply. Otherwise each field of the answer is copied,
        /// and a missing message becomes "OK" or "Reset failed." depending on Success.
        /// </summary>
        private static ResetResult ToResetResult(ResetPasswordResponse parsed)
        {
            if (parsed == null) return new ResetResult { NetworkError = true, Message = "Couldn't reach the server. Check your connection." };
            return new ResetResult
            {
                Success = parsed.Success,
                Message = parsed.Message ?? (parsed.Success ? "OK" : "Reset failed."),
                RecoveryCode = parsed.RecoveryCode,
                TwoFactorRequired = parsed.TwoFactorRequired,
                TwoFactorBlocked = parsed.TwoFactorBlocked,
                Challenge = parsed.Challenge,
            };
        }

        public static async Task<ApiResult> RegenerateRecoveryCodeAsync(string currentPassword)
        {
            var req = new { CurrentPassword = currentPassword };
            // Needs the bearer and the current password. Any new code comes back in
            // ApiResult.RecoveryCode through ToApiResult.
            var parsed = await PostJsonAsync<GenericResponse>("/auth/regenerate-recovery-code", req, useAuth: true);
            return ToApiResult(parsed);
        }

        // ================================================================== Account profile

        public static Task<BalanceResponse> GetBalanceAsync() => GetAsync<BalanceResponse>("/account/balance", useAuth: true);

        /// <summary>
        /// Default page size 50; the limit is passed to the server unchanged.
        /// </summary>
        public static Task<List<LedgerEntry>> GetLedgerAsync(int limit = 50)
            => GetAsync<List<LedgerEntry>>($"/account/ledger?limit={limit}", useAuth: true);

        public static Task<List<PurchaseHistoryEntry>> GetPurchaseHistoryAsync(int limit = 50)
            => GetAsync<List<PurchaseHistoryEntry>>($"/account/purchases?limit={limit}", useAuth: true);

        public static Task<List<InGamePurchaseEntry>> GetInGamePurchasesAsync(int limit = 50)
            => GetAsync<List<InGamePurchaseEntry>>($"/account/ingame-purchases?limit={limit}", useAuth: true);

        // ============================================================ Shop / gift codes

        public static Task<ShopCatalog> GetShopCatalogAsync()
            => GetAsync<ShopCatalog>("/shop/catalog", useAuth: false);

        public static async Task<PurchaseResult> PurchaseShopItemAsync(int shopItemId)
        {
            // A null reply (transport failure or non-2xx) is reported as unreachable. Otherwise
            // the server's Success, Message and NewBalance are passed on.
            var parsed = await PostJsonAsync<PurchaseResponse>("/shop/purchase", new { ShopItemId = shopItemId }, useAuth: true).ConfigureAwait(false);
            if (parsed == null) return new PurchaseResult { Success = false, Message = "Couldn't reach the server." };
            return new PurchaseResult { Success = parsed.Success, Message = parsed.Message, NewBalance = parsed.NewBalance };
        }

        public static async Task<RedeemResult> RedeemGiftCodeAsync(string code)
        {
            // The code is sent as typed, with no trimming or case change.
            var parsed = await PostJsonAsync<RedeemGiftCodeResponse>("/giftcode/redeem", new { Code = code }, useAuth: true).ConfigureAwait(false);
            if (parsed == null) return new RedeemResult { Success = false, Message = "Couldn't reach the server." };
            return new RedeemResult
            {
                Success = parsed.Success,
                Message = parsed.Message,
                CashAwarded = parsed.CashAwarded,
                ItemsAwarded = parsed.ItemsAwarded,
                NewBalance = parsed.NewBalance,
            };
        }

        // ============================================================ Admin

        public static Task<List<AdminUserSummary>> AdminListUsersAsync(string search = null, int limit = 100, int offset = 0)
            => GetAsync<List<AdminUserSummary>>(
                string.IsNullOrWhiteSpace(search)
                    ? $"/admin/users?limit={limit}&offset={offset}"
                    : $"/admin/users?search={Uri.EscapeDataString(search)}&limit={limit}&offset={offset}",
                useAuth: true);

        /// <summary>
        /// The Guid prints in its default dashed form in the path.
        /// </summary>
        public static Task<AdminUserDetail> AdminGetUserAsync(Guid accountId)
            => GetAsync<AdminUserDetail>($"/admin/users/{accountId}", useAuth: true);

        public static Task<List<LedgerEntry>> AdminGetUserLedgerAsync(Guid accountId, int limit = 100)
            => GetAsync<List<LedgerEntry>>($"/admin/users/{accountId}/ledger?limit={limit}", useAuth: true);

        public static Task<List<PurchaseHistoryEntry>> AdminGetUserPurchasesAsync(Guid accountId, int limit = 100)
            => GetAsync<List<PurchaseHistoryEntry>>($"/admin/users/{accountId}/purchases?limit={limit}", useAuth: true);

        public static Task<List<InGamePurchaseEntry>> AdminGetUserInGamePurchasesAsync(Guid accountId, int limit = 100)
            => GetAsync<List<InGamePurchaseEntry>>($"/admin/users/{accountId}/ingame-purchases?limit={limit}", useAuth: true);

        /// <summary>
        /// amount is an int while donatedCents is a long. A donatedCents of 0 is sent as 0, not
        /// left out.
        /// </summary>
        public static async Task<ApiResult> AdminGrantCashAsync(Guid accountId, int amount, string note, long donatedCents = 0)
        {
            // Example: a grant recorded against a 19.99 donation would pass donatedCents 1999.
            var req = new { Amount = amount, Note = note, DonatedCents = donatedCents };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/grant-cash", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<List<AdminIdentifierBan>> AdminListBansAsync(int limit = 200)
            => GetAsync<List<AdminIdentifierBan>>($"/admin/bans?limit={limit}", useAuth: true);

        /// <summary>
        /// Per-account device bans, addressed by the account Guid in the path.
        /// </summary>
        public static Task<List<AdminAccountDeviceBan>> AdminListAccountDeviceBansAsync(Guid accountId)
            => GetAsync<List<AdminAccountDeviceBan>>($"/admin/users/{accountId}/device-bans", useAuth: true);

        // Remove the selected marked devices (ids null = every identifier).
        public static async Task<ApiResult> AdminClearAccountDeviceBansAsync(Guid accountId, long[] ids = null)
        {
            // A null ids array serialises as "Ids": null, since Newtonsoft writes null members by
            // default.
            var body = new { Ids = ids };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/device-bans/clear", body, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ============================================================ Alt lookup

        public static Task<List<AdminAltAccount>> AdminListAltsAsync(Guid accountId)
            => GetAsync<List<AdminAltAccount>>($"/admin/users/{accountId}/alts", useAuth: true);

        // The alt report, grouped by the chosen identifiers.
        public static Task<AltGroups> AdminAltGroupsAsync(IEnumerable<string> by, bool staff)
            => GetAsync<AltGroups>("/admin/alts?by=" + Uri.EscapeDataString(string.Join(",", by)) + "&staff=" + (staff ? "true" : "false"), useAuth: true);

        // Every account tied to one account.
        public static Task<AltAccountView> AdminAltsForAccountAsync(Guid accountId)
            => GetAsync<AltAccountView>($"/admin/alts/account/{accountId}", useAuth: true);

        /// <summary>
        /// Both flags travel as the literal strings "true" and "false".
        /// </summary>
        public static Task<HwidChanges> AdminHwidChangesAsync(bool unseenOnly, bool samePc, int limit = 300)
            => GetAsync<HwidChanges>("/admin/alts/changes?unseenOnly=" + (unseenOnly ? "true" : "false") + "&samePc=" + (samePc ? "true" : "false") + "&limit=" + limit, useAuth: true);

        public static Task<HwidChangeCount> AdminHwidChangeCountAsync()
            => GetAsync<HwidChangeCount>("/admin/alts/changes/count", useAuth: true);

        public static async Task<ApiResult> AdminMarkHwidChangesSeenAsync(IEnumerable<long> ids)
        {
            // A null sequence sends {"All":true}. An empty sequence sends {"Ids":[]}, which is a
            // different request. The ids are enumerated once, here.
            var body = ids == null ? (object)new { All = true } : new { Ids = ids.ToList() };
            return ToApiResult(await PostJsonAsync<GenericResponse>("/admin/alts/changes/seen", body, useAuth: true));
        }

        // One account's characters.
        public static Task<List<AdminCharacter>> AdminListCharactersAsync(Guid accountId)
            => GetAsync<List<AdminCharacter>>($"/admin/users/{accountId}/characters", useAuth: true);

        public static async Task<ApiResult> AdminAddTitleAsync(Guid accountId, int titleKey)
        {
            // The title key is sent as an integer in a JSON body.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/title", new { TitleKey = titleKey }, useAuth: true);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// Needs the bearer; null when signed out or on failure.
        /// </summary>
        public static Task<List<ServerStatus>> GetServerStatusAsync()
            => GetAsync<List<ServerStatus>>("/account/server-status", useAuth: true);

        public static Task<List<TopDonor>> GetTopDonorsAsync(int limit = 20)
            => GetAsync<List<TopDonor>>($"/account/leaderboard/donors?limit={limit}", useAuth: true);

        // /account/me/info — the account's profile. /account/me/stats — the
        // per-character view for the Character panel.
        public static Task<MyInfo> GetMyInfoAsync()
            => GetAsync<MyInfo>("/account/me/info", useAuth: true);

        public static Task<MyStats> GetMyStatsAsync()
            => GetAsync<MyStats>("/account/me/stats", useAuth: true);

        /// <summary>
        /// Sent without a bearer, so it works before sign-in.
        /// </summary>
        public static Task<MaintenanceStatus> GetMaintenanceAsync()
            => GetAsync<MaintenanceStatus>("/account/maintenance", useAuth: false);

        // ============================================================ Discord

        public static Task<DiscordStartResult> DiscordLinkStartAsync()
            => PostJsonAsync<DiscordStartResult>("/account/discord/start", new { }, useAuth: true);

        public static Task<DiscordStatus> DiscordLinkStatusAsync()
            => GetAsync<DiscordStatus>("/account/discord/status", useAuth: true);

        /// <summary>
        /// A POST with an empty JSON object as body, not a GET.
        /// </summary>
        public static Task<DiscordRoleCheck> DiscordRoleCheckAsync()
            => PostJsonAsync<DiscordRoleCheck>("/account/discord/role-check", new { }, useAuth: true);

        public static async Task<ApiResult> DiscordLinkUnlinkAsync()
        {
            var parsed = await PostJsonAsync<GenericResponse>("/account/discord/unlink", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<DiscordBoosterStatus> DiscordBoosterStatusAsync()
            => GetAsync<DiscordBoosterStatus>("/account/discord/booster-status", useAuth: true);

        /// <summary>
        /// A POST with an empty body; the bearer identifies the account.
        /// </summary>
        public static Task<DiscordClaimBoosterResult> DiscordClaimBoosterAsync()
            => PostJsonAsync<DiscordClaimBoosterResult>("/account/discord/claim-booster", new { }, useAuth: true);

        public static Task<AdminDiscordSettings> AdminGetDiscordSettingsAsync()
            => GetAsync<AdminDiscordSettings>("/admin/discord/settings", useAuth: true);

        /// <summary>
        /// The JSON keys are written in camelCase by hand, unlike most bodies in this class, which
        /// use the PascalCase of the anonymous members. s must not be null: the first property read
        /// would throw outside any catch.
        /// </summary>
        public static async Task<ApiResult> AdminSetDiscordSettingsAsync(AdminDiscordSettings s)
        {
            var body = new
            {
                guildId = s.GuildId,
                memberRoleId = s.MemberRoleId,
                linkBonusCash = s.LinkBonusCash,
                linkBonusItemKey = s.LinkBonusItemKey,
                linkBonusItemCount = s.LinkBonusItemCount,
                linkBonusMessage = s.LinkBonusMessage,
                boosterRewardItemKey = s.BoosterRewardItemKey,
                boosterRewardItemCount = s.BoosterRewardItemCount,
                boosterRewardMessage = s.BoosterRewardMessage,
                boosterCooldownDays = s.BoosterCooldownDays,
                wallOfShameChannelId = s.WallOfShameChannelId,
                killFeedChannelId = s.KillFeedChannelId,
                worldChatChannelId = s.WorldChatChannelId,
                staffChatChannelId = s.StaffChatChannelId,
                leaderboardChannelId = s.LeaderboardChannelId,
                statusChannelId = s.StatusChannelId,
                antiCheatChannelId = s.AntiCheatChannelId,
                chatFilterWords = s.ChatFilterWords,
                memberMinPlayHours = s.MemberMinPlayHours,
                memberActiveDays = s.MemberActiveDays,
            };
            var parsed = await PostJsonAsync<GenericResponse>("/admin/discord/settings", body, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<AdminDiscordCheck> AdminDiscordCheckAsync()
            => GetAsync<AdminDiscordCheck>("/admin/discord/check", useAuth: true);

        public static async Task<ApiResult> AdminSetDiscordRequireLinkAsync(bool enabled)
        {
            // Message is always sent empty from this call.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/discord/require-link", new { Enabled = enabled, Message = "" }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<VoteSitesResponse> VoteSitesAsync()
            => GetAsync<VoteSitesResponse>($"/vote/sites", useAuth: true);

        public static Task<List<AdminVoteSite>> AdminVoteSitesAsync()
            => GetAsync<List<AdminVoteSite>>("/admin/vote/sites", useAuth: true);

        public static async Task<ApiResult> AdminSaveVoteSiteAsync(string key, object changes, bool create = false)
        {
            // key is escaped into the path, and "?create=true" is added only for a new site.
            // changes is serialised as given, so the caller decides which fields travel.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/vote/sites/" + Uri.EscapeDataString(key) + (create ? "?create=true" : ""), changes, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// The site key is escaped into the path; the body is an empty object.
        /// </summary>
        public static Task<AdminVoteRotateResult> AdminRotateVoteKeyAsync(string key)
            => PostJsonAsync<AdminVoteRotateResult>("/admin/vote/sites/" + Uri.EscapeDataString(key) + "/rotate-key", new { }, useAuth: true);

        /// <summary>
        /// The site filter is added only when non-blank; limit always leads the query.
        /// </summary>
        public static Task<List<AdminVoteLogRow>> AdminVoteLogAsync(string site = null, int limit = 200)
            => GetAsync<List<AdminVoteLogRow>>("/admin/vote/log?limit=" + limit + (string.IsNullOrWhiteSpace(site) ? "" : "&site=" + Uri.EscapeDataString(site)), useAuth: true);

        public static async Task<ApiResult> AdminSetMaintenanceAsync(bool enabled, string message)
        {
            // Both values go in one body; an empty or null message is sent as given.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/maintenance", new { Enabled = enabled, Message = message }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ------------------------------------------------ Leaderboards + Whitelist

        public static Task<LeaderboardPayload> GetLeaderboardAsync(string cat, string period, int limit = 20)
            => GetAsync<LeaderboardPayload>("/leaderboard?cat=" + Uri.EscapeDataString(cat ?? "kills") + $"&period={Uri.EscapeDataString(period ?? "alltime")}&limit={limit}", useAuth: true);

        public static Task<WhitelistStatus> GetWhitelistStatusAsync()
            => GetAsync<WhitelistStatus>("/account/whitelist-status", useAuth: true);

        public static Task<WhitelistAdminView> AdminGetWhitelistAsync()
            => GetAsync<WhitelistAdminView>("/admin/whitelist", useAuth: true);

        public static Task<AdminWhitelistCheck> AdminWhitelistCheckAsync()
            => GetAsync<AdminWhitelistCheck>("/admin/whitelist/check", useAuth: true);

        // Game-login lock.
        public static Task<AdminGameLoginLock> AdminGetGameLoginLockAsync()
            => GetAsync<AdminGameLoginLock>("/admin/game-login-lock", useAuth: true);

        public static async Task<ApiResult> AdminSetGameLoginLockAsync(bool enabled)
        {
            // Message is always sent empty from this call.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/game-login-lock", new { Enabled = enabled, Message = "" }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSetWhitelistModeAsync(bool enabled, string message)
        {
            // Mode flag and message travel together in one body.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/whitelist/mode", new { Enabled = enabled, Message = message }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSetUserWhitelistAsync(Guid accountId, bool whitelisted)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/whitelist", new { Whitelisted = whitelisted }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// includeInGame is always true; withinSeconds defaults to 90.
        /// </summary>
        public static Task<List<AdminOnlineUser>> AdminGetOnlineUsersAsync(int withinSeconds = 90)
            => GetAsync<List<AdminOnlineUser>>($"/admin/online-users?withinSeconds={withinSeconds}&includeInGame=true", useAuth: true);

        // ============================================================ Transfer / admin actions

        public static async Task<ApiResult> TransferCashAsync(string recipientUserId, long amount, string note)
        {
            // amount is a long here, wider than the int used by AdminGrantCashAsync.
            var req = new { RecipientUserId = recipientUserId, Amount = amount, Note = note };
            var parsed = await PostJsonAsync<GenericResponse>("/account/transfer", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminRemoveBanAsync(long id)
        {
            // Removal is a DELETE by ban id, with the bearer attached by DeleteAsync.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/bans/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminBanUserAsync(Guid accountId, int? minutes, string reason, bool banIp, bool banMac, bool banHwid, bool postToWallOfShame = false)
        {
            // A null minutes is sent as JSON null. The three identifier flags and the
            // wall-of-shame flag are independent.
            var body = new { Minutes = minutes, Reason = reason, BanIp = banIp, BanMac = banMac, BanHwid = banHwid, PostToWallOfShame = postToWallOfShame };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/lock", body, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminUnlockUserAsync(Guid accountId)
        {
            // Empty JSON object body; the account is named only in the path.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/unlock", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminPromoteUserAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/promote", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSetDiscordAgeWaiverAsync(Guid accountId, bool waive)
        {
            // The waive flag goes in the body, so the same call sets and clears it.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/discord-age-waiver", new { Waive = waive }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>Approves or withdraws approval for playing from a virtual machine.</summary>
        public static async Task<ApiResult> AdminSetVmApprovalAsync(Guid accountId, bool approved)
        {
            // The approval flag goes in the body, so one call both grants and withdraws.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/vm-approval", new { Approved = approved }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDemoteUserAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/demote", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ------------------------------------------------ Staff hierarchy

        public static Task<Newtonsoft.Json.Linq.JObject> AdminStaffMeAsync()
            => GetAsync<Newtonsoft.Json.Linq.JObject>("/admin/staff/me", useAuth: true);

        public static Task<Newtonsoft.Json.Linq.JObject> AdminStaffListAsync()
            => GetAsync<Newtonsoft.Json.Linq.JObject>("/admin/staff", useAuth: true);

        public static async Task<ApiResult> AdminSetStaffLevelAsync(Guid accountId, int level)
        {
            // The key is lower-case "level", written by hand.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/staff/users/{accountId}/level", new { level = level }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<Newtonsoft.Json.Linq.JObject> AdminStaffHiddenAsync()
            => GetAsync<Newtonsoft.Json.Linq.JObject>("/admin/staff/hidden", useAuth: true);

        public static async Task<ApiResult> AdminSaveStaffHiddenAsync(string addHidden, string addMain, string remove)
        {
            // All three strings are sent as given; null ones go as JSON null.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/staff/hidden", new { addHidden = addHidden, addMain = addMain, remove = remove }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSaveStaffLadderAsync(Dictionary<string, int> minLevels, Dictionary<int, string> names)
        {
            // Dictionary<int,string> keys serialise as JSON property names, e.g. 3 becomes "3".
            // Dictionary<string,int> keys pass through as written.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/staff/ladder", new { minLevels = minLevels, names = names }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminResetPasswordAsync(Guid accountId, string newPassword, bool generate)
        {
            // generate and newPassword travel together; this side does not decide which one wins.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/reset-password", new { NewPassword = newPassword, Generate = generate }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminRefundPurchaseAsync(Guid purchaseId)
        {
            // Empty body; the purchase Guid is in the path.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/purchases/{purchaseId}/refund", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ============================================================ Shop management

        public static Task<List<AdminCategory>> AdminListCategoriesAsync()
            => GetAsync<List<AdminCategory>>("/admin/shop/categories", useAuth: true);

        public static async Task<ApiResult> AdminUpsertCategoryAsync(int? id, string name, int sortOrder, bool isVisible)
        {
            // Id null creates a category; a number updates that category.
            var req = new { Id = id, Name = name, SortOrder = sortOrder, IsVisible = isVisible };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/shop/categories", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDeleteCategoryAsync(int id)
        {
            // Deleted by numeric id in the path.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/shop/categories/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// The categoryId filter is added only when given; otherwise every subcategory is
        /// requested.
        /// </summary>
        public static Task<List<AdminSubcategory>> AdminListSubcategoriesAsync(int? categoryId = null)
            => GetAsync<List<AdminSubcategory>>(
                categoryId == null ? "/admin/shop/subcategories" : $"/admin/shop/subcategories?categoryId={categoryId}",
                useAuth: true);

        public static async Task<ApiResult> AdminUpsertSubcategoryAsync(int? id, int categoryId, string name, int sortOrder, bool isVisible)
        {
            // As with categories, Id null creates and a number updates.
            var req = new { Id = id, CategoryId = categoryId, Name = name, SortOrder = sortOrder, IsVisible = isVisible };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/shop/subcategories", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDeleteSubcategoryAsync(int id)
        {
            var parsed = await DeleteAsync<GenericResponse>($"/admin/shop/subcategories/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // Single-shot batch sort updates after a local reorder.

        public static async Task<ApiResult> AdminReorderCategoriesAsync(IEnumerable<int> ids)
        {
            // The ids are sent in the order the caller enumerates them, in one request. ToList
            // enumerates the sequence once, here.
            var parsed = await PostJsonAsync<GenericResponse>(
                $"/admin/shop/categories/reorder",
                new { Ids = ids.ToList() },
                useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminReorderSubcategoriesAsync(IEnumerable<(int Id, int CategoryId)> items)
        {
            // Each tuple becomes an {Id, CategoryId} object in the same order, so one call can
            // also move a subcategory under another category.
            var body = items.Select(t => new { Id = t.Id, CategoryId = t.CategoryId }).ToList();
            var parsed = await PostJsonAsync<GenericResponse>(
                $"/admin/shop/subcategories/reorder",
                new { Items = body },
                useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<List<AdminShopItem>> AdminListShopItemsAsync()
            => GetAsync<List<AdminShopItem>>("/admin/shop/items", useAuth: true);

        public static async Task<ApiResult> AdminUpsertShopItemAsync(AdminShopItem item)
        {
            // Id 0 becomes JSON null, the create case; any other id is sent as is. The remaining
            // members take the AdminShopItem property names as JSON keys.
            var req = new
            {
                Id = item.Id == 0 ? (int?)null : item.Id,
                item.CategoryId,
                item.SubCategoryId,
                item.GameItemId,
                item.EnchantLevel,
                item.QuantityPerPurchase,
                item.Name,
                item.Description,
                item.ImageUrl,
                item.Price,
                item.DiscountPct,
                item.IsLimitedStock,
                item.StockRemaining,
                item.ValidFrom,
                item.ValidTo,
                item.IsVisible,
                item.SortOrder,
            };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/shop/items", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDeleteShopItemAsync(int id)
        {
            // Deleted by numeric id through DeleteAsync, which always sends the bearer.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/shop/items/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<List<AdminGiftCodeSummary>> AdminListGiftCodesAsync()
            => GetAsync<List<AdminGiftCodeSummary>>("/admin/giftcodes", useAuth: true);

        public static Task<AdminGiftCodeDetail> AdminGetGiftCodeAsync(Guid id)
            => GetAsync<AdminGiftCodeDetail>($"/admin/giftcodes/{id}", useAuth: true);

        public static async Task<AdminCreateGiftCodeResponse> AdminCreateGiftCodeAsync(
            string code,
            string name,
            int? maxRedemptions,
            bool oncePerAccount,
            DateTime? validFrom,
            DateTime? validTo,
            int cashAmount,
            List<AdminGiftCodeItem> items)
        {
            // items is serialised in full. maxRedemptions and both dates are nullable and go as
            // JSON null when absent.
            var req = new
            {
                Code = code,
                Name = name,
                MaxRedemptions = maxRedemptions,
                OncePerAccount = oncePerAccount,
                ValidFrom = validFrom,
                ValidTo = validTo,
                CashAmount = cashAmount,
                Items = items,
            };
            // Returned as is: null on any failure, otherwise the server's reply.
            return await PostJsonAsync<AdminCreateGiftCodeResponse>($"/admin/giftcodes", req, useAuth: true).ConfigureAwait(false);
        }

        public static async Task<ApiResult> AdminDeleteGiftCodeAsync(Guid id)
        {
            var parsed = await DeleteAsync<GenericResponse>($"/admin/giftcodes/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminUpdateGiftCodeAsync(Guid id, string name, int? maxRedemptions, bool clearMaxRedemptions, DateTime? validTo, bool clearValidTo)
        {
            // The clear flags are separate from the values. Sending a null value and sending an
            // explicit clear are different requests.
            var req = new
            {
                Name = name,
                MaxRedemptions = maxRedemptions,
                ClearMaxRedemptions = clearMaxRedemptions,
                ValidTo = validTo,
                ClearValidTo = clearValidTo,
            };
            // PATCH is built from the verb string and sent through SendJsonAsync with a JSON body.
            var parsed = await SendJsonAsync<GenericResponse>(new HttpMethod("PATCH"), $"/admin/giftcodes/{id}", req, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ============================================================ In-game mail deliveries

        public static Task<List<AdminDelivery>> AdminListDeliveriesAsync(string status = "Pending", int limit = 200)
            => GetAsync<List<AdminDelivery>>($"/admin/deliveries?status={Uri.EscapeDataString(status)}&limit={limit}", useAuth: true);

        public static async Task<ApiResult> AdminRetryDeliveryAsync(Guid deliveryId)
        {
            // Empty body; the delivery Guid is in the path.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/deliveries/{deliveryId}/retry", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// target is sent as given. gameItemId and quantity are longs, enchantLevel an int.
        /// </summary>
        public static Task<AdminMailSendResult> AdminSendMailAsync(string target, long gameItemId, int enchantLevel, long quantity, string title, string contents)
            => PostJsonAsync<AdminMailSendResult>(
                $"/admin/mail/send",
                new { Target = target, GameItemId = gameItemId, EnchantLevel = enchantLevel, Quantity = quantity, Title = title, Contents = contents },
                useAuth: true);

        // ============================================================ Dashboard / Audit / Punish

        public static Task<AdminDashboardStats> AdminGetDashboardAsync()
            => GetAsync<AdminDashboardStats>("/admin/stats/overview", useAuth: true);

        public static Task<List<AdminAuditEntry>> AdminSearchAuditAsync(
            string actionType, string byUserId, string targetUserId, string keyword,
            DateTime? fromUtc, DateTime? toUtc, int limit = 200, int offset = 0)
        {
            // Only non-blank filters are added, each text value escaped. Dates use the round-trip
            // "o" format, which keeps the Kind: a UTC value ends in "Z", an Unspecified one
            // carries no offset.
            var sb = new System.Text.StringBuilder($"/admin/audit?limit={limit}&offset={offset}");
            if (!string.IsNullOrWhiteSpace(actionType)) sb.Append("&actionType=").Append(Uri.EscapeDataString(actionType));
            if (!string.IsNullOrWhiteSpace(byUserId)) sb.Append("&byUserId=").Append(Uri.EscapeDataString(byUserId));
            if (!string.IsNullOrWhiteSpace(targetUserId)) sb.Append("&targetUserId=").Append(Uri.EscapeDataString(targetUserId));
            if (!string.IsNullOrWhiteSpace(keyword)) sb.Append("&keyword=").Append(Uri.EscapeDataString(keyword));
            if (fromUtc != null) sb.Append("&fromUtc=").Append(Uri.EscapeDataString(fromUtc.Value.ToString("o")));
            if (toUtc != null) sb.Append("&toUtc=").Append(Uri.EscapeDataString(toUtc.Value.ToString("o")));
            return GetAsync<List<AdminAuditEntry>>(sb.ToString(), useAuth: true);
        }

        public static Task<List<string>> AdminGetAuditActionTypesAsync()
            => GetAsync<List<string>>("/admin/audit/actions", useAuth: true);

        public static Task<List<string>> AdminGetAuditByUsersAsync()
            => GetAsync<List<string>>("/admin/audit/by-users", useAuth: true);

        // Staff's chat window into the game server.
        public static Task<List<ChatLogEntry>> AdminGetChatAsync(
            long sinceLogNo = 0, int limit = 100, int? chatType = null, string player = null,
            DateTime? fromUtc = null, DateTime? toUtc = null, string keyword = null)
        {
            // sinceLogNo lets a poller ask only for rows after the last one it holds; 0 asks from
            // the start.
            var sb = new System.Text.StringBuilder($"/admin/chat?sinceLogNo={sinceLogNo}&limit={limit}");
            // chatType is numeric, so it needs no escaping.
            if (chatType != null) sb.Append("&chatType=").Append(chatType.Value);
            if (!string.IsNullOrWhiteSpace(player)) sb.Append("&player=").Append(Uri.EscapeDataString(player));
            if (fromUtc != null) sb.Append("&fromUtc=").Append(Uri.EscapeDataString(fromUtc.Value.ToString("o")));
            if (toUtc != null) sb.Append("&toUtc=").Append(Uri.EscapeDataString(toUtc.Value.ToString("o")));
            if (!string.IsNullOrWhiteSpace(keyword)) sb.Append("&keyword=").Append(Uri.EscapeDataString(keyword));
            return GetAsync<List<ChatLogEntry>>(sb.ToString(), useAuth: true);
        }

        public static Task<List<KillLogEntry>> AdminGetKillsAsync(long sinceKillNo = 0, int limit = 100, string player = null)
        {
            // Same since-number paging as chat, with an optional escaped player filter.
            var sb = new System.Text.StringBuilder($"/admin/kills?sinceKillNo={sinceKillNo}&limit={limit}");
            if (!string.IsNullOrWhiteSpace(player)) sb.Append("&player=").Append(Uri.EscapeDataString(player));
            return GetAsync<List<KillLogEntry>>(sb.ToString(), useAuth: true);
        }

        // ---- Moderation actions (gated server-side) ----

        public static async Task<ApiResult> AdminUnlinkDiscordAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/unlink-discord", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminFineUserAsync(Guid accountId, long amount, string reason)
        {
            // amount is a long; the reason is sent as given.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/fine", new { Amount = amount, Reason = reason }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<AdminChatMuteResult> AdminChatMuteAsync(long gameUserNo, int minutes, string reason)
        {
            var parsed = await PostJsonAsync<AdminChatMuteResult>("/admin/chat-mutes", new { UserNo = gameUserNo, Minutes = minutes, Reason = reason }, useAuth: true).ConfigureAwait(false);
            // A null reply becomes a failed result with the same text ApiResult.NetworkError()
            // carries.
            return parsed ?? new AdminChatMuteResult { Success = false, Message = ApiResult.NetworkError().Message };
        }

        public static Task<AdminChatMute> AdminChatMuteStateAsync(long gameUserNo)
            => GetAsync<AdminChatMute>($"/admin/chat-mutes/{gameUserNo}", useAuth: true);

        public static async Task<AdminChatMuteResult> AdminChatUnmuteAsync(long gameUserNo)
        {
            var parsed = await PostJsonAsync<AdminChatMuteResult>($"/admin/chat-mutes/{gameUserNo}/lift", new { }, useAuth: true).ConfigureAwait(false);
            // Same null handling as AdminChatMuteAsync.
            return parsed ?? new AdminChatMuteResult { Success = false, Message = ApiResult.NetworkError().Message };
        }

        // Referral — the player's own /account/referral.
        public static Task<Referrals> ReferralsAsync()
            => GetAsync<Referrals>("/account/referral", useAuth: true);

        public static async Task<ReferralSetResult> SetReferrerAsync(string name)
        {
            var parsed = await PostJsonAsync<ReferralSetResult>("/account/referral", new { Referrer = name }, useAuth: true).ConfigureAwait(false);
            // A null reply becomes a failed result with the network-error text.
            return parsed ?? new ReferralSetResult { Success = false, Message = ApiResult.NetworkError().Message };
        }

        public static Task<AdminReferrals> AdminReferralsAsync()
            => GetAsync<AdminReferrals>("/admin/referrals", useAuth: true);

        public static async Task<ApiResult> AdminSaveReferralSettingsAsync(AdminReferralSettings s)
        {
            // Maps the settings object to a PascalCase body by hand. s must not be null.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/referrals/settings", new
            {
                Enabled      = s.Enabled,
                Hours        = s.Hours,
                MaxPerReferrer = s.MaxPerReferrer,
                ForNew       = s.ForNew,
                ForReferrer  = s.ForReferrer
            }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminApproveReferralAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/referrals/{accountId}/approve", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminRemoveReferralAsync(Guid accountId)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/referrals/{accountId}/remove", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<AdminLeaderboardHidden> AdminLeaderboardHiddenAsync()
            => GetAsync<AdminLeaderboardHidden>("/admin/leaderboard-exclusions", useAuth: true);

        public static async Task<ApiResult> AdminHideFromLeaderboardsAsync(string account, string note)
        {
            // account is a string (a name or id as the caller has it), unlike the Guid used to
            // show an account again.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/leaderboard-exclusions", new { Account = account, Note = note }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminShowOnLeaderboardsAsync(Guid accountId)
        {
            // Showing an account again is a DELETE of its exclusion.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/leaderboard-exclusions/{accountId}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<ServerCommands> AdminServerCommandsAsync(int limit = 100)
            => GetAsync<ServerCommands>($"/admin/server-commands?limit={limit}", useAuth: true);

        // Queues a server command, optionally scheduled and repeating. `confirm`
        // acknowledges jobs the server would otherwise ask to be confirmed.
        public static async Task<ServerCommandQueued> AdminQueueServerCommandAsync(
            string command, DateTime? atUtc, int repeatMinutes, DateTime? untilUtc, bool confirm)
        {
            // atUtc and untilUtc go as JSON null when absent. repeatMinutes and confirm are always
            // sent as given.
            var parsed = await PostJsonAsync<ServerCommandQueued>("/admin/server-commands",
                new { Command = command, AtUtc = atUtc, RepeatMinutes = repeatMinutes, UntilUtc = untilUtc, Confirm = confirm }, useAuth: true).ConfigureAwait(false);
            // A null reply becomes a failed result with the network-error text.
            return parsed ?? new ServerCommandQueued { Success = false, Message = ApiResult.NetworkError().Message };
        }

        /// <summary>
        /// Null kind or query become empty strings before escaping.
        /// </summary>
        public static Task<List<ServerCommandHit>> AdminServerCommandLookupAsync(string kind, string query)
            => GetAsync<List<ServerCommandHit>>("/admin/server-commands/lookup?kind=" + Uri.EscapeDataString(kind ?? "") + "&q=" + Uri.EscapeDataString(query ?? ""), useAuth: true);

        // The patch procedure — read its state, then advance one step at a time.
        public static Task<PatchState> AdminPatchStateAsync()
            => GetAsync<PatchState>("/admin/patch", useAuth: true);

        public static async Task<ApiResult> AdminPatchStartAsync(int minutes, string message, bool kickStaff, bool stopServers, bool maintenance)
        {
            // Each switch is sent as its own boolean member, alongside the minutes and message.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/patch/start", new
            {
                Minutes = minutes,
                Message = message,
                KickStaff = kickStaff,
                StopServers = stopServers,
                Maintenance = maintenance,
            }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminPatchStepAsync(string step)
        {
            // step is appended to the path unescaped, so it must already be a single URL-safe
            // segment.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/patch/" + step, new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminCancelServerCommandAsync(long commandNo)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/server-commands/{commandNo}/cancel", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSetPremiumAsync(Guid accountId, int? addDays = null, DateTime? expiresAt = null, bool? revoke = null)
        {
            // All three options are nullable and independent; any left null is sent as JSON null.
            var body = new { AddDays = addDays, ExpiresAt = expiresAt, Revoke = revoke };
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/premium", body, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// Same since-number paging as the staff chat view, on the player-facing path.
        /// </summary>
        public static Task<List<ChatLogEntry>> GetServerChatAsync(long sinceLogNo = 0, int limit = 50)
            => GetAsync<List<ChatLogEntry>>($"/account/chat/server?sinceLogNo={sinceLogNo}&limit={limit}", useAuth: true);

        public static Task<LatestLogNoResponse> GetServerChatLatestAsync()
            => GetAsync<LatestLogNoResponse>("/account/chat/server/latest", useAuth: true);

        /// <summary>
        /// Chat and kills together in one round-trip. Returns (bundle, notSupported):
        /// a 404 means the server doesn't have the endpoint and the caller should fall
        /// back to the two separate fetches.
        /// </summary>
        public static async Task<(LiveBundle bundle, bool notSupported)> GetLiveBundleAsync(long chatSince, long killSince, int limit)
        {
            // Both since-numbers and the limit go in one query, so one poll advances both feeds.
            var path = $"/account/live?chatSince={chatSince}&killSince={killSince}&limit={limit}";
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + path))
                {
                    AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // 404 is checked before ReadIfSuccessAsync, so a missing endpoint is
                        // neither logged as an error nor recorded as the last failure.
                        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                            return (null, true);
                        var body = await ReadIfSuccessAsync(resp, "GET", path).ConfigureAwait(false);
                        // A failed or blank answer returns (null, false), which is distinct from
                        // the not-supported answer.
                        if (string.IsNullOrWhiteSpace(body)) return (null, false);
                        return (JsonConvert.DeserializeObject<LiveBundle>(body), false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Debug, unlike most failures here, and recorded as a transport failure.
                Logger.Debug("GET /account/live failed: " + ex.Message);
                NoteTransport("GET", "/account/live", ex);
                return (null, false);
            }
        }

        public static Task<List<KillLogEntry>> GetKillFeedAsync(long sinceKillNo = 0, int limit = 50)
            => GetAsync<List<KillLogEntry>>($"/account/killfeed?sinceKillNo={sinceKillNo}&limit={limit}", useAuth: true);

        public static Task<LatestKillNoResponse> GetKillFeedLatestAsync()
            => GetAsync<LatestKillNoResponse>("/account/killfeed/latest", useAuth: true);

        // ============================================================ Market / Trading

        public static Task<List<MarketBrowseRow>> MarketBrowseAsync(string q = null, IEnumerable<int> keys = null, bool activeOnly = true, int? mainCategory = null, int? subCategory = null)
        {
            // activeOnly=true hides anything the GM blocked. Pass false to browse the full catalogue.
            var qs = new System.Text.StringBuilder($"/market/browse?activeOnly={(activeOnly ? "true" : "false")}");
            // A search term wins; keys are looked at only when q is blank.
            if (!string.IsNullOrWhiteSpace(q))
            {
                qs.Append("&q=").Append(Uri.EscapeDataString(q));
            }
            else if (keys != null)
            {
                // At most the first 800 keys are sent, comma-joined. An empty list adds no keys
                // parameter at all.
                var list = keys.Take(800).ToList();
                if (list.Count > 0) qs.Append("&keys=").Append(string.Join(",", list));
            }
            // Both category filters are optional and independent of q and keys.
            if (mainCategory != null) qs.Append("&mainCategory=").Append(mainCategory.Value);
            if (subCategory != null) qs.Append("&subCategory=").Append(subCategory.Value);
            return GetAsync<List<MarketBrowseRow>>(qs.ToString(), useAuth: true);
        }

        public static Task<MyWallet> MarketMyWalletAsync()
            => GetAsync<MyWallet>("/market/wallet", useAuth: true);

        public static Task<MarketItemDetail> MarketItemDetailAsync(int mainKey)
            => GetAsync<MarketItemDetail>($"/market/item/{mainKey}", useAuth: true);

        /// <summary>Price levels for one catalogue item.</summary>
        public static Task<MarketPriceLevels> MarketPriceLevelsAsync(int mainKey, int subKey)
            => GetAsync<MarketPriceLevels>($"/market/item/{mainKey}/{subKey}/prices", useAuth: true);

        /// <summary>The signed-in trader's own sell and buy orders.</summary>
        public static Task<MarketOrders> MarketOrdersAsync()
            => GetAsync<MarketOrders>("/market/orders", useAuth: true);

        /// <summary>
        /// Buy a catalogue item. Anything still unfilled may become a buy preorder.
        /// </summary>
        public static Task<MarketBuyResult> MarketBuyAsync(int mainKey, int subKey, int level, long pricePerOne, long quantity, bool preorderRest, long relistBuyNo = 0)
            => PostJsonAsync<MarketBuyResult>("/market/buy",
                new { MainKey = mainKey, SubKey = subKey, Level = level, PricePerOne = pricePerOne, Quantity = quantity, PreorderRemainder = preorderRest, RelistBuyNo = relistBuyNo }, useAuth: true);

        /// <summary>
        /// Sell a catalogue item from the web wallet.
        /// </summary>
        public static Task<MarketSellResult> MarketSellAsync(int mainKey, int subKey, int level, bool sealedItem, long pricePerOne, long quantity, long relistSellNo = 0)
            => PostJsonAsync<MarketSellResult>("/market/sell",
                new { MainKey = mainKey, SubKey = subKey, Level = level, Sealed = sealedItem, PricePerOne = pricePerOne, Quantity = quantity, RelistSellNo = relistSellNo }, useAuth: true);

        /// <summary>Withdraw part or all of an open sell listing.</summary>
        public static Task<MarketCollectResult> MarketMyCancelListingAsync(long sellNo, long? quantity = null)
            => PostJsonAsync<MarketCollectResult>($"/market/listings/{sellNo}/cancel", new { Quantity = quantity }, useAuth: true);

        public static Task<MarketCollectResult> MarketMyCollectListingAsync(long sellNo)
            => PostJsonAsync<MarketCollectResult>($"/market/listings/{sellNo}/collect", new { }, useAuth: true);

        /// <summary>
        /// A null quantity is sent as JSON null; a number withdraws that many.
        /// </summary>
        public static Task<MarketCollectResult> MarketMyCancelPreorderAsync(long buyNo, long? quantity = null)
            => PostJsonAsync<MarketCollectResult>($"/market/preorders/{buyNo}/cancel", new { Quantity = quantity }, useAuth: true);

        /// <summary>
        /// Empty body; the preorder number is in the path.
        /// </summary>
        public static Task<MarketCollectResult> MarketMyCollectPreorderAsync(long buyNo)
            => PostJsonAsync<MarketCollectResult>($"/market/preorders/{buyNo}/collect", new { }, useAuth: true);

        /// <summary>Catalogue enchant ceilings keyed by main key.</summary>
        public static Task<Dictionary<int, int>> MarketEnchantCapsAsync()
            => GetAsync<Dictionary<int, int>>("/market/enchant-caps", useAuth: true);

        /// <summary>
        /// Enchant-level naming info, keyed by level.
        /// </summary>
        public static Task<Dictionary<int, EnchantNameInfo>> MarketEnchantNamesAsync()
            => GetAsync<Dictionary<int, EnchantNameInfo>>("/market/enchant-names", useAuth: true);

        public static Task<List<TradeBanRow>> MarketTradeBansAsync()
            => GetAsync<List<TradeBanRow>>("/market/trade-bans", useAuth: true);

        // ------------------------------------------------ Trade-ban management

        /// <summary>The trade-ban list.</summary>
        public static Task<List<TradeBanRow>> AdminListTradeBansAsync()
            => GetAsync<List<TradeBanRow>>("/admin/trade-bans", useAuth: true);

        /// <summary>Ban one item from market trading by its main key.</summary>
        public static async Task<ApiResult> AdminAddTradeBanAsync(int mainKey, string reason)
        {
            // One main key per call, with a reason.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/trade-bans", new { MainKey = mainKey, Reason = reason }, useAuth: true);
            return ToApiResult(parsed);
        }

        /// <summary>Lift a trade ban.</summary>
        public static async Task<ApiResult> AdminRemoveTradeBanAsync(int mainKey)
        {
            // Lifted with a DELETE by main key.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/trade-bans/{mainKey}");
            return ToApiResult(parsed);
        }

        public static Task<ItemStatsResult> GetItemStatsAsync(int mainKey)
            => GetAsync<ItemStatsResult>($"/market/item/{mainKey}/stats", useAuth: true);

        /// <summary>mainKey → icon URL map.</summary>
        public static Task<Dictionary<int, string>> GetItemIconsAsync()
            => GetAsync<Dictionary<int, string>>("/market/item-icons", useAuth: true);

        /// <summary>
        /// The icon map, but only if it changed since the given ETag.
        ///
        /// Returns (map, etag, notModified). On <c>notModified</c> the map is null and the
        /// caller keeps its own copy.
        /// </summary>
        public static async Task<(Dictionary<int, string> map, string etag, bool notModified)> GetItemIconsIfChangedAsync(string etag)
        {
            try
            {
                // Only the ETag is used as a validator (Last-Modified is passed as null), and the
                // request goes to the API host with the bearer.
                var fetch = await ConditionalGetAsync($"{AuthBase}/market/item-icons", etag, null, useAuth: true).ConfigureAwait(false);
                // On a 304 the returned ETag is null as well; the caller keeps the one it sent.
                if (fetch.NotModified) return (null, null, true);
                // A blank body, including any non-2xx reply, gives no map and notModified false.
                if (string.IsNullOrWhiteSpace(fetch.Body)) return (null, null, false);
                // The new ETag is returned for the next call; it is null when the server sends
                // none.
                return (JsonConvert.DeserializeObject<Dictionary<int, string>>(fetch.Body), fetch.ETag, false);
            }
            catch (Exception ex)
            {
                Logger.Warn("GET /market/item-icons failed", ex);
                // Recorded as a transport failure; HTTP failures were already recorded inside
                // ConditionalGetAsync.
                NoteTransport("GET", "/market/item-icons", ex);
                return (null, null, false);
            }
        }

        /// <summary>
        /// Re-imports the item names and icons on the server.
        /// </summary>
        public static async Task<ItemCatalogReimportQueued> AdminReimportItemCatalogAsync()
            => await PostJsonAsync<ItemCatalogReimportQueued>("/admin/item-catalog/reimport", new { }, useAuth: true);

        public static Task<ItemCatalogStatus> AdminItemCatalogStatusAsync()
            => GetAsync<ItemCatalogStatus>("/admin/item-catalog/status", useAuth: true);

        // ---- Boss spawn schedule ----

        /// <summary>Upcoming boss spawns.</summary>
        public static Task<List<UpcomingSpawn>> GetBossUpcomingAsync(int hours = 72, int limit = 50)
            => GetAsync<List<UpcomingSpawn>>($"/boss/upcoming?hours={hours}&limit={limit}", useAuth: true);

        /// <summary>The boss timetable.</summary>
        public static Task<List<BossScheduleRow>> GetBossScheduleAsync()
            => GetAsync<List<BossScheduleRow>>("/boss/schedule", useAuth: true);

        public static Task<List<BossAlertSub>> GetBossAlertsAsync()
            => GetAsync<List<BossAlertSub>>("/boss/alerts", useAuth: true);

        /// <summary>
        /// A null reply gives false; otherwise the server's Success flag. leadMinutes defaults to
        /// 10.
        /// </summary>
        public static async Task<bool> SubscribeBossAsync(int bossCharacterKey, int leadMinutes = 10)
            => (await PostJsonAsync<GenericResponse>("/boss/alerts", new { BossCharacterKey = bossCharacterKey, LeadMinutes = leadMinutes }, useAuth: true))?.Success ?? false;

        /// <summary>
        /// A DELETE by boss key, with the same null-to-false mapping.
        /// </summary>
        public static async Task<bool> UnsubscribeBossAsync(int bossCharacterKey)
            => (await DeleteAsync<GenericResponse>($"/boss/alerts/{bossCharacterKey}"))?.Success ?? false;

        /// <summary>
        /// Reduced to the server's Success flag, false on any failure.
        /// </summary>
        public static async Task<bool> AdminReimportBossScheduleAsync()
            => (await PostJsonAsync<GenericResponse>("/admin/boss-schedule/reimport", new { }, useAuth: true))?.Success ?? false;

        // ---- Crash reports ----

        public static async Task SubmitCrashReportAsync(string userId, string version, string osVersion, string source, string exceptionType, string message, string stackTrace)
        {
            // PostJsonAsync catches its own errors; this catch also covers building the payload
            // and the session check.
            try
            {
                // Attach the bearer when there is one; anonymous reports still go out.
                await PostJsonAsync<object>("/launcher/crash-report",
                    new { UserId = userId, Version = version, OsVersion = osVersion,
                          Source = source, ExceptionType = exceptionType, Message = message, StackTrace = stackTrace },
                    useAuth: Session.Current != null && Session.Current.IsLoggedIn);
            }
            catch { /* best-effort: never let reporting a crash crash us */ }
        }

        /// <summary>
        /// Reports a launch problem that no crash will carry. Best-effort and silent.
        /// </summary>
        public static void ReportLaunchIssue(string kind, string detail, string code = null)
        {
            // Fire and forget: the task is discarded, so callers never wait and its result is
            // never observed. All errors are swallowed inside.
            _ = ReportLaunchIssueAsync(kind, detail, code);
        }

        private static async Task ReportLaunchIssueAsync(string kind, string detail, string code)
        {
            try
            {
                // Read once, so the bearer choice and the UserId field agree.
                bool signedIn = Session.Current != null && Session.Current.IsLoggedIn;

                // Detail longer than 300 characters is cut to its first 300. UserId is sent only
                // when not signed in; signed-in reports carry the bearer instead.
                var body = new
                {
                    Kind = kind,
                    Code = code,
                    Detail = detail != null && detail.Length > 300 ? detail.Substring(0, 300) : detail,
                    Version = typeof(ApiHandler).Assembly.GetName().Version?.ToString(),
                    UserId = signedIn ? null : Session.Current?.UserId,
                };
                // A failed post just returns null, which is ignored.
                await PostJsonAsync<object>("/launcher/issue", body, useAuth: signedIn).ConfigureAwait(false);
            }
            catch { /* best-effort: reporting must never fail the launch it is reporting on */ }
        }

        /// <summary>
        /// accountId is added only when it has a value; unseenOnly is always sent as true/false.
        /// </summary>
        public static Task<List<LaunchIssue>> AdminLaunchIssuesAsync(Guid? accountId, bool unseenOnly = false, int limit = 200)
            => GetAsync<List<LaunchIssue>>("/admin/launch-issues?limit=" + limit + "&unseenOnly=" + (unseenOnly ? "true" : "false") + (accountId.HasValue ? "&accountId=" + accountId.Value : ""), useAuth: true);

        public static Task<List<LaunchCrash>> AdminLaunchCrashesAsync(Guid? accountId, bool unseenOnly = false, int limit = 100)
            => GetAsync<List<LaunchCrash>>("/admin/launch-issues/crashes?limit=" + limit + "&unseenOnly=" + (unseenOnly ? "true" : "false") + (accountId.HasValue ? "&accountId=" + accountId.Value : ""), useAuth: true);

        public static Task<LaunchIssueCounts> AdminLaunchIssueCountsAsync()
            => GetAsync<LaunchIssueCounts>("/admin/launch-issues/counts", useAuth: true);

        public static async Task<ApiResult> AdminMarkLaunchIssuesSeenAsync()
        {
            // Empty body; marks issues seen for the signed-in staff account.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/launch-issues/mark-seen", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ---- Shared launcher state: the hero banner every client renders ----

        /// <summary>The hero banner, set by staff.</summary>
        public static Task<HeroBanner> GetHeroAsync()
            => GetAsync<HeroBanner>("/hero", useAuth: true);

        public static async Task<ApiResult> AdminSetHeroAsync(string pill, string title, string body)
        {
            // Pill, title and body are sent as given.
            var resp = await PostJsonAsync<GenericResponse>("/admin/hero", new { Pill = pill, Title = title, Body = body }, useAuth: true);
            return ToApiResult(resp);
        }

        // ---- Announcements: timed, launcher-visible notices ----

        /// <summary>Active, unexpired announcements.</summary>
        public static Task<List<AnnouncementRow>> GetActiveAnnouncementsAsync()
            => GetAsync<List<AnnouncementRow>>("/account/announcements/active", useAuth: true);

        public static Task<List<AnnouncementRow>> AdminListAnnouncementsAsync()
            => GetAsync<List<AnnouncementRow>>("/admin/announcements", useAuth: true);

        public static async Task<ApiResult> AdminCreateAnnouncementAsync(string title, string body, string severity, int durationMinutes)
        {
            // severity is a free string here; durationMinutes is sent as given.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/announcements", new { Title = title, Body = body, Severity = severity, DurationMinutes = durationMinutes }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminDismissAnnouncementAsync(Guid id)
        {
            // Dismissed with a DELETE by Guid.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/announcements/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ---- Player mini-profile ----

        /// <summary>Public profile for a character name or account id.</summary>
        public static Task<PlayerProfile> GetPlayerProfileAsync(string nicknameOrUserId)
            => GetAsync<PlayerProfile>("/account/player/" + Uri.EscapeDataString(nicknameOrUserId), useAuth: true);

        // ---- Wishlist alerts ----

        public static Task<List<WishlistEntry>> WishlistListAsync()
            => GetAsync<List<WishlistEntry>>("/account/wishlist", useAuth: true);

        public static async Task<ApiResult> WishlistUpsertAsync(int mainKey, long maxPrice)
        {
            // Sending the same main key again carries a new maxPrice; the server decides whether
            // it replaces the old one.
            var parsed = await PostJsonAsync<GenericResponse>("/account/wishlist", new { MainKey = mainKey, MaxPrice = maxPrice }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> WishlistRemoveAsync(int mainKey)
        {
            // Removed with a DELETE by main key.
            var parsed = await DeleteAsync<GenericResponse>($"/account/wishlist/{mainKey}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<List<WishlistAlertRow>> WishlistAlertsAsync()
            => GetAsync<List<WishlistAlertRow>>("/account/wishlist/alerts", useAuth: true);

        public static async Task<ApiResult> WishlistMarkSeenAsync()
        {
            // Empty body; clears the alert badge for the signed-in account.
            var parsed = await PostJsonAsync<GenericResponse>("/account/wishlist/alerts/mark-seen", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// The days window defaults to 60 and is passed through unchanged.
        /// </summary>
        public static Task<SilverHistory> GetSilverHistoryAsync(int days = 60)
            => GetAsync<SilverHistory>($"/account/me/silver-history?days={days}", useAuth: true);

        /// <summary>
        /// A null query becomes an empty string before escaping.
        /// </summary>
        public static Task<GiphyResponse> GifSearchAsync(string query, int limit = 24)
            => GetAsync<GiphyResponse>($"/social/gif-search?q={Uri.EscapeDataString(query ?? "")}&limit={limit}", useAuth: true);

        // ---- P2P trades ----

        public static Task<CreateTradeResult> MarketCreateTradeAsync(string recipient, long offeredSilver, long askingSilver, string message, IEnumerable<TradeItem> offerItems, IEnumerable<TradeItem> askItems)
            => PostJsonAsync<CreateTradeResult>("/market/trade", new
            {
                RecipientUserId = recipient,
                OfferedSilver = offeredSilver,
                AskingSilver = askingSilver,
                Message = message,
                OfferItems = offerItems?.Select(i => new { i.MainKey, i.SubKey, i.Quantity }).ToList(),
                AskItems = askItems?.Select(i => new { i.MainKey, i.SubKey, i.Quantity }).ToList(),
            }, useAuth: true);

        public static Task<List<TradeRow>> MarketIncomingTradesAsync(int limit = 50)
            => GetAsync<List<TradeRow>>($"/market/trade/incoming?limit={limit}", useAuth: true);

        public static Task<List<TradeRow>> MarketOutgoingTradesAsync(int limit = 50)
            => GetAsync<List<TradeRow>>($"/market/trade/outgoing?limit={limit}", useAuth: true);

        public static async Task<ApiResult> MarketAcceptTradeAsync(Guid id)
        {
            // Accept, reject and cancel share one shape: an empty body with the trade Guid in the
            // path.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/trade/{id}/accept", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> MarketRejectTradeAsync(Guid id)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/market/trade/{id}/reject", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> MarketCancelTradeAsync(Guid id)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/market/trade/{id}/cancel", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ------------------------------------------------ Trade admin

        public static Task<List<TradeRow>> AdminListTradesAsync(string status = "All", int limit = 200, int offset = 0)
        {
            var sb = new System.Text.StringBuilder($"/admin/trades?limit={limit}&offset={offset}");
            // The default "All" is sent literally; a blank status leaves the filter out.
            if (!string.IsNullOrWhiteSpace(status)) sb.Append("&status=").Append(Uri.EscapeDataString(status));
            return GetAsync<List<TradeRow>>(sb.ToString(), useAuth: true);
        }

        /// <summary>Live trades, for staff.</summary>
        public static Task<List<LiveTradeState>> AdminListLiveTradesAsync(string status = "All", int limit = 200, int offset = 0)
        {
            var sb = new System.Text.StringBuilder($"/admin/livetrades?limit={limit}&offset={offset}");
            // Same filter handling as AdminListTradesAsync, on the live-trade path.
            if (!string.IsNullOrWhiteSpace(status)) sb.Append("&status=").Append(Uri.EscapeDataString(status));
            return GetAsync<List<LiveTradeState>>(sb.ToString(), useAuth: true);
        }

        public static Task<TradeControls> AdminGetTradeControlsAsync()
            => GetAsync<TradeControls>("/admin/trade-controls", useAuth: true);

        public static async Task<ApiResult> AdminSetTradingEnabledAsync(bool enabled)
        {
            // The single global switch travels as TradingEnabled.
            var parsed = await PostJsonAsync<GenericResponse>("/admin/trade-controls", new { TradingEnabled = enabled }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminSetUserTradeBlockedAsync(Guid accountId, bool blocked)
        {
            // A per-account block; the flag sets or clears it.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/users/{accountId}/trade-block", new { Blocked = blocked }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        // ------------------------------------------------ Social

        public static Task<List<FriendRow>> GetFriendsAsync()
            => GetAsync<List<FriendRow>>("/social/friends", useAuth: true);

        /// <summary>
        /// direction is appended unescaped, so it must be a plain word such as the default
        /// "incoming".
        /// </summary>
        public static Task<List<FriendRequestRow>> GetFriendRequestsAsync(string direction = "incoming")
            => GetAsync<List<FriendRequestRow>>("/social/friend-requests?direction=" + direction, useAuth: true);

        public static async Task<ApiResult> SendFriendRequestAsync(string userId)
        {
            // The other user is named by account name in the body, not by Guid.
            var parsed = await PostJsonAsync<GenericResponse>("/social/friend-requests", new { UserId = userId }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AcceptFriendRequestAsync(long id)
        {
            // Accept and reject address the request by its numeric id.
            var parsed = await PostJsonAsync<GenericResponse>($"/social/friend-requests/{id}/accept", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> RejectFriendRequestAsync(long id)
        {
            var parsed = await PostJsonAsync<GenericResponse>($"/social/friend-requests/{id}/reject", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> RemoveFriendAsync(Guid accountId)
        {
            // Removal is a DELETE keyed by the friend's account Guid.
            var parsed = await DeleteAsync<GenericResponse>($"/social/friends/{accountId}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<List<ConversationSummary>> GetConversationsAsync()
            => GetAsync<List<ConversationSummary>>("/social/messages", useAuth: true);

        /// <summary>
        /// Up to 200 messages by default.
        /// </summary>
        public static Task<List<MessageRow>> GetThreadAsync(Guid otherAccountId, int limit = 200)
            => GetAsync<List<MessageRow>>($"/social/messages/{otherAccountId}?limit={limit}", useAuth: true);

        public static async Task<ApiResult> SendMessageAsync(string to, string body, long? replyToId = null)
        {
            // A null replyToId goes as JSON null, making a plain message.
            var parsed = await PostJsonAsync<GenericResponse>("/social/messages", new { To = to, Body = body, ReplyToId = replyToId }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<UnreadCountResponse> GetUnreadCountAsync()
            => GetAsync<UnreadCountResponse>("/social/messages/unread-count", useAuth: true);

        /// <summary>
        /// The bool result is dropped, as with LogoutAsync, so a lost ping is silent.
        /// </summary>
        public static Task SendTypingPingAsync(Guid otherAccountId)
            => SendAuthedAsync<object>(HttpMethod.Post, $"/social/messages/{otherAccountId}/typing", new { });

        public static Task<TypingResponse> IsTypingAsync(Guid otherAccountId)
            => GetAsync<TypingResponse>($"/social/messages/{otherAccountId}/typing", useAuth: true);

        /// <summary>Users by character name or account name.</summary>
        public static Task<List<AccountSearchRow>> SearchAccountsAsync(string q)
            => GetAsync<List<AccountSearchRow>>("/social/accounts/search?q=" + Uri.EscapeDataString(q ?? string.Empty), useAuth: true);

        /// <summary>Open the Direct Messages thread with someone, by account-name or character-name handle.</summary>
        public static Task<OpenDmResult> OpenDmAsync(string handle)
            => PostJsonAsync<OpenDmResult>("/social/dms/" + Uri.EscapeDataString(handle ?? string.Empty), new { }, useAuth: true);

        // ------------------------------------------------ Live Trade

        /// <summary>Invite someone to trade, by account name.</summary>
        public static Task<LiveInviteResult> LiveTradeInviteAsync(string userId)
            => PostJsonAsync<LiveInviteResult>("/market/livetrade/invite", new { UserId = userId }, useAuth: true);

        public static Task<List<LiveTradeState>> LiveTradeMineAsync(int limit = 50)
            => GetAsync<List<LiveTradeState>>($"/market/livetrade/mine?limit={limit}", useAuth: true);

        public static Task<List<LiveTradeState>> LiveTradeInvitesAsync()
            => GetAsync<List<LiveTradeState>>("/market/livetrade/invites", useAuth: true);

        public static async Task<ApiResult> LiveTradeAcceptAsync(Guid id)
        {
            // Empty body; the bearer decides which side of the trade accepts.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/livetrade/{id}/accept", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> LiveTradeCancelAsync(Guid id, string reason = null)
        {
            // A null reason is sent as JSON null.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/livetrade/{id}/cancel", new { Reason = reason }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> LiveTradeSetSilverAsync(Guid id, long silver)
        {
            // Sets this side's silver to the given value rather than adding to it.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/livetrade/{id}/silver", new { Silver = silver }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>Put or remove (Quantity 0) one item.</summary>
        public static async Task<ApiResult> LiveTradeSetItemAsync(Guid id, int mainKey, int subKey, long quantity)
        {
            // Quantity 0 removes the item, as the summary says; any other value sets it.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/livetrade/{id}/item", new { MainKey = mainKey, SubKey = subKey, Quantity = quantity }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>Lock in an agreed proposal at the given revision.</summary>
        public static Task<LiveLockInResult> LiveTradeLockInAsync(Guid id, long expectedRevision)
            => PostJsonAsync<LiveLockInResult>($"/market/livetrade/{id}/lockin", new { ExpectedRevision = expectedRevision }, useAuth: true);

        /// <summary>Final confirmation.</summary>
        public static Task<LiveLockInResult> LiveTradeConfirmAsync(Guid id)
            => PostJsonAsync<LiveLockInResult>($"/market/livetrade/{id}/confirm", new { }, useAuth: true);

        /// <summary>Either side may unlock.</summary>
        public static async Task<ApiResult> LiveTradeUnlockAsync(Guid id)
        {
            // Empty body; the bearer identifies which side unlocks.
            var parsed = await PostJsonAsync<GenericResponse>($"/market/livetrade/{id}/unlock", new { }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static Task<LiveTradeState> LiveTradeStateAsync(Guid id)
            => GetAsync<LiveTradeState>($"/market/livetrade/{id}/state", useAuth: true);

        // ---- Admin item picker / ops ----

        /// <summary>Items with a per-item market summary. Pass a search term or explicit keys, and an
        /// optional main/sub category filter. activeOnly hides anything the GM blocked.</summary>
        public static Task<List<MarketSummary>> MarketSummariesAsync(
            int? mainCategory, int? subCategory, string query, IEnumerable<int> keys, bool activeOnly = false)
        {
            // Each parameter is added with a trailing "&". TrimEnd then strips the last "&", or
            // the lone "?" when nothing was added. Example: only mainCategory 5 gives
            // "?mainCategory=5&", which becomes "/admin/market/summaries?mainCategory=5". With no
            // filters the path ends in "summaries".
            var qs = new System.Text.StringBuilder("/admin/market/summaries?");
            if (mainCategory != null) qs.Append("mainCategory=").Append(mainCategory.Value).Append('&');
            if (subCategory != null) qs.Append("subCategory=").Append(subCategory.Value).Append('&');
            // activeOnly defaults to false here, unlike MarketBrowseAsync, and is sent only when
            // true.
            if (activeOnly) qs.Append("activeOnly=true&");
            // The query is trimmed before escaping; keys are used only when it is blank, capped at
            // the first 800.
            if (!string.IsNullOrWhiteSpace(query)) qs.Append("q=").Append(Uri.EscapeDataString(query.Trim())).Append('&');
            else if (keys != null) { var list = keys.Take(800).ToList(); if (list.Count > 0) qs.Append("keys=").Append(string.Join(",", list)).Append('&'); }

            return GetAsync<List<MarketSummary>>(qs.ToString().TrimEnd('&', '?'), useAuth: true);
        }

        /// <summary>The (sub-key, enchant level) variants of a main key.</summary>
        public static Task<MarketVariants> MarketVariantsAsync(int mainKey)
            => GetAsync<MarketVariants>($"/admin/market/items/{mainKey}/variants", useAuth: true);

        /// <summary>The sub-keys a main key has.</summary>
        public static Task<List<int>> MarketSubKeysAsync(int mainKey)
            => GetAsync<List<int>>($"/admin/market/items/{mainKey}/subkeys", useAuth: true);

        /// <summary>Group info for a main key.</summary>
        public static Task<List<MarketGroupInfo>> MarketGroupsAsync(int mainKey)
            => GetAsync<List<MarketGroupInfo>>($"/admin/market/items/{mainKey}/groups", useAuth: true);

        /// <summary>Block or unblock one (main, sub) variant.</summary>
        public static Task<RowsResponse> MarketSetBlockedAsync(int mainKey, int subKey, bool blocked)
            => PostJsonAsync<RowsResponse>($"/admin/market/items/{mainKey}/{subKey}/block", new { Blocked = blocked }, useAuth: true);

        /// <summary>Whether web trading is on.</summary>
        public static Task<MarketWebTrading> MarketWebTradingAsync()
            => GetAsync<MarketWebTrading>("/admin/market/web-trading", useAuth: true);
        /// <summary>
        /// The reply carries the resulting web-trading state, or null on failure.
        /// </summary>
        public static Task<MarketWebTrading> MarketSetWebTradingAsync(bool enabled)
            => PostJsonAsync<MarketWebTrading>("/admin/market/web-trading", new { Enabled = enabled }, useAuth: true);

        /// <summary>The sell-to-server vendor's settings.</summary>
        public static Task<MarketSellToServer> MarketSellToServerAsync()
            => GetAsync<MarketSellToServer>("/admin/market/sell-to-server", useAuth: true);

        /// <summary>Set the sell-to-server vendor's settings.</summary>
        public static Task<MarketSellToServer> MarketSetSellToServerAsync(bool enabled, decimal rate, int waitHours, long dailyLimit, string refuseCategories)
            => PostJsonAsync<MarketSellToServer>("/admin/market/sell-to-server", new
            {
                Enabled = enabled, Rate = rate, WaitHours = waitHours,
                DailyLimit = dailyLimit, RefuseCategories = refuseCategories,
            }, useAuth: true);

        // The market's coin exchange.
        public static Task<MarketCoinExchange> MarketCoinExchangeAsync()
            => GetAsync<MarketCoinExchange>("/admin/market/coin-exchange", useAuth: true);
        /// <summary>
        /// basePrice is a long, sent with the on/off flag in one body.
        /// </summary>
        public static Task<MarketCoinExchange> MarketSetCoinExchangeAsync(bool enabled, long basePrice)
            => PostJsonAsync<MarketCoinExchange>("/admin/market/coin-exchange", new { Enabled = enabled, BasePrice = basePrice }, useAuth: true);
        /// <summary>
        /// Cancels by game user number, not account Guid.
        /// </summary>
        public static Task<MarketCoinExchangeCancel> MarketCancelCoinExchangeOrdersAsync(long userNo)
            => PostJsonAsync<MarketCoinExchangeCancel>("/admin/market/coin-exchange/cancel", new { UserNo = userNo }, useAuth: true);

        // The web market action log.
        public static Task<List<WebMarketLogRow>> MarketWebLogAsync(long? userNo = null, int limit = 100)
            => GetAsync<List<WebMarketLogRow>>($"/admin/market/web-log?limit={limit}" + (userNo.HasValue ? "&userNo=" + userNo.Value : ""), useAuth: true);

        public static Task<MarketItem> MarketGetItemAsync(int mainKey, int subKey)
            => GetAsync<MarketItem>($"/admin/market/items/{mainKey}/{subKey}", useAuth: true);

        public static Task<RowsResponse> MarketCreateItemAsync(int mainCat, int subCat, int mainKey, int subKey, long basePrice)
            => PostJsonAsync<RowsResponse>("/admin/market/items", new { MainCategory = mainCat, SubCategory = subCat, MainKey = mainKey, SubKey = subKey, BasePrice = basePrice }, useAuth: true);

        public static Task<RowsResponse> MarketModifyItemAsync(int mainKey, int subKey, long newBase)
            => SendJsonAsync<RowsResponse>(new HttpMethod("PATCH"), $"/admin/market/items/{mainKey}/{subKey}", new { NewBasePrice = newBase }, useAuth: true);

        /// <summary>
        /// percent is a double sent as given; its sign and scale are up to the server.
        /// </summary>
        public static Task<RowsResponse> MarketAdjustAllAsync(int mainKey, double percent)
            => PostJsonAsync<RowsResponse>($"/admin/market/items/{mainKey}/adjust-all", new { Percent = percent }, useAuth: true);

        public static Task<RowsResponse> MarketCreateListingAsync(int mainKey, int subKey, int level, long qty, long pricePerOne)
            => PostJsonAsync<RowsResponse>($"/admin/market/items/{mainKey}/listings", new { SubKey = subKey, Level = level, Quantity = qty, PricePerOne = pricePerOne }, useAuth: true);

        public static Task<RowsResponse> MarketBuyFromSellAsync(long sellNo, long qty)
            => PostJsonAsync<RowsResponse>($"/admin/market/listings/{sellNo}/buy", new { Quantity = qty }, useAuth: true);

        public static Task<RowsResponse> MarketFillPreorderAsync(long buyNo, long qty)
            => PostJsonAsync<RowsResponse>($"/admin/market/preorders/{buyNo}/fill", new { Quantity = qty }, useAuth: true);

        public static Task<List<MarketUser>> MarketListUsersAsync(string search = null, int limit = 500)
        {
            // limit always leads the query; search is trimmed and escaped, and added only when
            // non-blank.
            var qs = new System.Text.StringBuilder($"/admin/market/users?limit={limit}");
            if (!string.IsNullOrWhiteSpace(search)) qs.Append("&search=").Append(Uri.EscapeDataString(search.Trim()));
            return GetAsync<List<MarketUser>>(qs.ToString(), useAuth: true);
        }

        /// <summary>Cancel a sell listing.</summary>
        public static Task<MarketCancelListingResult> MarketCancelListingAsync(long sellNo)
            => PostJsonAsync<MarketCancelListingResult>($"/admin/market/listings/{sellNo}/cancel", new { }, useAuth: true);

        public static Task<MarketCancelPreorderResult> MarketCancelPreorderAsync(long buyNo)
            => PostJsonAsync<MarketCancelPreorderResult>($"/admin/market/preorders/{buyNo}/cancel", new { }, useAuth: true);

        public static Task<RowsResponse> MarketSetVisibilityAsync(int mainKey, int subKey, bool visible)
            => SendJsonAsync<RowsResponse>(new HttpMethod("PATCH"), $"/admin/market/items/{mainKey}/{subKey}/visibility", new { Visible = visible }, useAuth: true);

        public static Task<MarketBroadcastResult> MarketBroadcastAsync(int mainKey, int subKey, long qty)
            => PostJsonAsync<MarketBroadcastResult>("/admin/market/broadcast", new { MainKey = mainKey, SubKey = subKey, Quantity = qty }, useAuth: true);

        public static Task<Wallet> MarketGetWalletAsync(long userNo)
            => GetAsync<Wallet>($"/admin/market/users/{userNo}/wallet", useAuth: true);

        /// <summary>
        /// Returns only whether the server answered 2xx; any reply body is discarded.
        /// </summary>
        public static Task<bool> MarketAddWalletItemAsync(long userNo, int mainKey, int subKey, long qty)
            => SendAuthedAsync<object>(HttpMethod.Post, $"/admin/market/users/{userNo}/wallet", new { MainKey = mainKey, SubKey = subKey, Quantity = qty });

        /// <summary>
        /// PATCH sets the wallet quantity to qty instead of adding it.
        /// </summary>
        public static Task<RowsResponse> MarketSetWalletItemAsync(long userNo, int mainKey, int subKey, long qty)
            => SendJsonAsync<RowsResponse>(new HttpMethod("PATCH"), $"/admin/market/users/{userNo}/wallet/{mainKey}/{subKey}", new { Quantity = qty }, useAuth: true);

        /// <summary>
        /// A DELETE removes the one (main, sub) entry from that user's wallet.
        /// </summary>
        public static Task<RowsResponse> MarketDeleteWalletItemAsync(long userNo, int mainKey, int subKey)
            => DeleteAsync<RowsResponse>($"/admin/market/users/{userNo}/wallet/{mainKey}/{subKey}");

        // ---- Server Shop ----

        /// <summary>The server shop's active rows.</summary>
        public static Task<List<ServerShopItem>> ServerShopListAsync()
            => GetAsync<List<ServerShopItem>>("/wallet/tools/shop/items", useAuth: true);

        /// <summary>Buy from the server shop with the signed-in account's web wallet.</summary>
        public static Task<ServerShopResult> ServerShopBuyAsync(int itemId, long quantity, long expectedUnitPrice)
            => PostJsonAsync<ServerShopResult>("/wallet/tools/shop/buy", new { ItemId = itemId, Quantity = quantity, ExpectedUnitPrice = expectedUnitPrice }, useAuth: true);

        // ---- Admin: Server Shop create / edit ----

        /// <summary>Every row, including the hidden ones.</summary>
        public static Task<List<ServerShopItem>> AdminServerShopListAsync()
            => GetAsync<List<ServerShopItem>>("/admin/wallet/tools/items", useAuth: true);

        /// <summary>Upsert one row. <c>Id</c> 0 creates; a non-zero Id updates that row.
        /// Returns the row's id on success.</summary>
        public static async Task<(ApiResult result, int id)> AdminServerShopSaveAsync(ServerShopItem item)
        {
            // Maps the item to the body by hand, so a field added to ServerShopItem travels only
            // once it is listed here. Id 0 creates, as the summary says.
            var parsed = await PostJsonAsync<ServerShopSaveResponse>("/admin/wallet/tools/items", new
            {
                Id = item.Id, MainKey = item.MainKey, SubKey = item.SubKey, ItemName = item.ItemName,
                MarketMultiplier = item.MarketMultiplier,
                MaxPerPurchase = item.MaxPerPurchase, DailyLimit = item.DailyLimit,
                SortOrder = item.SortOrder, IsActive = item.IsActive, Notes = item.Notes,
            }, useAuth: true).ConfigureAwait(false);
            // A null reply gives NetworkError and id 0.
            if (parsed == null) return (ApiResult.NetworkError(), 0);
            // The returned id is 0 unless the server reports success. A missing message becomes
            // "Saved." or "Request failed.".
            return (new ApiResult { Success = parsed.Success, Message = parsed.Message ?? (parsed.Success ? "Saved." : "Request failed.") }, parsed.Success ? parsed.Id : 0);
        }

        /// <summary>Price preview for an item.</summary>
        public static Task<ServerShopPriceInfo> AdminServerShopPriceAsync(int mainKey, int subKey)
            => GetAsync<ServerShopPriceInfo>($"/admin/wallet/tools/items/price?mainKey={mainKey}&subKey={subKey}", useAuth: true);

        /// <summary>The server shop's purchases log.</summary>
        public static Task<List<ServerShopPurchase>> AdminServerShopPurchasesAsync(Guid? accountId, int limit = 100)
            => GetAsync<List<ServerShopPurchase>>("/admin/wallet/tools/items/purchases?limit=" + limit + (accountId.HasValue ? "&accountId=" + accountId.Value : ""), useAuth: true);

        public static async Task<ApiResult> AdminServerShopDeleteAsync(int id)
        {
            // Deleted by numeric id through DeleteAsync.
            var parsed = await DeleteAsync<GenericResponse>($"/admin/wallet/tools/items/{id}").ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        public static async Task<ApiResult> AdminServerShopSetActiveAsync(int id, bool active)
        {
            // Toggles visibility without resending the whole row.
            var parsed = await PostJsonAsync<GenericResponse>($"/admin/wallet/tools/items/{id}/active", new { Active = active }, useAuth: true).ConfigureAwait(false);
            return ToApiResult(parsed);
        }

        /// <summary>
        /// Reply shape of the save call; the JSON keys are lower-case, mapped by the attributes.
        /// </summary>
        private sealed class ServerShopSaveResponse
        {
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("message")] public string Message { get; set; }
            [JsonProperty("id")]      public int Id { get; set; }
        }

        // ---- Admin anti-cheat evidence ----

        /// <summary>The stored detections. filter = pending | reviewed | all.</summary>
        public static async Task<JObject> AdminListAntiCheatAsync(string filter = "pending", string user = null, int limit = 200, Guid? accountId = null)
        {
            try
            {
                // The full URL is built here because this endpoint returns a raw object that is
                // parsed with JObject. filter is escaped; user and accountId are added only when
                // given.
                var path = AuthBase + $"/api/anticheat/admin/detections?filter={Uri.EscapeDataString(filter)}&limit={limit}"
                         + (string.IsNullOrWhiteSpace(user) ? "" : "&user=" + Uri.EscapeDataString(user))
                         + (accountId.HasValue ? "&accountId=" + accountId.Value : "");
                using (var req = new HttpRequestMessage(HttpMethod.Get, path))
                {
                    AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The path passed for logging leaves out the query string.
                        var body = await ReadIfSuccessAsync(resp, "GET", "/api/anticheat/admin/detections").ConfigureAwait(false);
                        // A body that is not a JSON object throws in Parse and lands in the catch,
                        // which returns null.
                        return string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body);
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("AdminListAntiCheat failed", ex); return null; }
        }

        /// <summary>How many detections are awaiting staff.</summary>
        public static async Task<int> AdminAntiCheatPendingCountAsync()
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + "/api/anticheat/admin/count"))
                {
                    AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, "GET", "/api/anticheat/admin/count").ConfigureAwait(false);
                        // The (int?) cast gives null for a missing or null "pending", and ?? turns
                        // that into 0. A non-numeric value throws, and the catch also gives 0.
                        return string.IsNullOrWhiteSpace(body) ? 0 : (int?)JObject.Parse(body)["pending"] ?? 0;
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>Reject a detection as a false positive, with a note.</summary>
        public static Task<bool> AdminAntiCheatDismissAsync(long id, string note)
            => SendAuthedAsync<object>(HttpMethod.Post, $"/api/anticheat/admin/detections/{id}/dismiss", new { Note = note });

        /// <summary>Confirm a detection.</summary>
        public static Task<bool> AdminAntiCheatPromoteAsync(long id)
            => SendAuthedAsync<object>(HttpMethod.Post, $"/api/anticheat/admin/detections/{id}/promote", null);

        // ---- Asset-seal companion key ----

        /// <summary>Fetch the companion half of the sealed-asset key. A 404 reads as null;
        /// a refusal that names a play lock is raised as PlayLockedException.</summary>
        public static async Task<byte[]> FetchSealKeyAsync()
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + "/api/assets/sealkey"))
                {
                    AddBearer(req);
                    // VM detection runs on every call. When it reports a virtual machine, its
                    // reason, or "1" if none, rides in a request header. Any detection error is
                    // swallowed and the request goes out without the header.
                    try { var vmResult = VmDetect.Detect(); if (vmResult.IsVirtualMachine) req.Headers.TryAddWithoutValidation("X-Quavilia-Vm", vmResult.Reason ?? "1"); } catch { }
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // 404 is checked before ReadIfSuccessAsync, so "no key" is neither logged
                        // as an error nor recorded as the last failure.
                        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
                        var body = await ReadIfSuccessAsync(resp, "GET", "/api/assets/sealkey").ConfigureAwait(false);
                        // A failed response is checked for a named play lock; a 403 naming a lock
                        // leaves through PlayLockedException.
                        if (body == null) await ThrowIfPlayLockedAsync(resp).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        // The key travels as a hex string in the "key" field; a missing field
                        // gives null and HexToBytes returns null.
                        var hex = (string)JObject.Parse(body)["key"];
                        var key = HexToBytes(hex);
                        // 96 hex characters decode to 48 bytes. Any other length, including valid
                        // but shorter hex, gives null.
                        return key != null && key.Length == 48 ? key : null;
                    }
                }
            }
            catch (PlayLockedException) { throw; }
            catch (Exception ex) { Logger.Warn("FetchSealKey failed", ex); return null; }
        }

        /// <summary>
        /// The game DLL for this account's channel, with the hash the server published
        /// for it. When Bytes is null, Failure says why.
        /// </summary>
        internal sealed class GameModuleDownload
        {
            /// <summary>
            /// The whole module, held in memory; null on failure.
            /// </summary>
            public byte[] Bytes;
            /// <summary>
            /// The hash computed here from Bytes, which matched the server's header.
            /// </summary>
            public string Sha256;
            /// <summary>Why the download failed when Bytes is null — a sentence for the player.</summary>
            public string Failure;
        }

        public static async Task<GameModuleDownload> FetchGameModuleAsync(bool testChannel)
        {
            // The channel goes in the query; the same path string is used in logs and failure
            // records.
            var path = "/launcher/gamemodule?channel=" + (testChannel ? "test" : "live");
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + path))
                {
                    AddBearer(req);
                    // The VM stamp rides the request that fetches the release.
                    try { var vmResult = VmDetect.Detect(); if (vmResult.IsVirtualMachine) req.Headers.TryAddWithoutValidation("X-Quavilia-Vm", vmResult.Reason ?? "1"); } catch { }

                    // Runs on the long-transfer client with the default completion option, so the
                    // whole body is buffered before SendAsync returns.
                    using (var resp = await _httpLong.SendAsync(req).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode)
                        {
                            // Read only for its side effects: the log line, the recorded failure
                            // and a possible SessionExpired on a 401. The returned null is
                            // ignored.
                            await ReadIfSuccessAsync(resp, "GET", path).ConfigureAwait(false);
                            // Runs after the read above, so a 403 naming a play lock throws before
                            // the generic sentences below.
                            await ThrowIfPlayLockedAsync(resp).ConfigureAwait(false);
                            // 404 means nothing to hand out, 403 (without a lock) means refused,
                            // and any other status is shown by number, e.g. "server error 502".
                            return GameModuleFailed(resp.StatusCode == System.Net.HttpStatusCode.NotFound
                                ? "the server has no game files to hand out yet"
                                : resp.StatusCode == System.Net.HttpStatusCode.Forbidden
                                    ? "the server refused this account"
                                    : $"server error {(int)resp.StatusCode}");
                        }

                        // The whole DLL is held in memory. The long-transfer client sets no overall
                        // time limit on the transfer.
                        var bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                        // Hash the bytes we actually hold and compare with what the server published.
                        var actual = GameModule.Sha256Hex(bytes);

                        string published = null;
                        // Only the first value of the header is compared.
                        if (resp.Headers.TryGetValues("X-Quavilia-Sha256", out var values)) published = values.FirstOrDefault();

                        // A missing X-Quavilia-Sha256 header leaves published null, which never
                        // equals the computed hash. Such a download is refused as damaged.
                        if (!string.Equals(published, actual, StringComparison.OrdinalIgnoreCase))
                        {
                            // Logs the byte count, the first 12 hex characters of the computed
                            // hash, and what the server said. A SHA-256 hex string is 64
                            // characters, so the Substring is in range.
                            Logger.Warn($"Game DLL download doesn't match its hash ({bytes.Length:N0} B, " + actual.Substring(0, 12) + ", server said " + (published ?? "nothing") + ").");
                            return GameModuleFailed("the download was damaged");
                        }

                        // A PE file begins "MZ".
                        if (bytes.Length < 2 || bytes[0] != (byte)'M' || bytes[1] != (byte)'Z')
                            return GameModuleFailed("the download was damaged");

                        // Both checks passed: Bytes and the matching hash go back together.
                        return new GameModuleDownload { Bytes = bytes, Sha256 = actual };
                    }
                }
            }
            catch (PlayLockedException) { throw; }
            catch (Exception ex)
            {
                Logger.Warn("GET " + path + " failed", ex);
                // Recorded as a transport failure with status 0.
                NoteTransport("GET", path, ex);
                // A TaskCanceledException gets the timeout sentence; any other exception,
                // including a hash-helper failure, gets the unreachable one.
                return GameModuleFailed(ex is TaskCanceledException
                    ? "the server didn't answer in time"
                    : "couldn't reach the server");
            }
        }

        /// <summary>
        /// Bytes and Sha256 stay null, so callers test Bytes and show Failure.
        /// </summary>
        private static GameModuleDownload GameModuleFailed(string why)
        {
            return new GameModuleDownload { Failure = why };
        }

        /// <summary>
        /// Result of uploading the release DLL to a channel.
        /// </summary>
        internal sealed class GameModulePushResult
        {
            /// <summary>
            /// Ok is set only when the server answered 2xx with a JSON body.
            /// </summary>
            public bool Ok;
            /// <summary>Why the upload failed.</summary>
            public string Error;
            /// <summary>
            /// The reply's "reused" flag; a missing or non-true value reads as false.
            /// </summary>
            public bool Reused;
            /// <summary>
            /// Converted from the reply's "dll" object, or null when absent.
            /// </summary>
            public Newton.GameModuleInfo Dll;
        }

        public static async Task<GameModulePushResult> AdminPushGameModuleAsync(byte[] dll, bool testChannel, string note)
        {
            // A note is trimmed and escaped into the query only when non-blank.
            var path = AuthBase + "/admin/gamemodule?channel=" + (testChannel ? "test" : "live")
                     + (string.IsNullOrWhiteSpace(note) ? "" : "&note=" + Uri.EscapeDataString(note.Trim()));

            try
            {
                // ByteArrayContent wraps the caller's array. It goes out as
                // application/octet-stream on the shared client, so the 20-second overall limit
                // applies to this upload.
                using (var content = new ByteArrayContent(dll))
                using (var req = new HttpRequestMessage(HttpMethod.Post, path))
                {
                    content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    req.Content = content;
                    AddBearer(req);

                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, "POST", "/admin/gamemodule").ConfigureAwait(false);
                        // On a non-2xx status the server's "message" is shown as written. If the
                        // error body is not JSON or has no message, the status is reported
                        // instead, e.g. "the server answered 413".
                        if (body == null)
                        {
                            // The server's "message" reaches the operator as it was written.
                            string message = null;
                            // Any parse error is swallowed, leaving message null for the fallback.
                            try { var err = await resp.Content.ReadAsStringAsync().ConfigureAwait(false); message = (string)JObject.Parse(err)["message"]; } catch { }
                            return new GameModulePushResult { Error = message ?? $"the server answered {(int)resp.StatusCode}" };
                        }

                        // A 2xx body that is not a JSON object throws here and becomes an error
                        // result in the catch.
                        var json = JObject.Parse(body);
                        return new GameModulePushResult
                        {
                            Ok = true,
                            Reused = (bool?)json["reused"] == true,
                            Dll = json["dll"]?.ToObject<Newton.GameModuleInfo>(),
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("POST /admin/gamemodule failed", ex);
                // A TaskCanceledException, which is how the shared client's timeout appears, gets
                // the timeout sentence; other errors pass their message through.
                return new GameModulePushResult { Error = ex is TaskCanceledException ? "the server didn't answer in time" : ex.Message };
            }
        }

        public static Task<Newton.GameModuleAdminView> AdminGameModuleInfoAsync(bool testChannel)
            => GetAsync<Newton.GameModuleAdminView>("/admin/gamemodule?channel=" + (testChannel ? "test" : "live"), useAuth: true);

        /// <summary>
        /// keyHex is sent as given; no length or format check on this side.
        /// </summary>
        public static Task<bool> AdminSetSealKeyAsync(string keyHex, string note)
            => SendAuthedAsync<object>(HttpMethod.Post, "/api/assets/sealkey", new { Key = keyHex, Note = note });

        /// <summary>
        /// Converts hex text to bytes, two characters per byte. Example: "0aFF" gives { 0x0A, 0xFF
        /// }. "abc" (odd length), blank input, or any bad pair gives null.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            // Odd-length or non-hex input is a malformed reply, not a key.
            if (string.IsNullOrWhiteSpace(hex)) return null;
            hex = hex.Trim();
            // An odd length cannot pair up, so it is refused before any allocation.
            if (hex.Length % 2 != 0) return null;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // HexNumber accepts both cases, so "aF" parses as 0xAF. One failing pair abandons
                // the whole result.
                if (!byte.TryParse(hex.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out bytes[i]))
                    return null;
            }
            return bytes;
        }

        // ---- Anti-cheat reporting ----

        /// <summary>
        /// Ship the reports this session has assembled. Returns true when the server has
        /// them — false means they stay queued for the next report.
        /// </summary>
        public static async Task<bool> ReportAntiCheatAsync(
            System.Collections.Generic.IReadOnlyList<AntiCheatReports.Report> reports,
            bool livenessPing = false)
        {
            // The heartbeat rides along whenever the game produced one this session.
            string heartbeatB64 = AcHeartbeat.ReadBase64();

            // Nothing to say and no liveness update.
            if ((reports == null || reports.Count == 0) && heartbeatB64 == null && !livenessPing)
                return true;

            // Reached only when there is at least one report, a heartbeat or a liveness ping.
            try
            {
                // null reports become an empty array. Each timestamp is taken as UTC and sent as
                // Unix milliseconds. Mac and ValueRaw go as Base64 strings or null, null Value and
                // Context as empty strings, and Kind as its integer value.
                var payload = new
                {
                    Fingerprint = HardwareFingerprint.ToJson(),
                    Heartbeat = heartbeatB64,
                    InGame = livenessPing,
                    RingId = AntiCheatReports.RingIdBase64,
                    Reports = (reports ?? new System.Collections.Generic.List<AntiCheatReports.Report>(0)).Select(r => new
                    {
                        Kind = (int)r.Kind,
                        TimestampMs = new DateTimeOffset(r.TimestampUtc, TimeSpan.Zero).ToUnixTimeMilliseconds(),
                        Value = r.Value ?? "",
                        Context = r.Context ?? "",
                        Seq = r.Seq,
                        Mac = r.Mac == null ? null : Convert.ToBase64String(r.Mac),
                        ValueRaw = r.ValueRaw == null ? null : Convert.ToBase64String(r.ValueRaw),
                    }).ToArray(),
                };
                var body = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var req = new HttpRequestMessage(HttpMethod.Post, AuthBase + "/api/anticheat/report"))
                {
                    req.Content = content;
                    // The bearer goes only when signed in; otherwise the report is anonymous and
                    // rests on the fingerprint alone.
                    if (Session.Current != null && Session.Current.IsLoggedIn) AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        // The answer may carry a kick message for the launcher.
                        NoteKick(await ReadIfSuccessAsync(resp, "POST", "/api/anticheat/report").ConfigureAwait(false));
                        // Reports the status only. For a failure NoteKick received null and did
                        // nothing, and the false result keeps the reports queued for the caller.
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception ex) { Logger.Warn("ReportAntiCheat failed", ex); return false; }
        }

        /// <summary>
        /// The anti-cheat service ended this client's session. Record the message; the
        /// game launcher acts on it.
        /// </summary>
        private static void NoteKick(string body)
        {
            // A cheap ordinal substring test skips JSON parsing for the usual reply without a
            // kick.
            if (string.IsNullOrEmpty(body) || body.IndexOf("kickMessage", StringComparison.Ordinal) < 0) return;
            try
            {
                var kicked = (string)JObject.Parse(body)["kickMessage"];
                // A blank kickMessage is ignored and leaves any earlier pending message alone.
                if (string.IsNullOrWhiteSpace(kicked)) return;
                // Overwrites any message not yet taken; only the latest kick is kept.
                System.Threading.Interlocked.Exchange(ref _pendingKick, kicked);
                Logger.Warn("Anti-cheat: the server ended this session (a Windows driver setting).");
            }
            catch (Exception ex) { Logger.Debug("Kick message unreadable: " + ex.Message); }
        }
        /// <summary>
        /// Written and taken only through Interlocked.Exchange, so each thread sees a whole string
        /// or null.
        /// </summary>
        private static string _pendingKick;

        /// <summary>Taken by the game launcher - handled once, then cleared.</summary>
        internal static string TakeKickMessage()
        {
            // Returns the pending message and clears it in one atomic step. Two racing callers
            // cannot both get the same message; with nothing pending it returns null.
            return System.Threading.Interlocked.Exchange(ref _pendingKick, null);
        }

        /// <summary>
        /// The server no longer accepts this launcher's bearer token while the client
        /// believes it is signed in.
        ///
        /// Fires on whatever thread the API call resolved on; subscribers marshal to the UI.
        /// </summary>
        public static event System.Action SessionExpired;

        /// <summary>Set while the launcher is choosing to leave the session (account switch);
        /// a 401 then is the outgoing session ending, not an expiry.</summary>
        internal static volatile bool LoggingOutForSwitch;

        /// <summary>Cleared on a fresh login, so a later expiry is reported again.</summary>
        internal static void ResetSessionExpiredLatch()
        {
            // Set back to 0 on a fresh login, so the next refused token raises SessionExpired
            // again.
            System.Threading.Interlocked.Exchange(ref _sessionExpiredRaised, 0);
        }
        /// <summary>
        /// 0 means not yet raised since the last reset, 1 means raised. ReadIfSuccessAsync flips it
        /// with Interlocked.Exchange.
        /// </summary>
        private static int _sessionExpiredRaised;

        /// <summary>
        /// Remembers the last failing request: verb, path, status and detail.
        /// </summary>
        private static void NoteFailure(int status, string method, string path, string detail)
        {
            // Each call publishes a fresh object with a volatile write, so a reader sees either
            // the old failure or the new one whole, never a mix of fields.
            System.Threading.Volatile.Write(ref _lastFailure, new ApiFailure
            {
                WhenUtc = DateTime.UtcNow,
                Status = status,
                Method = method,
                Path = path,
                Detail = detail,
            });
        }

        private static void NoteTransport(string method, string path, Exception ex)
        {
            // Status 0 marks failures with no HTTP answer. Timeouts get the fixed detail "timed
            // out"; other exceptions pass their message.
            NoteFailure(0, method, path, ex is TaskCanceledException ? "timed out" : ex.Message);
        }

        /// <summary>
        /// Snapshot of one failed request for DescribeRecentFailure; only the latest is kept.
        /// </summary>
        internal sealed class ApiFailure
        {
            public DateTime WhenUtc;
            public int Status;
            public string Method;
            public string Path;
            public string Detail;
        }
        private static ApiFailure _lastFailure;

        /// <summary>
        /// A single line to show with a failed result, but only for a failure recent
        /// enough to belong to it (10 seconds by default).
        ///
        /// Staff get the raw request; everyone else gets a plain sentence.
        /// </summary>
        internal static string DescribeRecentFailure(TimeSpan? maxAge = null)
        {
            var f = System.Threading.Volatile.Read(ref _lastFailure);
            // Failures older than the window are ignored. Example: a failure 12 seconds ago with
            // the default 10 seconds gives null, so an old error is not attached to a new result.
            if (f == null || DateTime.UtcNow - f.WhenUtc > (maxAge ?? TimeSpan.FromSeconds(10))) return null;

            // Non-staff see one fixed sentence per status. Any status without its own case,
            // including 400 and 500, gets "Server error (N). Try again.".
            if (!Session.Current.IsAdmin)
            {
                switch (f.Status)
                {
                    case 0:   return "Couldn't reach the server.";
                    case 401: return "Your session expired. Sign in again.";
                    case 403: return "You can't do that.";
                    case 404: return "Not found.";
                    case 409: return "Something changed. Refresh and try again.";
                    default:  return "Server error (" + f.Status + "). Try again.";
                }
            }

            var route = f.Method + " " + f.Path;
            // Staff see the transport detail and the route, e.g. "couldn't reach the server (timed
            // out) — GET /account/balance".
            if (f.Status == 0) return "couldn't reach the server (" + f.Detail + ") — " + route;

            string why;
            switch (f.Status)
            {
                case 401: why = "401 not signed in / session expired"; break;
                case 403: why = "403 not permitted (needs admin)"; break;
                case 404: why = "404 not found"; break;
                case 409: why = "409 conflict — the row changed, or there wasn't enough left"; break;
                // A 400 shows the server's body snippet, which is where the reason for a rejection
                // appears.
                case 400: why = "400 rejected: " + f.Detail; break;
                default:  why = f.Status + " " + f.Detail; break;
            }

            // Example: a 409 on POST /shop/purchase reads "409 conflict — the row changed, or
            // there wasn't enough left — POST /shop/purchase".
            return why + " — " + route;
        }

        // ------------------------------------------------ helpers (shared HttpClient)

        private static async Task<string> ReadIfSuccessAsync(HttpResponseMessage resp, string method, string path)
        {
            // The body is always read, so a 2xx with no content returns "" rather than null.
            // Callers therefore test with IsNullOrWhiteSpace.
            var body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (resp.IsSuccessStatusCode) return body;

            // Log every non-2xx so a failed call isn't silent.
            var snippet = string.IsNullOrWhiteSpace(body) ? "(empty body)" : body.Trim();
            // Bodies over 300 characters are cut to 300 plus "…" for the log and the failure
            // record.
            if (snippet.Length > 300) snippet = snippet.Substring(0, 300) + "…";
            Logger.Warn($"API {(int)resp.StatusCode} {method} {path} — {snippet}");
            // Recorded before the session check, so DescribeRecentFailure sees this failure even
            // when SessionExpired fires.
            NoteFailure((int)resp.StatusCode, method, path, snippet);

            // A 401 while signed in, not during an account switch, on a request that
            // carried the current token means the server no longer trusts this session.
            // Raised once until the latch is reset.
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized
                && Session.Current.IsLoggedIn
                && !LoggingOutForSwitch
                && IsForCurrentToken(resp)
                && Interlocked.Exchange(ref _sessionExpiredRaised, 1) == 0)
            {
                Logger.Warn("Bearer rejected while signed in — treating the session as expired.");
                // A throwing subscriber is logged and cannot break the API call that detected the
                // expiry.
                try { SessionExpired?.Invoke(); } catch (Exception handlerEx) { Logger.Warn("SessionExpired handler threw", handlerEx); }
            }

            // Every non-2xx status ends here as null, after logging.
            return null;
        }

        /// <summary>
        /// Compares the bearer that was actually sent with the current session token, put through
        /// BearerValue and compared ignoring case. A late 401 for a token already replaced by a new
        /// login therefore doesn't count. A request sent without a bearer gives false.
        /// </summary>
        private static bool IsForCurrentToken(HttpResponseMessage resp)
        {
            try
            {
                var sent = resp.RequestMessage?.Headers?.Authorization?.Parameter;
                if (string.IsNullOrEmpty(sent)) return false;
                return string.Equals(sent, BearerValue(Session.Current.Token), StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // If the check itself fails, it answers true, so the expiry signal still fires.
                return true; // can't tell — keep signalling
            }
        }

        /// <summary>
        /// T is a class so null can stand for failure. GetAsync returns null for a non-2xx status,
        /// a blank body, or any exception, and callers cannot tell these apart.
        /// </summary>
        private static async Task<T> GetAsync<T>(string path, bool useAuth) where T : class
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, AuthBase + path))
                {
                    if (useAuth) AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, "GET", path).ConfigureAwait(false);
                        // A 2xx with a blank body also gives null.
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("GET " + path + " failed", ex);
                // JSON errors are caught here too and recorded like transport failures, with
                // status 0.
                NoteTransport("GET", path, ex);
                return null;
            }
        }

        /// <summary>
        /// The payload is serialised with Newtonsoft defaults. A null payload becomes the text
        /// "null", so callers pass new { } for an empty body.
        /// </summary>
        private static async Task<T> PostJsonAsync<T>(string path, object payload, bool useAuth) where T : class
        {
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var req = new HttpRequestMessage(HttpMethod.Post, AuthBase + path) { Content = content })
                {
                    if (useAuth) AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, "POST", path).ConfigureAwait(false);
                        // Same null rules as GetAsync: a non-2xx status, a blank body or an
                        // exception.
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("POST " + path + " failed", ex);
                NoteTransport("POST", path, ex);
                return null;
            }
        }

        /// <summary>
        /// Always sends the bearer; there is no anonymous DELETE.
        /// </summary>
        private static async Task<T> DeleteAsync<T>(string path) where T : class
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Delete, AuthBase + path))
                {
                    AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, "DELETE", path).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("DELETE " + path + " failed", ex);
                NoteTransport("DELETE", path, ex);
                return null;
            }
        }

        /// <summary>
        /// Like PostJsonAsync but with any verb; here it is used for PATCH, which is built from its
        /// string.
        /// </summary>
        private static async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object payload, bool useAuth) where T : class
        {
            try
            {
                var json = JsonConvert.SerializeObject(payload);
                using (var content = new StringContent(json, Encoding.UTF8, "application/json"))
                using (var req = new HttpRequestMessage(method, AuthBase + path) { Content = content })
                {
                    if (useAuth) AddBearer(req);
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        var body = await ReadIfSuccessAsync(resp, method.Method, path).ConfigureAwait(false);
                        if (string.IsNullOrWhiteSpace(body)) return null;
                        return JsonConvert.DeserializeObject<T>(body);
                    }
                }
            }
            catch (Exception ex)
            {
                // method prints as its verb, e.g. "PATCH".
                Logger.Warn(method + " " + path + " failed", ex);
                NoteTransport(method.Method, path, ex);
                return null;
            }
        }

        // Returns whether the endpoint answered 2xx; the body is irrelevant.
        private static async Task<bool> SendAuthedAsync<T>(HttpMethod method, string path, object payload)
        {
            // Sends the bearer and reports only whether the status was 2xx; the body is read for
            // logging and then dropped.
            try
            {
                using (var req = new HttpRequestMessage(method, AuthBase + path))
                {
                    AddBearer(req);
                    // A null payload sends no content at all, unlike PostJsonAsync, which would
                    // send the text "null".
                    if (payload != null) req.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                    using (var resp = await _http.SendAsync(req).ConfigureAwait(false))
                    {
                        await ReadIfSuccessAsync(resp, method.Method, path).ConfigureAwait(false);
                        return resp.IsSuccessStatusCode;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(method + " " + path + " failed", ex);
                NoteTransport(method.Method, path, ex);
                return false;
            }
        }

        // The session token is stored as 32 hex chars (Guid "N" format); the outbound
        // bearer is sent in the dashed Guid "D" format. Any other shape passes through.
        private static string BearerValue(string token)
        {
            // No token gives null, and AddBearer then leaves the header off.
            if (string.IsNullOrEmpty(token)) return null;
            Guid parsed;
            // Exactly 32 hex digits parse, e.g. "a1b2c3d4e5f60718293a4b5c6d7e8f90". Anything else,
            // such as an already dashed Guid, passes through unchanged.
            if (!Guid.TryParseExact(token, "N", out parsed)) return token; // unknown shape — pass through verbatim
            // The same example goes out as "a1b2c3d4-e5f6-0718-293a-4b5c6d7e8f90".
            return parsed.ToString("D"); // canonical dashed Guid
        }

        private static void AddBearer(HttpRequestMessage req)
        {
            // The token is read at send time, so a request built after a re-login carries the new
            // one.
            var value = BearerValue(Session.Current.Token);
            // Without a token the request goes out anonymously instead of failing here.
            if (string.IsNullOrEmpty(value)) return;
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", value);
        }

        private static ApiResult ToApiResult(GenericResponse parsed)
        {
            // A null reply means no usable answer (transport failure or any non-2xx status) and
            // becomes ApiResult.NetworkError().
            if (parsed == null) return ApiResult.NetworkError();
            return new ApiResult
            {
                Success = parsed.Success,
                Message = parsed.Message ?? (parsed.Success ? "OK" : "Request failed."),
                RecoveryCode = parsed.RecoveryCode,
            };
        }

        /// <summary>
        /// As a DelegatingHandler it hands each request to the inner HttpClientHandler. Its static
        /// members hold a bind policy that refuses IPv6 endpoints outside a time window, and a
        /// connection lease, which Prepare installs on a URI's ServicePoint.
        /// </summary>
        private sealed class Ipv4FirstHandler : DelegatingHandler
        {
            /// <summary>
            /// The window length: five minutes.
            /// </summary>
            private static readonly TimeSpan Ipv6Fallback = TimeSpan.FromMinutes(5);
            /// <summary>
            /// End of the IPv6 window in DateTime ticks. At its initial 0 the window is closed.
            /// </summary>
            private static long _ipv6AllowedUntil;

            public Ipv4FirstHandler(HttpMessageHandler inner) : base(inner) { }

            /// <summary>
            /// Interlocked.Read gives an untorn 64-bit read even in a 32-bit process.
            /// </summary>
            private static bool Ipv6Allowed => DateTime.UtcNow.Ticks < Interlocked.Read(ref _ipv6AllowedUntil);

            private static void Prepare(Uri uri)
            {
                try
                {
                    var point = System.Net.ServicePointManager.FindServicePoint(uri);
                    // A pooled connection older than 60,000 ms (60 s) is closed after its current
                    // request rather than reused.
                    point.ConnectionLeaseTimeout = 60000;
                    // Every connection opened through this ServicePoint first passes its remote
                    // address through SkipIpv6.
                    point.BindIPEndPointDelegate = SkipIpv6;
                }
                catch (Exception ex) { Logger.Debug("API connection setup failed: " + ex.Message); }
            }

            private static readonly BindIPEndPoint SkipIpv6 = (servicePoint, remote, retryCount) =>
            {
                // Outside the window, an IPv6 remote address is refused with
                // AddressFamilyNotSupported.
                if (remote.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !Ipv6Allowed)
                    throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.AddressFamilyNotSupported);
                // Null lets the system choose the local endpoint, as if no delegate were set.
                return null;
            };

            /// <summary>
            /// True only when the inner WebException reports ConnectFailure.
            /// </summary>
            private static bool IsConnectFailure(HttpRequestException ex) =>
                ex.InnerException is System.Net.WebException web && web.Status == System.Net.WebExceptionStatus.ConnectFailure;
        }

        // A pooled socket the server already closed makes the next request fail with a
        // WebException inner. Retrying once draws a fresh connection from the pool.
        private sealed class StaleConnectionRetryHandler : DelegatingHandler
        {
            public StaleConnectionRetryHandler(HttpMessageHandler inner) : base(inner) { }

            /// <summary>
            /// One retry at most: if the second attempt also fails, that exception goes to the
            /// caller. The filter runs before unwinding, so exceptions that don't match pass
            /// through untouched.
            /// </summary>
            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            {
                try
                {
                    return await base.SendAsync(request, ct).ConfigureAwait(false);
                }
                catch (HttpRequestException ex) when (IsStaleConnection(ex, request.Method) && !ct.IsCancellationRequested)
                {
                    Logger.Debug($"Retrying {request.Method} {request.RequestUri?.AbsolutePath} on a new connection: " + ex.InnerException?.Message);
                    // The same request object is sent again on the inner handler.
                    return await base.SendAsync(request, ct).ConfigureAwait(false);
                }
            }

            private static bool IsStaleConnection(HttpRequestException ex, HttpMethod method)
            {
                // .NET Framework wraps send/receive failures in a direct WebException inner.
                if (!(ex.InnerException is System.Net.WebException web)) return false;

                // Example: a GET that hits ReceiveFailure is retried once; a POST with the same
                // failure is not.
                switch (web.Status)
                {
                    // These may have reached the server, so only idempotent verbs retry.
                    case System.Net.WebExceptionStatus.ReceiveFailure:
                    case System.Net.WebExceptionStatus.SendFailure:
                    case System.Net.WebExceptionStatus.ConnectionClosed:
                    case System.Net.WebExceptionStatus.KeepAliveFailure:
                        // A send, receive or keep-alive failure may have reached the server, so
                        // only GET and HEAD retry. A POST is not repeated.
                        return method == HttpMethod.Get || method == HttpMethod.Head;
                }

                // Any other status, including ConnectFailure, is not retried.
                return false;
            }
        }

        /// <summary>
        /// HttpContent that streams a local file while reporting progress as a percentage.
        /// Used by <see cref="ApiHandler.AdminUploadPatchImageAsync"/> so the upload bar
        /// shows real bytes sent.
        /// </summary>
        private sealed class ProgressStreamContent : HttpContent
        {
            private readonly string _path;
            private readonly IProgress<int> _progress;

            /// <summary>
            /// Only stores the path and callback; the file is opened when the content is
            /// serialised.
            /// </summary>
            public ProgressStreamContent(string path, IProgress<int> progress)
            {
                _path = path;
                _progress = progress;
            }

            /// <summary>
            /// Copies the file in 8 KB chunks and reports a percentage whenever it changes.
            /// Example: a 20,000-byte file reports 40, then 81, then 100, since 8,192·100/20,000
            /// truncates to 40 and 16,384·100/20,000 to 81.
            /// </summary>
            protected override async Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext context)
            {
                using (var fs = System.IO.File.OpenRead(_path))
                {
                    long total = fs.Length;
                    long copied = 0;
                    byte[] buf = new byte[8192];
                    int lastPct = -1;
                    int n;
                    while ((n = await fs.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
                    {
                        await stream.WriteAsync(buf, 0, n).ConfigureAwait(false);
                        copied += n;
                        // An empty file reports 0, avoiding division by zero.
                        int pct = total <= 0 ? 0 : (int)((copied * 100L) / total);
                        if (pct != lastPct)
                        {
                            lastPct = pct;
                            // A throwing progress handler is ignored so the upload carries on.
                            try { _progress?.Report(pct); } catch { }
                        }
                    }
                }
            }

            /// <summary>
            /// A known length lets the request carry a Content-Length. If the file can't be read,
            /// it answers false with -1.
            /// </summary>
            protected override bool TryComputeLength(out long length)
            {
                try { length = new System.IO.FileInfo(_path).Length; return true; }
                catch { length = -1; return false; }
            }
        }

        /// <summary>
        /// Reply of the patch-image upload. Success is filled in by AdminUploadPatchImageAsync; the
        /// other fields come from the server's JSON.
        /// </summary>
        public sealed class PatchImageUploadResponse
        {
            /// <summary>
            /// A "success" key in the reply is never read.
            /// </summary>
            [JsonIgnore]
            public bool Success { get; set; }
            [JsonProperty("url")]
            public string Url { get; set; }
            [JsonProperty("width")]
            public int Width { get; set; }
            [JsonProperty("height")]
            public int Height { get; set; }
            [JsonProperty("size")]
            public long Size { get; set; }
            [JsonProperty("format")]
            public string Format { get; set; }
            [JsonProperty("error")]
            public string Error { get; set; }
        }
    }
}
