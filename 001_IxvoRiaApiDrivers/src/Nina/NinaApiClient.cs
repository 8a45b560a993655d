using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Thin typed wrapper over the NINA Advanced API (<c>v2</c> HTTP surface by default).
/// Every response is wrapped in NINA's
/// <c>{ Response, Error, StatusCode, Success, Type }</c> envelope; this client
/// unwraps it and throws <see cref="NinaApiException"/> when <c>Success</c> is false
/// or the HTTP status is not 2xx.
///
/// <see cref="Json"/> accepts numbers both as JSON numbers and as strings.
/// </summary>
public sealed class NinaApiClient
{
    /// <summary>
    /// Case-insensitive names match NINA's PascalCase fields. Named literals let "NaN" and
    /// "Infinity" be read into doubles.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    // Read-only endpoints (status/info) — safe to retry once a transient local ECONNREFUSED
    // clears. Never applied to slews, captures, or anything else that starts something.
    internal const int ReadAttempts = 3;
    private static readonly TimeSpan[] ReadRetryDelays =
    [
        TimeSpan.FromMilliseconds(500),
        TimeSpan.FromSeconds(2),
    ];

    private readonly HttpClient _http;
    private readonly string _host;
    private readonly int _port;
    private readonly ILogger _log;
    private readonly string _versionPrefix;

    public NinaApiClient(HttpClient http, string host, int port, ILogger log, string versionPrefix = "v2")
    {
        _http = http;
        _host = host;
        _port = port;
        _log = log;
        _versionPrefix = versionPrefix;
    }

    private string BaseUrl => $"http://{_host}:{_port}/{_versionPrefix}/api";

    public string Host => _host;
    public int Port => _port;

    /// <summary>The Advanced API version string.</summary>
    public Task<string> GetVersionAsync(CancellationToken ct) => GetAsync<string>("/version", ct);

    public async Task<IReadOnlyList<string>> GetPluginsAsync(CancellationToken ct) =>
        await GetAsync<List<string>>("/application/plugins", ct);

    public Task<NinaProfile> GetActiveProfileAsync(CancellationToken ct) =>
        GetAsync<NinaProfile>("/profile/show?active=true", ct);

    // ---- camera ----

    public Task<NinaCameraInfo> GetCameraInfoAsync(CancellationToken ct) =>
        GetAsync<NinaCameraInfo>("/equipment/camera/info", ct);

    /// <summary>
    /// Capture always goes through GetAsync with a non-read path, so it is sent exactly once.
    /// </summary>
    public Task<JsonElement> CaptureAsync(NinaCaptureRequest request, CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/camera/capture" + BuildCaptureQuery(request), ct);

    /// <summary>
    /// Captures a quick, unsolved, PNG-encoded exposure (<c>stream=true</c> makes NINA
    /// return binary instead of a JSON envelope). <paramref name="scale"/> sets the
    /// resize factor of the returned image.
    /// </summary>
    public async Task<byte[]> CapturePreviewPngAsync(double? durationSeconds, double scale, CancellationToken ct)
    {
        var request = new NinaCaptureRequest
        {
            Duration = durationSeconds,
            Solve = false,
            Save = false,
            ImageType = "snapshot",
            Resize = true,
            Scale = scale,
            Quality = -1,
            Stream = true,
            OmitImage = false,
            WaitForResult = true,
        };
        var path = "/equipment/camera/capture" + BuildCaptureQuery(request);
        // ResponseHeadersRead lets the content type be checked before the body is buffered.
        using var response = await _http.GetAsync(BaseUrl + path, HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new NinaApiException((int)response.StatusCode,
                $"preview capture failed with HTTP {(int)response.StatusCode}");
        }

        // With stream=true a successful capture comes back as raw PNG; any other media type means
        // NINA answered with its envelope or something else.
        if (!string.Equals(response.Content.Headers.ContentType?.MediaType, "image/png", StringComparison.OrdinalIgnoreCase))
        {
            // NINA fell back to a JSON envelope (a non-image capture error).
            var body = await response.Content.ReadAsStringAsync(ct);
            try
            {
                // A JsonException here is swallowed so the generic error below, with the raw body,
                // is raised instead.
                var envelope = JsonSerializer.Deserialize<NinaEnvelope<JsonElement>>(body, Json);
                if (envelope is not null && !envelope.Success && !string.IsNullOrWhiteSpace(envelope.Error))
                {
                    throw new NinaApiException(envelope.StatusCode, envelope.Error);
                }
            }
            catch (JsonException)
            {
                // not JSON either; fall through with the raw body
            }

            // The status code is usually 2xx at this point, since non-success codes were rejected
            // above.
            throw new NinaApiException((int)response.StatusCode,
                $"preview capture returned {response.Content.Headers.ContentType?.MediaType ?? "an unknown type"}: {Truncate(body)}");
        }

        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public Task CoolAsync(double temperature, double minutes, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/camera/cool?temperature={Num(temperature)}&minutes={Num(minutes)}", ct);

    public Task CancelCoolAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/camera/cool?cancel=true", ct);

    public Task WarmAsync(double minutes, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/camera/warm?minutes={Num(minutes)}", ct);

    public Task AbortExposureAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/camera/abort-exposure", ct);

    // ---- filter wheel ----

    public Task<NinaFilterWheelInfo> GetFilterWheelInfoAsync(CancellationToken ct) =>
        GetAsync<NinaFilterWheelInfo>("/equipment/filterwheel/info", ct);

    public Task ChangeFilterAsync(int filterId, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/filterwheel/change-filter?filterId={filterId}", ct);

    // ---- calibration (flat) device ----

    public Task<NinaFlatDeviceInfo> GetFlatDeviceInfoAsync(CancellationToken ct) =>
        GetAsync<NinaFlatDeviceInfo>("/equipment/flatdevice/info", ct);

    /// <summary>
    /// Booleans are spelled as lowercase literals to match the capture query convention.
    /// </summary>
    public Task SetFlatCoverAsync(bool closed, CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/flatdevice/set-cover?closed=" + (closed ? "true" : "false"), ct);

    public Task SetFlatLightAsync(bool on, CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/flatdevice/set-light?on=" + (on ? "true" : "false"), ct);

    public Task SetFlatBrightnessAsync(int brightness, CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/flatdevice/set-brightness?brightness=" + brightness.ToString(CultureInfo.InvariantCulture), ct);

    /// <summary>
    /// Raw FITS of a NINA image-history entry (<c>/image/{index}?raw_fits=true</c>),
    /// decoded and written to <paramref name="destination"/>.
    /// </summary>
    public async Task DownloadImageFitsAsync(int index, Stream destination, string? imageType = null, CancellationToken ct = default)
    {
        var q = "?raw_fits=true" + (imageType is null ? "" : "&imageType=" + Uri.EscapeDataString(imageType));
        // This bypasses GetAsync, so it is never retried, even though IsReadOnly would class
        // "/image/" as a read.
        using var response = await _http.GetAsync($"{BaseUrl}/image/{index}{q}", HttpCompletionOption.ResponseHeadersRead, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new NinaApiException((int)response.StatusCode, $"raw FITS download for image {index} failed");
        }

        await using var body = await response.Content.ReadAsStreamAsync(ct);
        // The body is not written as-is; NinaFitsPayload decodes it into the destination stream.
        await NinaFitsPayload.DecodeIntoAsync(body, destination, ct);
    }

    // ---- image history ----

    public async Task<int> GetImageCountAsync(string? imageType = null, CancellationToken ct = default)
    {
        var q = "?count=true" + (imageType is null ? "" : "&imageType=" + Uri.EscapeDataString(imageType));
        var element = await GetAsync<JsonElement>("/image-history" + q, ct);
        // Any non-number result, including an Undefined element from a missing Response, reads as
        // a count of 0.
        return element.ValueKind == JsonValueKind.Number ? element.GetInt32() : 0;
    }

    /// <summary>
    /// The full per-exposure statistics record (<c>?all=true</c>); empty when NINA
    /// does not return an array.
    /// </summary>
    public async Task<IReadOnlyList<NinaImageStatistics>> GetImageHistoryAsync(string? imageType = null, CancellationToken ct = default)
    {
        var q = "?all=true" + (imageType is null ? "" : "&imageType=" + Uri.EscapeDataString(imageType));
        var element = await GetAsync<JsonElement>("/image-history" + q, ct);
        // A missing or non-array Response yields an empty list rather than an exception.
        if (element.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        return JsonSerializer.Deserialize<List<NinaImageStatistics>>(element, Json) ?? [];
    }

    // ---- guider ----

    public Task<NinaGuiderGraph> GetGuiderGraphAsync(CancellationToken ct) =>
        GetAsync<NinaGuiderGraph>("/equipment/guider/graph", ct);

    /// <summary>The live guider state.</summary>
    public Task<NinaGuiderInfo> GetGuiderInfoAsync(CancellationToken ct) =>
        GetAsync<NinaGuiderInfo>("/equipment/guider/info", ct);

    /// <summary>
    /// The calibrate flag is omitted entirely when false rather than sent as "false".
    /// </summary>
    public Task StartGuidingAsync(bool calibrate, CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/guider/start" + (calibrate ? "?calibrate=true" : ""), ct);

    public Task StopGuidingAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/guider/stop", ct);

    public Task ClearGuiderCalibrationAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/guider/clear-calibration", ct);

    // ---- focuser ----

    /// <summary>The live focuser state.</summary>
    public Task<NinaFocuserInfo> GetFocuserInfoAsync(CancellationToken ct) =>
        GetAsync<NinaFocuserInfo>("/equipment/focuser/info", ct);

    /// <summary>Move the focuser to an absolute step position.</summary>
    public Task MoveFocuserAsync(int position, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/focuser/move?position={position}", ct);

    /// <summary>
    /// Starts NINA's autofocus routine. The finished run can be read via
    /// <see cref="GetLastAutoFocusAsync"/>.
    /// </summary>
    public Task StartAutoFocusAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/focuser/auto-focus", ct);

    public Task CancelAutoFocusAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/focuser/auto-focus?cancel=true", ct);

    /// <summary>The most recent autofocus run.</summary>
    public Task<NinaAutoFocusRun> GetLastAutoFocusAsync(CancellationToken ct) =>
        GetAsync<NinaAutoFocusRun>("/equipment/focuser/last-af", ct);

    // ---- mount ----

    /// <summary>
    /// The whole mount <c>Response</c> object, unvalidated; the typed subset is
    /// available via <see cref="GetMountStateAsync"/>.
    /// </summary>
    public Task<JsonElement> GetMountInfoAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/mount/info", ct);

    /// <summary>
    /// The typed mount-info subset. Distinct from <see cref="GetMountInfoAsync"/>, which
    /// returns the raw unvalidated <c>Response</c> object.
    /// </summary>
    public Task<NinaMountInfo> GetMountStateAsync(CancellationToken ct) =>
        GetAsync<NinaMountInfo>("/equipment/mount/info", ct);

    /// <summary>Set the tracking mode, passed through as NINA's integer mode value.</summary>
    public Task SetTrackingAsync(int mode, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/mount/tracking?mode={mode}", ct);

    /// <summary>
    /// <paramref name="center"/> appends the <c>&amp;center=true</c> flag to the slew request.
    /// </summary>
    public Task SlewAsync(double ra, double dec, bool waitForResult, bool center, CancellationToken ct) =>
        GetAsync<JsonElement>($"/equipment/mount/slew?ra={Num(ra)}&dec={Num(dec)}&waitForResult={(waitForResult ? "true" : "false")}" + (center ? "&center=true" : ""), ct);

    /// <summary>
    /// Solve-only capture (<c>/equipment/camera/capture?solve=true&amp;omitImage=true</c>) —
    /// no image is transferred back, only the plate solve result.
    /// </summary>
    public Task<NinaPlateSolveResult> SolveAsync(double? durationSeconds, CancellationToken ct) =>
        GetAsync<NinaPlateSolveResult>("/equipment/camera/capture" + BuildCaptureQuery(new NinaCaptureRequest { Duration = durationSeconds, Solve = true, OmitImage = true, WaitForResult = true }), ct);

    public Task StopSlewAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/mount/slew/stop", ct);

    public Task UnparkAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/mount/unpark", ct);

    public Task ParkAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/mount/park", ct);

    public Task FindHomeAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/equipment/mount/home", ct);

    // ---- sequence (read-only) ----

    public Task<JsonElement> GetSequenceStateAsync(CancellationToken ct) =>
        GetAsync<JsonElement>("/sequence/state", ct);

    /// <summary>
    /// NINA's event-history buffer (<c>GET /event-history</c>). Entries without a string
    /// <c>Event</c> are skipped; <c>Time</c> is parsed as UTC when present.
    /// </summary>
    public async Task<IReadOnlyList<NinaHistoricEvent>> GetEventHistoryAsync(CancellationToken ct)
    {
        var element = await GetAsync<JsonElement>("/event-history", ct);
        if (element.ValueKind != JsonValueKind.Array)
        {
            return [];
        }
        var list = new List<NinaHistoricEvent>();
        foreach (var node in element.EnumerateArray())
        {
            // Non-object entries are skipped rather than failing the whole list.
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (!node.TryGetProperty("Event", out var evProp) || evProp.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            DateTimeOffset? at = null;
            // Both flags make a time without an offset read as UTC and normalise one with an
            // offset to UTC. Example: "2024-01-01T02:00:00+02:00" becomes 00:00 UTC. Unparseable
            // text leaves the time null without dropping the entry.
            if (node.TryGetProperty("Time", out var timeProp)
                && timeProp.ValueKind == JsonValueKind.String
                && DateTimeOffset.TryParse(timeProp.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed))
            {
                at = parsed;
            }
            // Clone detaches the node from the JsonDocument behind the response, so it stays valid
            // after that document goes away.
            list.Add(new NinaHistoricEvent(evProp.GetString(), at, node.Clone()));
        }
        return list;
    }

    // ---- internals ----

    private async Task<T> GetAsync<T>(string pathAndQuery, CancellationToken ct)
    {
        // Classification runs on the full path and query, but IsReadOnly strips the query first,
        // so "/profile/show?active=true" still counts as a read.
        var readOnly = IsReadOnly(pathAndQuery);
        var attempts = readOnly ? ReadAttempts : 1;
        // No upper bound in the loop header: it ends by returning, by throwing from the body, or
        // by the catch filter declining once attempt reaches attempts - 1.
        for (var attempt = 0; ; attempt++)
        {
            HttpResponseMessage response;
            try
            {
                response = await _http.GetAsync(BaseUrl + pathAndQuery, ct);
            }
            catch (HttpRequestException) when (readOnly && attempt < attempts - 1)
            {
                // Retry only on a connection-level failure of a read-only path; the filter lets
                // the final attempt's exception propagate. The index is clamped to the last delay,
                // so with 3 attempts the waits are 500 ms, then 2 s.
                await Task.Delay(ReadRetryDelays[Math.Min(attempt, ReadRetryDelays.Length - 1)], ct);
                continue;
            }

            using (response)
            {
                var body = await response.Content.ReadAsStringAsync(ct);
                NinaEnvelope<T>? envelope;
                try
                {
                    envelope = JsonSerializer.Deserialize<NinaEnvelope<T>>(body, Json);
                }
                catch (JsonException ex)
                {
                    throw new NinaApiException((int)response.StatusCode, $"malformed NINA response: {ex.Message}");
                }
                if (envelope is null)
                {
                    throw new NinaApiException((int)response.StatusCode, "empty NINA response");
                }
                // The envelope is parsed before the HTTP status is checked so that a non-2xx reply
                // still surfaces NINA's own Error and Type rather than a bare status code.
                if (!response.IsSuccessStatusCode || !envelope.Success)
                {
                    throw new NinaApiException(
                        envelope.StatusCode != 0 ? envelope.StatusCode : (int)response.StatusCode,
                        envelope.Error,
                        envelope.Type);
                }
                // Success does not guarantee Response is present; for a missing Response this
                // returns default(T), which for JsonElement is an Undefined element.
                return envelope.Response!;
            }
        }
    }

    /// <summary>
    /// Endpoints that only read state — safe to retry. Everything else must never be replayed.
    /// </summary>
    internal static bool IsReadOnly(string pathAndQuery)
    {
        // Only the part before the first '?' is matched, so query flags never change how a request
        // is classified.
        var path = pathAndQuery.Split('?', 2)[0];
        // Suffix matching means any future endpoint ending in "/info" or "/graph" is automatically
        // retried; a path that starts something must never end with one of these.
        return path.EndsWith("/info", StringComparison.Ordinal)
            || path.EndsWith("/graph", StringComparison.Ordinal)
            || path.EndsWith("/last-af", StringComparison.Ordinal)
            || path.EndsWith("/list-devices", StringComparison.Ordinal)
            || path is "/version" or "/profile/show" or "/image-history" or "/sequence/state" or "/application/plugins"
            || path.StartsWith("/image/", StringComparison.Ordinal);
    }

    // Every capture parameter is an optional query-string value; unset values are
    // omitted, and booleans are sent as lowercase `true`/`false` literals.
    internal static string BuildCaptureQuery(NinaCaptureRequest r)
    {
        var parts = new List<string>();
        // A null value drops the parameter entirely, so NINA applies its own default for it.
        void Add(string name, string? value) { if (value is not null) parts.Add(name + "=" + value); }
        Add("duration", r.Duration is { } d ? Num(d) : null);
        Add("gain", r.Gain?.ToString(CultureInfo.InvariantCulture));
        Add("solve", Bool(r.Solve));
        Add("getResult", Bool(r.GetResult));
        Add("resize", Bool(r.Resize));
        Add("quality", r.Quality?.ToString(CultureInfo.InvariantCulture));
        // Free-text values are escaped; numeric values are formatted with the invariant culture so
        // a decimal comma never reaches the URL.
        Add("size", r.Size is null ? null : Uri.EscapeDataString(r.Size));
        Add("scale", r.Scale is { } s ? Num(s) : null);
        Add("stream", Bool(r.Stream));
        Add("omitImage", Bool(r.OmitImage));
        Add("waitForResult", Bool(r.WaitForResult));
        Add("save", Bool(r.Save));
        Add("imageType", r.ImageType is null ? null : Uri.EscapeDataString(r.ImageType));
        Add("onlyAwaitCaptureCompletion", Bool(r.OnlyAwaitCaptureCompletion));
        Add("onlySaveRaw", Bool(r.OnlySaveRaw));
        Add("skipAutoStretch", Bool(r.SkipAutoStretch));
        Add("targetName", r.TargetName is null ? null : Uri.EscapeDataString(r.TargetName));
        // With no parameters set, this returns an empty string rather than a lone "?".
        return parts.Count == 0 ? "" : "?" + string.Join("&", parts);
    }

    private static string? Bool(bool? value) => value is null ? null : value.Value ? "true" : "false";
    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator; for example 1.5 is always "1.5".
    /// </summary>
    private static string Num(double value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// The cap is 200 characters, so a 500-character body becomes its first 200 characters plus
    /// "…".
    /// </summary>
    private static string Truncate(string body) => body.Length <= 200 ? body : body[..200] + "…";
}

    // NINA's Advanced API envelope. `Response` is the endpoint's own payload;
    // `Error` is a human-readable message on failure.
    internal sealed record NinaEnvelope<T>(T Response, string Error, int StatusCode, bool Success, string Type);
    // NINA's profile, narrowed to the sections used here. The sections are nullable
    // so a profile lacking one of them still parses.
    public sealed record NinaProfile(
        NinaAstrometrySettings? AstrometrySettings,
        NinaTelescopeSettings? TelescopeSettings = null,
        NinaPlateSolveSettings? PlateSolveSettings = null);
