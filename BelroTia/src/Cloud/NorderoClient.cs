/*
 * Talks to a render portal's HTTP API for one signed-in user. A browser-based PKCE sign-in with a
 * loopback callback yields an access/refresh token pair, kept in memory and in a per-user
 * encrypted file. Every authenticated call attaches that token and refreshes it when it is under a
 * minute from expiry or rejected with 401. Requests flow from the public endpoint methods through
 * SendAsync (JSON in and out) to SendRawAsync, which uses the shared HttpClient until a firewall
 * block is detected and then stays on a helper executable for the rest of the process. Uploads
 * reserve signed storage URLs through the API, PUT the bytes to those URLs, then confirm with a
 * final API call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelroTia.Cloud
{
    /// <summary>
    /// The constructor is private, so Shared is the one instance and its session field is
    /// process-wide state that every endpoint method reads.
    /// </summary>
    public sealed class NorderoClient
    {
        public const string StorageHost = "your-project-ref.supabase.example";

        /// <summary>
        /// Reported through the progress callback once every upload in SendJobAsync has succeeded,
        /// right before the call that completes and charges the job.
        /// </summary>
        public const string ChargingStep = "Sending…";

        public static string BaseUrl =>
            (Environment.GetEnvironmentVariable("NORDERO_PORTAL_URL") ?? "https://www.render-service.example")
            .TrimEnd('/');

        public static NorderoClient Shared { get; } = new NorderoClient();

        /// <summary>
        /// Null when signed out. The code here replaces the whole object on sign-in, refresh and
        /// sign-out and never edits it in place, which lets RefreshAsync detect a change during its
        /// request with a reference comparison.
        /// </summary>
        Session? _session;
        /// <summary>
        /// Lets only one refresh run at a time in this process, so two calls that both see an
        /// expiring token don't both spend the same refresh token.
        /// </summary>
        readonly SemaphoreSlim _refreshLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// One shared HttpClient for every Nordero call. Building (and losing)
        /// a client per request is how sockets run out on a busy box; the
        /// immutable request message carries the URL and method instead.
        /// </summary>
        static readonly HttpClient Http = CreateHttp();

        /// <summary>
        /// Starts true when a marker file from an earlier run exists. Only SendRawAsync sets it,
        /// and only to true, so once the helper route is chosen every later request in this process
        /// uses it.
        /// </summary>
        static bool _useRelay = File.Exists(RelayMarker);

        static HttpClient CreateHttp()
        {
            // ORs TLS 1.2 into the process-wide protocol set instead of replacing it, so protocols
            // that are already enabled stay enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            // Ten minutes instead of HttpClient's 100-second default, because whole files and
            // render images go up in a single PUT body.
            return new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        }

        NorderoClient()
        {
            // Picks up a session saved by an earlier run, so the user stays signed in across
            // launches; Load gives null for a missing, unreadable or token-less file.
            _session = Session.Load();
        }

        public bool IsSignedIn => _session is not null;
        public string? Email => _session?.Email;
        public event Action? SignedInChanged;

        // --- Sign-in --------------------------------------------------------

        /// <summary>
        /// Opens the browser and waits (up to ten minutes) for the localhost
        /// callback, verifying the portal's reply on the way back.
        /// </summary>
        public async Task SignInAsync(string clientId, CancellationToken cancel)
        {
            // 48 random bytes encode to a 64-character verifier. The challenge is the unpadded
            // base64url SHA-256 of its ASCII bytes, as code_challenge_method=S256 requires. The
            // verifier itself is sent only in the token exchange below.
            var verifier = RandomUrlSafe(48);
            var challenge = UrlSafe(Sha256(Encoding.ASCII.GetBytes(verifier)));
            // 16 random bytes become 22 characters once the padding is trimmed; they tie the
            // callback to this attempt.
            var state = RandomUrlSafe(16);
            // Port 0 lets the OS pick a free port, which is read back for the redirect URI.
            // Binding to loopback keeps the listener off other network interfaces.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                var port = ((IPEndPoint)listener.LocalEndpoint).Port;
                var redirect = $"http://127.0.0.1:{port}/callback";
                var uri = $"{BaseUrl}/connect"
                    + $"?client={clientId}&redirect_uri={Uri.EscapeDataString(redirect)}"
                    + $"&state={state}&code_challenge={challenge}&code_challenge_method=S256";
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser instead of trying to run it as a program.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

                var callback = await WaitForCallbackAsync(listener, cancel);
                // An error parameter ends the attempt; access_denied gets its own message, and any
                // other error gets the generic one.
                if (callback.TryGetValue("error", out var err))
                {
                    throw new NorderoException(err == "access_denied"
                        ? "Sign-in was cancelled."
                        : "Sign-in didn't work. Please try again.");
                }
                // The returned state must equal the one sent, so a callback from some other
                // attempt or page is rejected before any code is exchanged.
                if (!callback.TryGetValue("state", out var returned) || returned != state
                    || !callback.TryGetValue("code", out var code))
                {
                    throw new NorderoException("Sign-in didn't work. Please try again.");
                }

                // auth is false because no session exists yet; the verifier is what ties this
                // exchange to the challenge sent with the browser request.
                var j = await SendAsync(HttpMethod.Post, "/api/connect/token",
                    new Dictionary<string, object?> { ["code"] = code, ["code_verifier"] = verifier },
                    auth: false, cancel);
                // Replaces any previous session and writes it to disk, so the next launch and
                // other processes see the new grant.
                _session = Session.From(j);
                _session.Save();
            }
            finally { listener.Stop(); }
            // Reached only when every step above succeeded, because any throw skips it; the
            // listener has already been stopped by then.
            SignedInChanged?.Invoke();
        }

        /// <summary>
        /// Answers each connection with one small HTTP reply until a request for /callback arrives,
        /// then returns that request's query parameters. Any other request, such as a browser's
        /// favicon fetch, gets an empty 404, and the loop keeps accepting.
        /// </summary>
        static async Task<Dictionary<string, string>> WaitForCallbackAsync(
            TcpListener listener, CancellationToken cancel)
        {
            // Nordero stops waiting after ten minutes; the listener closes so
            // another window can't claim the callback.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            timeout.CancelAfter(TimeSpan.FromMinutes(10));
            // Stopping the listener is what unblocks AcceptTcpClientAsync, which takes no token;
            // the pending accept then throws and is turned into cancellation or the timeout below.
            using var reg = timeout.Token.Register(listener.Stop);
            while (true)
            {
                TcpClient client;
                // The linked source fires for both: the caller's own cancel surfaces as
                // cancellation, and only the ten-minute limit as a timeout.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) when (timeout.IsCancellationRequested)
                {
                    // Because the linked token fires for both sources, the caller's own token is
                    // checked first; this turns a caller cancel into OperationCanceledException
                    // instead of the timeout message.
                    cancel.ThrowIfCancellationRequested();
                    throw new NorderoException("Sign-in timed out. Please try again.");
                }
                using (client)
                {
                    var stream = client.GetStream();
                    // Only the request line is read, for example "GET /callback?code=abc&state=xyz
                    // HTTP/1.1", and its second space-separated field is the target. A connection
                    // that closes without sending a line falls back to "/" and gets the 404.
                    var line = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync();
                    var target = line?.Split(' ').ElementAtOrDefault(1) ?? "/";
                    var isCallback = target.StartsWith("/callback", StringComparison.Ordinal);
                    var body = isCallback
                        ? "<!doctype html><meta charset=utf-8><title>Nordero</title>"
                          + "<body style=\"font-family:Segoe UI,sans-serif;background:#2d3f6b;color:#fff;"
                          + "display:flex;align-items:center;justify-content:center;height:100vh;margin:0\">"
                          + "<div style=\"text-align:center\"><h2>You're signed in to Nordero</h2>"
                          + "<p>You can close this tab and go back.</p></div>"
                        : "";
                    var head = isCallback ? "200 OK" : "404 Not Found";
                    // Content-Length is the UTF-8 byte count of the body, and Connection: close
                    // tells the browser not to reuse the socket, which is disposed right after
                    // this reply.
                    var bytes = Encoding.UTF8.GetBytes(
                        $"HTTP/1.1 {head}\r\nContent-Type: text/html; charset=utf-8\r\n"
                        + $"Content-Length: {Encoding.UTF8.GetByteCount(body)}\r\nConnection: close\r\n\r\n{body}");
                    await stream.WriteAsync(bytes, 0, bytes.Length);
                    if (isCallback)
                    {
                        // Returns only after the page has been written, so the browser shows the
                        // confirmation before the client is disposed.
                        return ParseQuery(target);
                    }
                }
            }
        }

        /// <summary>
        /// Example: "/callback?code=a%2Fb&amp;state=x" yields code = "a/b" and state = "x". Pairs
        /// with no '=' or an empty key are skipped, a repeated key keeps its last value, and a
        /// target without '?' gives an empty dictionary.
        /// </summary>
        static Dictionary<string, string> ParseQuery(string target)
        {
            var dict = new Dictionary<string, string>();
            var qIndex = target.IndexOf('?');
            if (qIndex < 0) { return dict; }
            foreach (var pair in target.Substring(qIndex + 1).Split('&'))
            {
                var eq = pair.IndexOf('=');
                if (eq <= 0) { continue; }
                dict[Uri.UnescapeDataString(pair.Substring(0, eq))]
                    = Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
            }
            return dict;
        }

        /// <summary>
        /// Local state is cleared and listeners are told first, so the app shows signed-out at once
        /// even if the portal can't be reached. The server call then uses the captured session,
        /// because _session is already null.
        /// </summary>
        public async Task SignOutAsync()
        {
            var session = _session;
            _session = null;
            Session.Delete();
            SignedInChanged?.Invoke();
            if (session is not null)
            {
                try
                {
                    // Uses SendRawAsync directly; SendAsync would look up the cleared session for
                    // its token and fail with "not signed in".
                    await SendRawAsync(new RawRequest
                    {
                        Method = "POST",
                        Url = BaseUrl + "/api/connect/signout",
                        Authorization = $"Bearer {session.AccessToken}",
                    }, CancellationToken.None);
                }
                catch { /* best effort -- the token expires on its own */ }
            }
        }

        // --- The endpoints ------------------------------------------------

        public async Task<Me> GetMeAsync(CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get, "/api/v1/me", null, true, cancel);
            // The email falls back to an empty string when the reply lacks it, while the name
            // stays null.
            return new Me(j["user"]["email"].StrOr(""), j["user"]["name"].Str, j["showJobBags"].Bool);
        }

        public async Task<List<CloudFile>> GetMyFilesAsync(CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get, "/api/v1/files", null, true, cancel);
            // The job bag label prefers model_number, then customer_name, then the literal "Job
            // bag". A null jobBag gives no label. A missing shareCount counts as 0.
            return j["files"].Items.Select(f => new CloudFile(
                f["id"].StrOr(""), f["filename"].StrOr("file"), f["size"].Long,
                f["createdAt"].Str,
                (int)(f["shareCount"].Num ?? 0),
                f["jobBag"].IsNull ? null
                    : f["jobBag"]["model_number"].Str ?? f["jobBag"]["customer_name"].Str ?? "Job bag")).ToList();
        }

        public async Task<(List<SharedFile> Files, List<SharedBag> Bags)> GetSharedWithMeAsync(
            CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get, "/api/v1/shared", null, true, cancel);
            // Missing fields take readable defaults: "view" access and "Someone" as the sharer.
            // viaCompany stays null when the share was not made through a company.
            var files = j["files"].Items.Select(f => new SharedFile(
                f["id"].StrOr(""), f["filename"].StrOr("file"),
                f["access"].StrOr("view"), f["sharedBy"].StrOr("Someone"),
                f["viaCompany"].Str, f["sharedAt"].Str)).ToList();
            var bags = j["bags"].Items.Select(b => new SharedBag(
                BagSummary.From(b["bag"]), b["access"].StrOr("view"),
                b["sharedBy"].StrOr("Someone"), b["viaCompany"].Str)).ToList();
            return (files, bags);
        }

        public async Task<FileDetail> GetFileAsync(string id, CancellationToken cancel = default)
        {
            // The id is escaped, so a value containing '/' or '?' stays one path segment instead
            // of changing the route.
            var j = await SendAsync(HttpMethod.Get, $"/api/v1/files/{Uri.EscapeDataString(id)}",
                null, true, cancel);
            // When the reply lacks the file's own id, the requested id is used. A null downloadUrl
            // is passed through as is.
            return new FileDetail(
                j["file"]["id"].StrOr(id), j["file"]["filename"].StrOr("file"), j["file"]["size"].Long,
                j["access"].StrOr("view"), j["sharedBy"].Str,
                j["viewUrl"].StrOr(""), j["downloadUrl"].Str, j["file"]["jobBagId"].Str);
        }

        public async Task<byte[]> DownloadBytesAsync(string signedUrl, CancellationToken cancel = default)
        {
            // No Authorization header is added, because the signed URL carries its own access.
            // Going through SendRawAsync still lets the download use the helper route.
            var res = await SendRawAsync(new RawRequest { Method = "GET", Url = signedUrl }, cancel);
            if (!res.Ok) { throw new NorderoException("The file couldn't be downloaded. Please try again."); }
            return res.Body;
        }

        // --- Upload --------------------------------------------------------

        /// <summary>
        /// Uploads one file into the signed-in account's store and returns
        /// its id: reserves a slot, PUTs the bytes straight to the signed URL,
        /// then creates the file record.
        /// </summary>
        public async Task<string> UploadAsync(string path, string? displayName = null, CancellationToken cancel = default)
        {
            // The whole file is read into memory, because both the declared size and the PUT body
            // come from this one array.
            var bytes = File.ReadAllBytes(path);
            var name = displayName ?? Path.GetFileName(path);
            // The first step reserves a storage slot; the reply gives both the signed uploadUrl
            // and the storage path the final step must quote back.
            var start = await SendAsync(HttpMethod.Post, "/api/v1/files/upload",
                new Dictionary<string, object?> { ["filename"] = name, ["size"] = bytes.Length }, true, cancel);
            var url = start["uploadUrl"].StrOr("");
            var storagePath = start["path"].StrOr("");
            // The storage PUT carries no bearer token, only the signed URL. A failed PUT throws
            // before the file record is created.
            var put = await SendRawAsync(new RawRequest
            {
                Method = "PUT", Url = url, ContentType = "application/octet-stream", Body = bytes,
            }, cancel);
            if (!put.Ok) { throw new NorderoException("The upload didn't go through. Please try again."); }
            // Creates the file record from the reserved path, name and size; its id is what this
            // method returns, or an empty string if the reply lacks one.
            var done = await SendAsync(HttpMethod.Post, "/api/v1/files",
                new Dictionary<string, object?> { ["path"] = storagePath, ["filename"] = name, ["size"] = bytes.Length },
                true, cancel);
            return done["id"].StrOr("");
        }

        /// <summary>The account's credit balance (null when the portal doesn't report one).</summary>
        public async Task<int?> GetCreditsAsync(CancellationToken cancel = default)
        {
            // Uses the same endpoint as GetMeAsync and truncates the number, so 12.7 credits reads
            // as 12. A missing or non-numeric credits field gives null.
            var j = await SendAsync(HttpMethod.Get, "/api/v1/me", null, true, cancel);
            return j["credits"].Num is double d ? (int)d : null;
        }

        // --- Contacts + job send ---------------------------------------------

        /// <summary>Recipient suggestions (e-mail addresses).</summary>
        public async Task<List<string>> GetContactsAsync(CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get, "/api/v1/contacts", null, true, cancel);
            // Entries that are not strings, or are empty, are dropped, so the list holds only
            // usable addresses.
            return j["emails"].Items.Select(e => e.StrOr("")).Where(e => e.Length > 0).ToList();
        }

        /// <summary>
        /// Sends a finished render job: reserves the upload slots, PUTs each
        /// image (and the .3dm when included) straight to its signed URL, then
        /// completes the job. Throws on any failure before that last step
        /// (nothing is charged until the images are in place). Returns the
        /// new balance.
        /// </summary>
        public async Task<int> SendJobAsync(
            string title, Dictionary<string, object?> report, bool has3d,
            IReadOnlyList<string> recipients,
            IReadOnlyDictionary<string, (string Ext, byte[] Bytes)> files,
            IProgress<string>? progress = null, CancellationToken cancel = default)
        {
            progress?.Report("Starting…");
            // One slot request per file, keyed by its role; the portal answers with an uploads
            // object keyed by the same roles.
            var slots = files.Select(f => (object?)new Dictionary<string, object?>
                { ["role"] = f.Key, ["ext"] = f.Value.Ext, ["size"] = f.Value.Bytes.Length }).ToList();
            var start = await SendAsync(HttpMethod.Post, "/api/v1/jobs", new Dictionary<string, object?>
            {
                ["title"] = title, ["report"] = report, ["has3d"] = has3d,
                ["recipients"] = recipients.ToList(), ["files"] = slots,
            }, true, cancel);
            var jobId = start["id"].StrOr("");
            var uploaded = new List<object?>();
            var done = 0;
            foreach (var f in files)
            {
                // A role the reply left without an uploadUrl is skipped and its path is not
                // reported, so uploaded lists only the files actually PUT.
                var slot = start["uploads"][f.Key];
                var uploadUrl = slot["uploadUrl"].StrOr("");
                if (uploadUrl.Length == 0) { continue; }
                // done counts only non-model files, because the conditional evaluates ++done only
                // on that branch. With roles hero, side and model in that order, the messages read
                // pictures (1), pictures (2), then the 3D model.
                progress?.Report(f.Key == "model" ? "Uploading the 3D model…" : $"Uploading pictures ({++done})…");
                // The match is exact and case-sensitive: "png" and "jpg" get image types, and
                // every other extension, such as "3dm", is sent as octet-stream.
                var contentType = f.Value.Ext == "png" ? "image/png"
                    : f.Value.Ext == "jpg" ? "image/jpeg" : "application/octet-stream";
                var put = await SendRawAsync(new RawRequest
                {
                    Method = "PUT", Url = uploadUrl, ContentType = contentType, Body = f.Value.Bytes,
                }, cancel);
                // Throwing here stops before the send call, which is the step that charges.
                if (!put.Ok) { throw new NorderoException("An upload didn't go through. Nothing was charged -- please try again."); }
                uploaded.Add(slot["path"].StrOr(""));
            }
            progress?.Report(ChargingStep);
            // Up to two automatic retries when the portal can't be reached.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    var sent = await SendAsync(HttpMethod.Post,
                        $"/api/v1/jobs/{Uri.EscapeDataString(jobId)}/send",
                        new Dictionary<string, object?> { ["uploaded"] = uploaded }, true, cancel);
                    // A reply without a numeric balance reports 0.
                    return (int)(sent["balance"].Num ?? 0);
                }
                catch (NorderoException e) when (attempt < 3 && e.Message.StartsWith("Couldn't reach", StringComparison.Ordinal))
                {
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), cancel);
                }
            }
        }

        public async Task DeleteFileAsync(string id, CancellationToken cancel = default)
        {
            await SendAsync(HttpMethod.Delete, $"/api/v1/files/{Uri.EscapeDataString(id)}",
                null, true, cancel);
        }

        // --- Sharing --------------------------------------------------------

        public async Task<List<ShareRow>> GetSharesAsync(ShareTarget target, CancellationToken cancel = default)
        {
            // target.Query is appended after '?' exactly as given, with no escaping here.
            var j = await SendAsync(HttpMethod.Get, "/api/v1/shares?" + target.Query, null, true, cancel);
            return ShareRows(j);
        }

        public async Task<List<ShareRow>> ShareAsync(
            ShareTarget target, string? email, string? companyId, bool allowDownload,
            CancellationToken cancel = default)
        {
            // The key naming what is shared comes from target.Field, with target.Id as its value;
            // the recipient fields are sent whether or not they are null.
            var body = new Dictionary<string, object?>
            {
                [target.Field] = target.Id,
                ["recipientEmail"] = email, ["recipientCompanyId"] = companyId,
                ["allowDownload"] = allowDownload,
            };
            var j = await SendAsync(HttpMethod.Post, "/api/v1/shares", body, true, cancel);
            return ShareRows(j);
        }

        public async Task SetShareDownloadAsync(string shareId, bool allow, CancellationToken cancel = default)
        {
            // PATCH changes only the download flag of an existing share; nothing is returned.
            await SendAsync(new HttpMethod("PATCH"), $"/api/v1/shares/{Uri.EscapeDataString(shareId)}",
                new Dictionary<string, object?> { ["allowDownload"] = allow }, true, cancel);
        }

        public async Task RemoveShareAsync(string shareId, CancellationToken cancel = default)
        {
            await SendAsync(HttpMethod.Delete, $"/api/v1/shares/{Uri.EscapeDataString(shareId)}",
                null, true, cancel);
        }

        public async Task<List<CompanyRef>> SearchCompaniesAsync(string q, CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get,
                $"/api/v1/companies/search?q={Uri.EscapeDataString(q)}", null, true, cancel);
            return j["companies"].Items
                .Select(c => new CompanyRef(c["id"].StrOr(""), c["name"].StrOr(""))).ToList();
        }

        // --- Job bags ---------------------------------------------------------

        public async Task<List<BagSummary>> GetMyBagsAsync(bool finished, CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get,
                $"/api/v1/bags?status={(finished ? "finished" : "active")}", null, true, cancel);
            // The finished flag picks between the two status filters the portal accepts here:
            // finished or active.
            return j["bags"].Items.Select(BagSummary.From).ToList();
        }

        public async Task<BagDetail> GetBagAsync(string id, CancellationToken cancel = default)
        {
            var j = await SendAsync(HttpMethod.Get, $"/api/v1/bags/{Uri.EscapeDataString(id)}",
                null, true, cancel);
            // Steps and files are each mapped with defaults, so a step missing its label or a file
            // missing its kind becomes an empty string instead of failing.
            return new BagDetail(
                BagSummary.From(j["bag"]), j["access"].StrOr("view"),
                j["steps"].Items.Select(s => new BagStep(
                    s["step"].StrOr(""), s["label"].StrOr(""), s["optional"].Bool,
                    s["done"].Bool, s["doneAt"].Str)).ToList(),
                j["files"].Items.Select(f => new BagFile(
                    f["id"].StrOr(""), f["filename"].StrOr("file"), f["kind"].StrOr(""),
                    f["size"].Long, f["inUse"].Bool)).ToList());
        }

        public async Task SetBagStepAsync(string bagId, string step, bool done, CancellationToken cancel = default)
        {
            // Marks one step done or not done; the step value is sent as given.
            await SendAsync(HttpMethod.Post, $"/api/v1/bags/{Uri.EscapeDataString(bagId)}/steps",
                new Dictionary<string, object?> { ["step"] = step, ["done"] = done }, true, cancel);
        }

        /// <summary>
        /// Shared by GetSharesAsync and ShareAsync; both endpoints answer with the full current
        /// share list.
        /// </summary>
        static List<ShareRow> ShareRows(JsonNode j) => j["shares"].Items.Select(s =>
            new ShareRow(s["id"].StrOr(""), s["label"].StrOr(""), s["isCompany"].Bool, s["allowDownload"].Bool)).ToList();

        // --- HTTP ----------------------------------------------------------

        async Task<JsonNode> SendAsync(HttpMethod method, string path,
            Dictionary<string, object?>? body, bool auth, CancellationToken cancel)
        {
            // At most two passes; the second exists only to retry after a 401 triggers a forced
            // refresh. The body and token are rebuilt on each pass, so the retry carries the new
            // token.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var req = new RawRequest { Method = method.Method, Url = BaseUrl + path };
                if (body is not null)
                {
                    req.ContentType = "application/json";
                    req.Body = Encoding.UTF8.GetBytes(JsonNode.Write(body));
                }
                // AccessTokenAsync may refresh first when the token is close to expiry, so most
                // calls avoid the 401 path altogether.
                if (auth) { req.Authorization = "Bearer " + await AccessTokenAsync(cancel); }

                var res = await SendRawAsync(req, cancel);
                var text = res.Text;
                JsonNode j;
                // An empty or non-JSON reply, such as an HTML error page, becomes a null node, so
                // the status-based message below still applies.
                try { j = text.Length > 0 ? JsonNode.Parse(text) : new JsonNode(null); }
                catch (FormatException) { j = new JsonNode(null); }
                if (res.Status == 401 && auth && attempt == 0)
                {
                    // The access token can expire between calls; one refresh and
                    // a retry keeps the user signed in without a prompt.
                    await RefreshAsync(force: true, cancel);
                    continue;
                }
                // A second 401, after the refresh, also lands here. The portal's own error text
                // wins when present; otherwise the message reads like "render-service.example
                // answered 500.".
                if (!res.Ok)
                {
                    throw new NorderoException(j["error"].Str
                        ?? $"render-service.example answered {res.Status}.");
                }
                return j;
            }
            throw new NorderoException("Your sign-in has expired. Sign in again.");
        }

        /// <summary>
        /// The marker written once the direct connection has been found
        /// firewall-blocked. Its presence is what lets the next launch go
        /// straight to the helper instead of retrying the blocked direct path
        /// first.
        /// </summary>
        static string RelayMarker => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Nordero", "use-helper.txt");

        /// <summary>
        /// True when this session routes through the helper.
        /// </summary>
        public static bool UsingRelay => _useRelay;

        /// <summary>
        /// One HTTP exchange, called off the main thread. When the user's
        /// firewall is blocking the direct traffic, it's retried through the
        /// small relay .exe, and the call stays on the relay route for the
        /// rest of the session.
        /// </summary>
        static async Task<RawResponse> SendRawAsync(RawRequest request, CancellationToken cancel)
        {
            // The direct route is tried only while no firewall block has been seen; after that,
            // every call goes straight to the helper below.
            if (!_useRelay)
            {
                try
                {
                    return await SendDirectAsync(Http, request, cancel);
                }
                catch (HttpRequestException e) when (Relay.IsBlockedByFirewall(e))
                {
                    // The flag flips before the marker is written, so this same request falls
                    // through to the helper even if the marker can't be written.
                    _useRelay = true;
                    NorderoLog.Write("Direct connection blocked by a firewall rule -- switching to NorderoNet.exe");
                    // Remember it, so the next launch goes straight to the
                    // helper instead of retrying the blocked path first.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(RelayMarker)!); File.WriteAllText(RelayMarker, "Rhino is firewall-blocked here; Nordero connects through NorderoNet.exe."); }
                    catch (IOException) { /* not worth failing a send over */ }
                }
                catch (HttpRequestException e)
                {
                    // AbsolutePath leaves out the query string, so signed-URL parameters never
                    // reach the log.
                    NorderoLog.Write(request.Method + " " + new Uri(request.Url).AbsolutePath + " failed to connect", e);
                    throw new NorderoException("Couldn't reach render-service.example. Check the internet connection.");
                }
            }
            // The helper's status is an HTTP status, or -1 when the helper itself is blocked, or 0
            // when it couldn't connect at all; both special values become errors here.
            var relayed = await Relay.SendViaHelperAsync(request, cancel);
            if (relayed.Status == -1)
            {
                NorderoLog.Write("NorderoNet.exe is blocked by a firewall too (approved-programs-only policy)");
                throw NorderoException.FirewallBlocked(Relay.HelperPath);
            }
            if (relayed.Status == 0) { throw new NorderoException("Couldn't reach render-service.example. Check the internet connection."); }
            return relayed;
        }

        /// <summary>
        /// The one place an HTTP exchange leaves through normally, so the
        /// blocked-host retry (NorderoNet.exe) is the exception rather than a
        /// second code path that can drift from this one.
        /// </summary>
        public static async Task<RawResponse> SendDirectAsync(HttpClient http, RawRequest request, CancellationToken cancel)
        {
            // A body gets Content-Type octet-stream when the request names none. Headers are added
            // without validation, so the values are sent verbatim.
            using var msg = new HttpRequestMessage(new HttpMethod(request.Method), request.Url);
            if (request.Body is not null)
            {
                msg.Content = new ByteArrayContent(request.Body);
                msg.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType ?? "application/octet-stream");
            }
            if (request.Authorization is not null) { msg.Headers.TryAddWithoutValidation("Authorization", request.Authorization); }
            // HttpClient returns error statuses instead of throwing, so only transport failures
            // raise HttpRequestException, which SendRawAsync inspects. The response body is read
            // fully into memory.
            using var res = await http.SendAsync(msg, cancel);
            return new RawResponse { Status = (int)res.StatusCode, Body = await res.Content.ReadAsByteArrayAsync() };
        }

        async Task<string> AccessTokenAsync(CancellationToken cancel)
        {
            if (_session is null) { throw new NorderoException("You're not signed in."); }
            // ExpiresAt is in Unix seconds, so with ExpiresAt 1000 and a current time of 950 only
            // 50 seconds remain and a refresh runs first. A session saved without expires_at has
            // ExpiresAt 0 and refreshes on every call.
            if (_session.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() < 60)
            {
                await RefreshAsync(force: false, cancel);
            }
            // Read again after the refresh, because RefreshAsync may have replaced the session or
            // cleared it.
            return _session?.AccessToken ?? throw new NorderoException("You're not signed in.");
        }

        /// <summary>
        /// Waits on the lock, adopts a session rotated by another process, then exchanges the
        /// refresh token for a new pair. A rejected grant signs the user out, while any other
        /// failure keeps the old session so a later call can try again.
        /// </summary>
        async Task RefreshAsync(bool force, CancellationToken cancel)
        {
            await _refreshLock.WaitAsync(cancel);
            try
            {
                // Another process may have already rotated the grant while
                // this one was waiting on the lock -- refreshing again with the
                // old token would fail, so the stored session is picked up.
                var onDisk = Session.Load();
                if (onDisk is not null && _session is not null && onDisk.RefreshToken != _session.RefreshToken)
                {
                    _session = onDisk;
                    // Without force, the newer disk copy is used as is. With force, after a 401,
                    // it is used only when more than 60 seconds remain; otherwise the refresh
                    // below runs with the newer refresh token.
                    if (!force || onDisk.ExpiresAt - DateTimeOffset.UtcNow.ToUnixTimeSeconds() > 60)
                    {
                        return;
                    }
                }
                // Covers a sign-out that happened while this call waited on the lock.
                if (_session is null) { return; }
                var req = new RawRequest
                {
                    Method = "POST",
                    Url = BaseUrl + "/api/connect/refresh",
                    ContentType = "application/json",
                    Body = Encoding.UTF8.GetBytes(JsonNode.Write(
                        new Dictionary<string, object?> { ["refresh_token"] = _session.RefreshToken })),
                };
                // Captured before the await, so the reference check below can tell whether the
                // session changed during the request.
                var refreshing = _session;
                var res = await SendRawAsync(req, cancel);
                // A sign-out (or a new sign-in) while the request was in flight wins; its answer
                // is dropped so it can't bring the old session back.
                if (!ReferenceEquals(_session, refreshing)) { return; }
                // 400 and 401 both mean the refresh token is no longer accepted; the session is
                // dropped locally and on disk before throwing.
                if (res.Status == 400 || res.Status == 401)
                {
                    // The grant is gone -- sign in again.
                    _session = null;
                    Session.Delete();
                    SignedInChanged?.Invoke();
                    throw new NorderoException("Your sign-in has expired. Sign in again.");
                }
                // The message starts with "Couldn't reach", so SendJobAsync's final step treats
                // this failure as retryable.
                if (!res.Ok) { throw new NorderoException("Couldn't reach render-service.example. Check the internet connection."); }
                // The reply has the same shape as the sign-in token reply; saving it lets other
                // processes pick up the rotated refresh token.
                _session = Session.From(JsonNode.Parse(res.Text));
                _session.Save();
            }
            finally { _refreshLock.Release(); }
        }

        // --- PKCE + token store --------------------------------------------

        static byte[] Sha256(byte[] data)
        {
            // The digest of the verifier bytes is used only for the S256 code challenge.
            using var sha = SHA256.Create();
            return sha.ComputeHash(data);
        }

        static string RandomUrlSafe(int bytes)
        {
            var buf = new byte[bytes];
            // Uses the cryptographic random generator, since the verifier and state must not be
            // guessable.
            using (var rng = RandomNumberGenerator.Create()) { rng.GetBytes(buf); }
            return UrlSafe(buf);
        }

        /// <summary>
        /// Base64url without padding: the bytes FB FF encode to "+/8=", which becomes "-_8".
        /// </summary>
        static string UrlSafe(byte[] bytes) =>
            Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// The signed-in link: the access/refresh pair plus the email. The
        /// blob is DPAPI-protected for the current user, so a copied session
        /// file is useless elsewhere.
        /// </summary>
        sealed class Session
        {
            public string AccessToken { get; set; } = "";
            public string RefreshToken { get; set; } = "";
            /// <summary>
            /// Unix seconds, compared with the current UTC time in AccessTokenAsync and
            /// RefreshAsync.
            /// </summary>
            public long ExpiresAt { get; set; }
            public string Email { get; set; } = "";

            /// <summary>
            /// Lives beside the relay marker in the user's roaming application data folder.
            /// </summary>
            static string FilePath => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Nordero", "session.dat");

            /// <summary>
            /// Reads the portal's token reply, where the email is nested under user; the saved file
            /// keeps it as a flat email field instead, which Load reads.
            /// </summary>
            public static Session From(JsonNode j) => new Session
            {
                AccessToken = j["access_token"].StrOr(""),
                RefreshToken = j["refresh_token"].StrOr(""),
                ExpiresAt = j["expires_at"].Long ?? 0,
                Email = j["user"]["email"].StrOr(""),
            };

            public void Save()
            {
                var json = JsonNode.Write(new Dictionary<string, object?>
                {
                    ["access_token"] = AccessToken, ["refresh_token"] = RefreshToken,
                    ["expires_at"] = ExpiresAt, ["email"] = Email,
                });
                // Encrypted with the current user's DPAPI key and no extra entropy, so only the
                // same Windows user can read it back.
                var data = System.Security.Cryptography.ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json), null,
                    System.Security.Cryptography.DataProtectionScope.CurrentUser);
                // The folder may not exist on a first sign-in, so it is created before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllBytes(FilePath, data);
            }

            public static Session? Load()
            {
                try
                {
                    if (!File.Exists(FilePath)) { return null; }
                    var data = System.Security.Cryptography.ProtectedData.Unprotect(
                        File.ReadAllBytes(FilePath), null,
                        System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    var j = JsonNode.Parse(Encoding.UTF8.GetString(data));
                    var s = new Session
                    {
                        AccessToken = j["access_token"].StrOr(""),
                        RefreshToken = j["refresh_token"].StrOr(""),
                        ExpiresAt = j["expires_at"].Long ?? 0,
                        Email = j["email"].StrOr(""),
                    };
                    // A file without a refresh token can't be renewed, so it counts as signed out.
                    return s.RefreshToken.Length > 0 ? s : null;
                }
                catch { return null; }
            }

            public static void Delete()
            {
                // Failing to delete is swallowed; sign-out has already cleared the in-memory
                // session.
                try { if (File.Exists(FilePath)) { File.Delete(FilePath); } }
                catch { }
            }
        }
    }
}
