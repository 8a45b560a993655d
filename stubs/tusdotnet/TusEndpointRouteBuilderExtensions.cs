// Stands in for tusdotnet's MapTus (tusdotnet.TusEndpointRouteBuilderExtensions) of the tusdotnet
// package: the tus 1.0 core protocol (OPTIONS, HEAD, PATCH) with the creation extension (POST)
// and expiration, on the store that the configuration names.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using tusdotnet.Models;
using tusdotnet.Models.Configuration;

namespace tusdotnet;

public static class TusEndpointRouteBuilderExtensions
{
    private const string TusVersion = "1.0.0";

    /// <summary>
    /// Serves tus at <paramref name="pattern"/> (OPTIONS, POST) and <c>pattern/{fileId}</c>
    /// (OPTIONS, HEAD, PATCH); the configuration is built per request.
    /// </summary>
    public static IEndpointConventionBuilder MapTus(this IEndpointRouteBuilder endpoints, string pattern,
        Func<HttpContext, Task<DefaultTusConfiguration>> configFactory)
    {
        var group = endpoints.MapGroup(pattern);
        // This stub maps no DELETE route, so uploads cannot be terminated over HTTP here, although
        // the store implements ITusTerminationStore; tusdotnet serves DELETE when the store
        // supports termination.
        group.MapMethods("", ["OPTIONS", "POST"], ctx => HandleAsync(ctx, configFactory, null));
        group.MapMethods("{fileId}", ["OPTIONS", "HEAD", "PATCH"],
            ctx => HandleAsync(ctx, configFactory, (string?)ctx.Request.RouteValues["fileId"]));
        return group;
    }

    private static async Task HandleAsync(HttpContext ctx, Func<HttpContext, Task<DefaultTusConfiguration>> configFactory, string? fileId)
    {
        var config = await configFactory(ctx);
        var req = ctx.Request;
        var res = ctx.Response;
        res.Headers["Tus-Resumable"] = TusVersion;
        res.Headers.CacheControl = "no-store";

        if (HttpMethods.IsOptions(req.Method))
        {
            res.Headers["Tus-Version"] = TusVersion;
            res.Headers["Tus-Extension"] = config.Expiration is null ? "creation" : "creation,expiration";
            if (config.MaxAllowedUploadSizeInBytes is { } max)
                res.Headers["Tus-Max-Size"] = max.ToString(CultureInfo.InvariantCulture);
            res.StatusCode = StatusCodes.Status204NoContent;
            return;
        }

        // Every other request must speak the version this server does.
        if (req.Headers["Tus-Resumable"] != TusVersion)
        {
            res.Headers["Tus-Version"] = TusVersion;
            res.StatusCode = StatusCodes.Status412PreconditionFailed;
            return;
        }

        var ct = ctx.RequestAborted;
        if (HttpMethods.IsPost(req.Method))
        {
            await CreateAsync(ctx, config, ct);
            return;
        }

        var store = config.Store;
        if (fileId is null || !await store.FileExistAsync(fileId, ct) || await IsExpiredAsync(config, fileId, ct))
        {
            res.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        var length = await store.GetUploadLengthAsync(fileId, ct);
        var offset = await store.GetUploadOffsetAsync(fileId, ct);
        if (HttpMethods.IsHead(req.Method))
        {
            res.Headers["Upload-Offset"] = offset.ToString(CultureInfo.InvariantCulture);
            if (length is not null) res.Headers["Upload-Length"] = length.Value.ToString(CultureInfo.InvariantCulture);
            var metadata = await store.GetUploadMetadataAsync(fileId, ct);
            if (!string.IsNullOrEmpty(metadata)) res.Headers["Upload-Metadata"] = metadata;
            res.StatusCode = StatusCodes.Status200OK;
            return;
        }

        await WriteAsync(ctx, config, fileId, offset, length, ct);
    }

    private static async Task CreateAsync(HttpContext ctx, DefaultTusConfiguration config, CancellationToken ct)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        if (!long.TryParse(req.Headers["Upload-Length"], NumberStyles.None, CultureInfo.InvariantCulture, out var uploadLength))
        {
            await FailAsync(res, StatusCodes.Status400BadRequest, "Missing or invalid Upload-Length header");
            return;
        }
        if (uploadLength > config.MaxAllowedUploadSizeInBytes)
        {
            await FailAsync(res, StatusCodes.Status413PayloadTooLarge, "Upload-Length exceeds the server's max size");
            return;
        }
        string? metadataHeader = req.Headers["Upload-Metadata"];
        if (Metadata.Parse(metadataHeader) is not { } metadata)
        {
            await FailAsync(res, StatusCodes.Status400BadRequest, "Invalid Upload-Metadata header");
            return;
        }

        var before = new BeforeCreateContext
        {
            HttpContext = ctx, Store = config.Store, CancellationToken = ct, Metadata = metadata, UploadLength = uploadLength,
        };
        if (config.Events?.OnBeforeCreateAsync is { } onBeforeCreate)
        {
            await onBeforeCreate(before);
            if (before.HasFailed)
            {
                await FailAsync(res, StatusCodes.Status400BadRequest, before.ErrorMessage!);
                return;
            }
        }

        var fileId = await config.Store.CreateFileAsync(uploadLength, metadataHeader, ct);
        await RenewExpirationAsync(ctx, config, fileId, ct);

        if (config.Events?.OnCreateCompleteAsync is { } onCreateComplete)
            await onCreateComplete(new CreateCompleteContext
            {
                HttpContext = ctx, Store = config.Store, CancellationToken = ct, FileId = fileId, Metadata = metadata, UploadLength = uploadLength,
            });

        res.Headers.Location = $"{req.PathBase}{req.Path.Value!.TrimEnd('/')}/{fileId}";
        res.StatusCode = StatusCodes.Status201Created;

        // An empty upload is finished as soon as it exists.
        if (uploadLength == 0)
            await CompleteAsync(ctx, config, fileId, ct);
    }

    private static async Task WriteAsync(HttpContext ctx, DefaultTusConfiguration config, string fileId, long offset, long? length, CancellationToken ct)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        if (!string.Equals(req.ContentType, "application/offset+octet-stream", StringComparison.OrdinalIgnoreCase))
        {
            await FailAsync(res, StatusCodes.Status415UnsupportedMediaType, "Content-Type must be application/offset+octet-stream");
            return;
        }
        if (!long.TryParse(req.Headers["Upload-Offset"], NumberStyles.None, CultureInfo.InvariantCulture, out var requestOffset))
        {
            await FailAsync(res, StatusCodes.Status400BadRequest, "Missing or invalid Upload-Offset header");
            return;
        }
        // The client must resume exactly where the stored file ends.
        if (requestOffset != offset)
        {
            await FailAsync(res, StatusCodes.Status409Conflict, $"Offset does not match file. File offset: {offset}. Request offset: {requestOffset}");
            return;
        }
        if (length is { } total && (offset == total || req.ContentLength > total - offset))
        {
            await FailAsync(res, StatusCodes.Status400BadRequest, "Request contains more data than the file's upload length");
            return;
        }

        var before = new BeforeWriteContext { HttpContext = ctx, Store = config.Store, CancellationToken = ct, FileId = fileId, UploadOffset = offset };
        if (config.Events?.OnBeforeWriteAsync is { } onBeforeWrite)
        {
            await onBeforeWrite(before);
            if (before.HasFailed)
            {
                await FailAsync(res, StatusCodes.Status400BadRequest, before.ErrorMessage!);
                return;
            }
        }

        try
        {
            // A chunked body is read only up to what the upload still lacks.
            var body = length is { } max ? new LimitedStream(req.Body, max - offset) : req.Body;
            offset += await config.Store.AppendDataAsync(fileId, body, ct);
        }
        catch (IOException)
        {
            await FailAsync(res, StatusCodes.Status409Conflict, "File is locked by another request");
            return;
        }

        await RenewExpirationAsync(ctx, config, fileId, ct);
        res.Headers["Upload-Offset"] = offset.ToString(CultureInfo.InvariantCulture);
        res.StatusCode = StatusCodes.Status204NoContent;

        if (offset == length)
            await CompleteAsync(ctx, config, fileId, ct);
    }

    private static Task CompleteAsync(HttpContext ctx, DefaultTusConfiguration config, string fileId, CancellationToken ct) =>
        config.Events?.OnFileCompleteAsync is { } onFileComplete
            ? onFileComplete(new FileCompleteContext { HttpContext = ctx, Store = config.Store, CancellationToken = ct, FileId = fileId })
            : Task.CompletedTask;

    private static async Task RenewExpirationAsync(HttpContext ctx, DefaultTusConfiguration config, string fileId, CancellationToken ct)
    {
        if (config.Expiration is null || config.Store is not Interfaces.ITusExpirationStore expirationStore) return;
        var expires = await expirationStore.GetExpirationAsync(fileId, ct);
        // A sliding expiry moves on every write; an absolute one is set once at creation.
        if (expires is null || config.Expiration.IsSliding)
        {
            expires = DateTimeOffset.UtcNow.Add(config.Expiration.Timeout);
            await expirationStore.SetExpirationAsync(fileId, expires.Value, ct);
        }
        ctx.Response.Headers["Upload-Expires"] = expires.Value.ToString("R", CultureInfo.InvariantCulture);
    }

    private static async Task<bool> IsExpiredAsync(DefaultTusConfiguration config, string fileId, CancellationToken ct) =>
        config.Expiration is not null
        && config.Store is Interfaces.ITusExpirationStore expirationStore
        && await expirationStore.GetExpirationAsync(fileId, ct) is { } expires
        && expires < DateTimeOffset.UtcNow;

    private static async Task FailAsync(HttpResponse res, int status, string message)
    {
        res.StatusCode = status;
        res.ContentType = "text/plain";
        await res.WriteAsync(message);
    }

    /// <summary>Reads at most <c>limit</c> bytes; the rest of the body is ignored.</summary>
    private sealed class LimitedStream(Stream inner, long limit) : Stream
    {
        private long _left = limit;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_left == 0) return 0;
            var read = await inner.ReadAsync(buffer[..(int)Math.Min(buffer.Length, _left)], cancellationToken);
            _left -= read;
            return read;
        }

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
