/*
 * Uploads files from a joined instance to a collaboration host and sends that host JSON writes.
 * Each upload path first POSTs an init request, which reserves a batch and file ids and returns a
 * tus endpoint. It then calls UploadOneAsync once per reserved file, and that method creates the
 * tus upload and streams the whole file in one PATCH. The me/ methods build URLs from MeBase,
 * which embeds the host return token that EnrollIntegratedAsync obtains. Every call creates its
 * own HttpClient with its own timeout, and request failures and exceptions thrown inside the try
 * blocks (including cancellation) are logged and returned as false or null.
 */
using System.Net.Http.Json;
using System.Text;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// Pushes a joined instance's local files to the host over the collab tus endpoints.
/// Stateless and called on demand.
/// </summary>
public sealed class CollaborationUploadClient
{
    /// <summary>
    /// Case-insensitive binding lets camelCase JSON from the host fill the PascalCase response
    /// records declared at the bottom of the class.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<CollaborationUploadClient> _logger;

    public CollaborationUploadClient(IHttpClientFactory httpFactory, ILogger<CollaborationUploadClient> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    /// <summary>
    /// Upload an existing on-disk file to the host as one batch/file. Returns true on success.
    /// </summary>
    public async Task<bool> UploadAsync(JoinedCollaboration joined, string absPath, string fileName, CancellationToken ct)
    {
        var info = new FileInfo(absPath);
        // Missing or empty files are rejected before any request, so the host is never asked to
        // reserve a zero-length upload.
        if (!info.Exists || info.Length == 0) return false;
        // The size is read once here and sent both in the init body and as the tus Upload-Length
        // header.
        long size = info.Length;
        var hostBase = joined.HostPublicBaseUrl;
        var client = _httpFactory.CreateClient();
        // The two-hour timeout covers the whole upload, because this same client later carries the
        // full-file PATCH.
        client.Timeout = TimeSpan.FromHours(2);

        // 1. Ask the host to reserve a batch + one upload file.
        var init = new
        {
            displayName = joined.MyDisplayName,
            telescopeName = string.IsNullOrWhiteSpace(joined.MyTelescopePrefillName) ? "Telescope" : joined.MyTelescopePrefillName!,
            returnToken = joined.HostReturnToken,
            files = new[] { new { fileName, size } },
        };

        // Declared outside the try so the parsed response is still in scope after the exception
        // handler.
        InitUploadResponseDto? resp;
        try
        {
            using var initResp = await client.PostAsJsonAsync(hostBase + $"/api/collab/{joined.AstroKey}/upload-init", init, ct);
            if (!initResp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Collab upload-init to {Host} failed: {Status}", hostBase, initResp.StatusCode);
                return false;
            }
            resp = await initResp.Content.ReadFromJsonAsync<InitUploadResponseDto>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Collab upload-init to {Host} threw", hostBase);
            return false;
        }
        // A null body or an empty file list counts as failure; otherwise only the first reserved
        // file is used, since exactly one file was requested.
        if (resp == null || resp.Files.Count == 0) return false;

        // TusEndpoint is treated as a path and appended to the host base URL inside
        // UploadOneAsync.
        return await UploadOneAsync(client, hostBase, resp.TusEndpoint, resp.BatchId, resp.Files[0].UploadFileId, absPath, fileName, size, ct);
    }

    /// <summary>
    /// Push the chosen set of source files in ONE batch to the host's apply endpoint and return
    /// the return token and URL handed back by the host. Null on any failure.
    /// </summary>
    public async Task<ApplyResult?> ApplyAsync(string hostBaseUrl, string astroKey, string displayName, string telescopeName,
        string remoteInstallationId, IReadOnlyList<ApplySlot> slots, Action<long>? onBytesTransferred, CancellationToken ct)
    {
        // An empty slot list returns null without contacting the host.
        if (slots.Count == 0) return null;
        var client = _httpFactory.CreateClient();
        // Long timeout because every file in the batch goes through this one client in sequence.
        client.Timeout = TimeSpan.FromHours(2);

        // Each file entry carries its slot's requirement id together with its name and size.
        var init = new
        {
            displayName,
            telescopeName = string.IsNullOrWhiteSpace(telescopeName) ? "Telescope" : telescopeName,
            remoteInstallationId,
            files = slots.Select(s => new { requirementId = s.RequirementId, fileName = s.FileName, size = s.Size }),
        };

        ApplyInitResponseDto? init2;
        try
        {
            using var resp = await client.PostAsJsonAsync(hostBaseUrl + $"/api/collab/{astroKey}/apply-init", init, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Collab apply-init to {Host} failed: {Status}", hostBaseUrl, resp.StatusCode);
                return null;
            }
            init2 = await resp.Content.ReadFromJsonAsync<ApplyInitResponseDto>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Collab apply-init to {Host} threw", hostBaseUrl);
            return null;
        }
        // If the host reserves no files, nothing is uploaded and no token is returned.
        if (init2 == null || init2.Files.Count == 0) return null;

        // Send each file to its reserved tus slot, matched back by file name (the host echoes names).
        var byName = slots.GroupBy(s => s.FileName).ToDictionary(g => g.Key, g => new Queue<ApplySlot>(g));
        // Grouping slots into per-name queues lets duplicate names each be used once, in order.
        // For example, with two slots named a.fits and two a.fits entries echoed back, the first
        // entry gets slot one and the second gets slot two, and a third entry would find the queue
        // empty. Slots the host does not echo are simply not uploaded.
        long transferred = 0;
        foreach (var f in init2.Files)
        {
            // An unknown name or more entries than slots aborts the whole apply with null. Files
            // already uploaded in earlier iterations stay on the host.
            if (!byName.TryGetValue(f.FileName, out var sameName) || !sameName.TryDequeue(out var slot))
            {
                _logger.LogWarning("Collab apply: host reserved an unexpected file {File}", f.FileName);
                return null;
            }
            // The first failed upload ends the loop and the method returns null, so no return
            // token is reported for a partly sent batch.
            if (!await UploadOneAsync(client, hostBaseUrl, init2.TusEndpoint, init2.BatchId, f.UploadFileId, slot.AbsPath, slot.FileName, slot.Size, ct))
                return null;
            transferred += slot.Size;
            // Progress is cumulative and is reported only after each file finishes, not during
            // streaming. For sizes 100 and 250, the callback receives 100 and then 350.
            onBytesTransferred?.Invoke(transferred);
        }

        // The token and URL come from the apply-init response, not from the uploads, and are
        // handed back only once every reserved file has been sent.
        return new ApplyResult(init2.ReturnToken, init2.ReturnUrl);
    }

    /// <summary>
    /// Size is supplied by the caller and used as-is for the init body and Upload-Length; it is not
    /// re-read from disk here.
    /// </summary>
    public sealed record ApplySlot(Guid RequirementId, string AbsPath, string FileName, long Size);
    public sealed record ApplyResult(string ReturnToken, string ReturnUrl);

    /// <summary>Create one tus upload on the host and stream the file through it.</summary>
    private async Task<bool> UploadOneAsync(HttpClient client, string hostBase, string tusEndpoint, Guid batchId, Guid fileId,
        string absPath, string fileName, long size, CancellationToken ct)
    {
        var createUrl = hostBase + tusEndpoint;
        string location;
        try
        {
            using var createReq = new HttpRequestMessage(HttpMethod.Post, createUrl);
            // tus creation headers: the protocol version, the total byte length, and metadata that
            // identifies the batch, the file id and the name.
            createReq.Headers.TryAddWithoutValidation("Tus-Resumable", "1.0.0");
            createReq.Headers.TryAddWithoutValidation("Upload-Length", size.ToString());
            createReq.Headers.TryAddWithoutValidation("Upload-Metadata", BuildMetadata(batchId, fileId, fileName));
            using var createResp = await client.SendAsync(createReq, ct);
            // Only 201 Created is accepted; any other status, including other 2xx codes, is
            // treated as failure.
            if (createResp.StatusCode != System.Net.HttpStatusCode.Created)
            {
                _logger.LogWarning("Collab tus create failed: {Status}", createResp.StatusCode);
                return false;
            }
            var loc = createResp.Headers.Location?.ToString();
            if (string.IsNullOrEmpty(loc)) return false;
            // Location may be absolute or relative. A relative value such as "files/x" or
            // "/files/x" becomes hostBase + "/files/x", and a value starting with "http" in any
            // case is used unchanged.
            location = loc.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? loc : hostBase + "/" + loc.TrimStart('/');
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Collab tus create threw");
            return false;
        }

        // Single full PATCH of the whole file at offset 0.
        try
        {
            // The file is opened only for the PATCH and is disposed once the request and response
            // are done.
            await using var fs = File.OpenRead(absPath);
            using var patchReq = new HttpRequestMessage(HttpMethod.Patch, location) { Content = new StreamContent(fs) };
            // The tus PATCH body must carry this content type.
            patchReq.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/offset+octet-stream");
            patchReq.Headers.TryAddWithoutValidation("Tus-Resumable", "1.0.0");
            // The upload was just created, so it starts at offset 0 and sends the whole file in a
            // single request; an interrupted transfer returns false instead of resuming.
            patchReq.Headers.TryAddWithoutValidation("Upload-Offset", "0");
            using var patchResp = await client.SendAsync(patchReq, ct);
            if (!patchResp.IsSuccessStatusCode)
            {
                _logger.LogWarning("Collab tus PATCH failed: {Status}", patchResp.StatusCode);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Collab tus PATCH threw");
            return false;
        }
    }

    // ---------------- URL helpers ----------------

    private static string MeBase(JoinedCollaboration j) =>
        $"{j.HostPublicBaseUrl}/api/collab/{j.AstroKey}/me/{j.HostReturnToken}";

    // ---------------- Enrollment + per-install writes ----------------

    private sealed record EnrollResp(string ReturnToken, string ReturnUrl);

    /// <summary>
    /// Asks the host to enroll this instance and returns the return token used for subsequent host writes.
    /// Null on any failure.
    /// </summary>
    public async Task<string?> EnrollIntegratedAsync(JoinedCollaboration j, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient();
        // Short timeout because enrollment exchanges only a small JSON body.
        client.Timeout = TimeSpan.FromSeconds(30);
        var body = new
        {
            displayName = j.MyDisplayName,
            telescopeName = string.IsNullOrWhiteSpace(j.MyTelescopePrefillName) ? "Telescope" : j.MyTelescopePrefillName!,
            remoteInstallationId = j.Id.ToString(),
        };
        try
        {
            using var resp = await client.PostAsJsonAsync(j.HostPublicBaseUrl + $"/api/collab/{j.AstroKey}/enroll-integrated", body, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("enroll-integrated to {Host} failed: {Status}", j.HostPublicBaseUrl, resp.StatusCode);
                return null;
            }
            var dto = await resp.Content.ReadFromJsonAsync<EnrollResp>(JsonOpts, ct);
            // Only the token is returned and the ReturnUrl in the response is dropped; an empty or
            // null body also yields null.
            return dto?.ReturnToken;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "enroll-integrated to {Host} threw", j.HostPublicBaseUrl);
            return null;
        }
    }

    /// <summary>
    /// Both upsert calls share this shape, and each reads only its own property, which stays null
    /// if the host omits it.
    /// </summary>
    private sealed record IdResp(Guid? SessionId, Guid? BucketId);

    /// <summary>POST me/sessions — create/update of one host session; returns its id.</summary>
    public async Task<Guid?> UpsertSessionAsync(JoinedCollaboration j, object body, CancellationToken ct)
    {
        // Resolves to the private generic PostMeAsync<T>, which returns the parsed body, rather
        // than the public bool overload.
        var r = await PostMeAsync<IdResp>(j, "sessions", body, ct);
        return r?.SessionId;
    }

    /// <summary>POST me/sessions/{id}/buckets — create/update of one bucket under the host session; returns its id.</summary>
    public async Task<Guid?> UpsertBucketAsync(JoinedCollaboration j, Guid hostSessionId, object body, CancellationToken ct)
    {
        var r = await PostMeAsync<IdResp>(j, $"sessions/{hostSessionId}/buckets", body, ct);
        // Null covers a failed request, an unparsable body and a missing BucketId alike.
        return r?.BucketId;
    }

    /// <summary>PUT a JSON body to a me/ subpath.</summary>
    public Task<bool> PutMeAsync(JoinedCollaboration j, string subpath, object body, CancellationToken ct) =>
        SendMeAsync(HttpMethod.Put, j, subpath, body, ct);

    /// <summary>POST a JSON body to a me/ subpath.</summary>
    public Task<bool> PostMeAsync(JoinedCollaboration j, string subpath, object body, CancellationToken ct) =>
        SendMeAsync(HttpMethod.Post, j, subpath, body, ct);

    /// <summary>
    /// Tus upload of one file into a specific host bucket under the returnToken
    /// scope. Same create+PATCH flow as UploadAsync, with batchId=hostBucketId + externalId.
    /// </summary>
    public async Task<bool> UploadToBucketAsync(JoinedCollaboration j, Guid hostBucketId, string absPath, string fileName, string externalId, CancellationToken ct)
    {
        var info = new FileInfo(absPath);
        if (!info.Exists || info.Length == 0) return false;
        long size = info.Length;
        var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromHours(2);

        // The host bucket id is sent as the batch id, and externalId is passed through unchanged.
        var init = new
        {
            batchId = hostBucketId,
            externalId,
            files = new[] { new { fileName, size } },
        };

        InitUploadResponseDto? resp;
        try
        {
            // Uses the token-scoped me/ path instead of the AstroKey upload-init endpoint that
            // UploadAsync calls.
            using var initResp = await client.PostAsJsonAsync(MeBase(j) + "/upload-init", init, ct);
            if (!initResp.IsSuccessStatusCode)
            {
                _logger.LogWarning("me/upload-init to {Host} failed: {Status}", j.HostPublicBaseUrl, initResp.StatusCode);
                return false;
            }
            resp = await initResp.Content.ReadFromJsonAsync<InitUploadResponseDto>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "me/upload-init threw");
            return false;
        }
        if (resp == null || resp.Files.Count == 0) return false;
        // Same create-and-PATCH step as UploadAsync, with the tus endpoint resolved against the
        // host's public base URL.
        return await UploadOneAsync(client, j.HostPublicBaseUrl, resp.TusEndpoint, resp.BatchId, resp.Files[0].UploadFileId, absPath, fileName, size, ct);
    }

    /// <summary>
    /// Returns null for a non-success status, an exception or a null body, so callers cannot tell
    /// these cases apart.
    /// </summary>
    private async Task<T?> PostMeAsync<T>(JoinedCollaboration j, string subpath, object body, CancellationToken ct) where T : class
    {
        var client = _httpFactory.CreateClient();
        // Sixty seconds suits small JSON writes; file uploads go through UploadOneAsync with the
        // longer timeout instead.
        client.Timeout = TimeSpan.FromSeconds(60);
        try
        {
            using var resp = await client.PostAsJsonAsync(MeBase(j) + "/" + subpath, body, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("POST me/{Path} failed: {Status}", subpath, resp.StatusCode);
                return null;
            }
            return await resp.Content.ReadFromJsonAsync<T>(JsonOpts, ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "POST me/{Path} threw", subpath);
            return null;
        }
    }

    /// <summary>
    /// Shared by PutMeAsync and the public PostMeAsync; it reports only whether the status was
    /// successful and ignores any response body.
    /// </summary>
    private async Task<bool> SendMeAsync(HttpMethod method, JoinedCollaboration j, string subpath, object body, CancellationToken ct)
    {
        var client = _httpFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(60);
        try
        {
            // The JSON body is built with JsonContent.Create rather than PostAsJsonAsync, so the
            // HTTP method can vary.
            using var req = new HttpRequestMessage(method, MeBase(j) + "/" + subpath) { Content = JsonContent.Create(body) };
            using var resp = await client.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode)
            {
                _logger.LogWarning("{Method} me/{Path} failed: {Status}", method, subpath, resp.StatusCode);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "{Method} me/{Path} threw", method, subpath);
            return false;
        }
    }

    /// <summary>tus Upload-Metadata, values base64-encoded.</summary>
    private static string BuildMetadata(Guid batchId, Guid fileId, string fileName)
    {
        string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        // tus metadata is a comma-separated list of "key base64value" pairs. The GUIDs are turned
        // into their default hyphenated text before encoding, and the file name is UTF-8 encoded
        // so that non-ASCII names pass through headers.
        return $"batchId {B64(batchId.ToString())},uploadFileId {B64(fileId.ToString())},filename {B64(fileName)}";
    }

    // ---------- response DTOs ----------
    private sealed record InitUploadResponseDto(Guid BatchId, string TusEndpoint, List<InitFileDto> Files);
    /// <summary>
    /// Extends the plain init response with the return token and URL that ApplyAsync hands back to
    /// its caller.
    /// </summary>
    private sealed record ApplyInitResponseDto(Guid BatchId, string TusEndpoint, List<InitFileDto> Files, string ReturnToken, string ReturnUrl);
    /// <summary>
    /// FileName is the key ApplyAsync uses to match each reserved file back to a caller slot.
    /// </summary>
    private sealed record InitFileDto(Guid UploadFileId, string FileName, long Size);
}
