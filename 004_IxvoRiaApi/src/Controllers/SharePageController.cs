/*
 * Serves the web app's index.html for share and collaboration links, adding Open Graph and Twitter
 * card meta tags to its head when the token or key resolves to a live record. GetSharePage looks
 * for the token first in photo shares, then in processed-photo shares, then in stack shares, and
 * stops at the first one that exists and has not expired. Each kind of share has its own builder,
 * which composes an HTML-encoded title and description plus absolute URLs taken from the current
 * request's scheme and host. GetCollabPage does the same for active collaboration projects. When
 * nothing matches, the page is returned unchanged with status 200.
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace IxvoRia.Api.Controllers;

[Route("share")]
public class SharePageController : ControllerBase
{
    private readonly IxvoRiaDbContext _db;
    private readonly IWebHostEnvironment _env;
    /// <summary>
    /// Only Author is read from the settings; it adds a "by" credit to processed and stack
    /// descriptions.
    /// </summary>
    private readonly AppSettings _settings;

    public SharePageController(
        IxvoRiaDbContext db,
        IOptions<AppSettings> settings,
        IWebHostEnvironment env,
        ILogger<SharePageController> logger)
    {
        _db = db;
        _env = env;
        _settings = settings.Value;
    }

    /// <summary>
    /// The three share tables share one token space, and the first table where the token is found
    /// and still live decides which tags are built.
    /// </summary>
    [HttpGet("{token}")]
    public async Task<IActionResult> GetSharePage(string token)
    {
        // WebRootPath is null when the host has no web root, so the relative "wwwroot" fallback
        // resolves against the process's current directory. Without index.html every token gets
        // 404, even a valid one.
        var indexPath = Path.Combine(_env.WebRootPath ?? "wwwroot", "index.html");
        if (!System.IO.File.Exists(indexPath))
            return NotFound();

        var html = await System.IO.File.ReadAllTextAsync(indexPath);

        // Photo is included twice so that both PhotoBucket and Metadata load; BuildOgTags reads
        // the filter, the photo type, gain and exposure from them.
        var share = await _db.PhotoShares
            .Include(s => s.Photo).ThenInclude(p => p.PhotoBucket)
            .Include(s => s.Photo).ThenInclude(p => p.Metadata)
            .FirstOrDefaultAsync(s => s.Token == token);

        string? ogTags = null;
        // An expired photo share is not a dead end: the lookup moves on to the other tables,
        // exactly as if the token had not been found.
        if (share is not null && !IsExpired(share))
        {
            ogTags = BuildOgTags(share);
        }
        else
        {
            var processedShare = await _db.ProcessedPhotoShares
                .Include(s => s.ProcessedPhoto)
                    .ThenInclude(p => p.SpaceObject)
                .FirstOrDefaultAsync(s => s.Token == token);

            if (processedShare is not null && !IsProcessedExpired(processedShare))
            {
                ogTags = BuildProcessedOgTags(processedShare);
            }
            else
            {
                var stackShare = await _db.StackShares
                    .Include(s => s.Stack)
                    .FirstOrDefaultAsync(s => s.Token == token);

                if (stackShare is not null && !IsStackExpired(stackShare))
                {
                    // Only photos in the stack that are marked Downloaded are counted, so pending
                    // or failed channels are left out of the channel count.
                    var resultCount = await _db.Photos
                        .CountAsync(p => p.StackId == stackShare.StackId
                            && p.DownloadStatus == DownloadStatus.Downloaded);
                    ogTags = BuildStackOgTags(stackShare, resultCount);
                }
            }
        }

        if (ogTags is not null)
        {
            // The marker comment is preferred; otherwise the tags go just before </head>. If the
            // page has neither, it is sent without tags, and Replace changes every occurrence it
            // finds.
            html = html.Contains("<!-- og-meta -->")
                ? html.Replace("<!-- og-meta -->", ogTags)
                : html.Replace("</head>", ogTags + "\n</head>");
        }

        // no-store keeps caches from holding a page whose tags depend on the current state of the
        // share.
        Response.Headers.CacheControl = "no-store";
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// The leading slash makes this route absolute, so it ignores the controller's "share" prefix
    /// and answers at /collab/{astroKey}.
    /// </summary>
    [HttpGet("/collab/{astroKey}")]
    public async Task<IActionResult> GetCollabPage(string astroKey)
    {
        var indexPath = Path.Combine(_env.WebRootPath ?? "wwwroot", "index.html");
        if (!System.IO.File.Exists(indexPath))
            return NotFound();

        var html = await System.IO.File.ReadAllTextAsync(indexPath);

        var project = await _db.CollaborationProjects
            .Include(p => p.TargetSpaceObject)
            .FirstOrDefaultAsync(p => p.AstroKey == astroKey);

        // A project in any status other than Active gets the plain page with no tags.
        if (project is not null && project.Status == CollaborationProjectStatus.Active)
        {
            var ogTags = BuildCollabOgTags(project);
            html = html.Contains("<!-- og-meta -->")
                ? html.Replace("<!-- og-meta -->", ogTags)
                : html.Replace("</head>", ogTags + "\n</head>");
        }

        Response.Headers.CacheControl = "no-store";
        return Content(html, "text/html; charset=utf-8");
    }

    /// <summary>
    /// This builder has no image, so it uses the "summary" card rather than a large-image one.
    /// </summary>
    private string BuildCollabOgTags(CollaborationProject project)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        var title = System.Net.WebUtility.HtmlEncode(project.ProjectName);
        var url = baseUrl + "/collab/" + project.AstroKey;
        var targetName = project.TargetSpaceObject?.Name;

        var descParts = new List<string> { "Collaboration by " + project.HostDisplayName };
        if (!string.IsNullOrEmpty(targetName))
            descParts.Add("target " + targetName);
        // The 0.## format drops trailing zeros: a radius of 2.0 prints as "2" and 1.234 prints as
        // "1.23". With target X the description reads "Collaboration by H · target X · contribute
        // your frames of this 2° field".
        descParts.Add($"contribute your frames of this {project.InterestRadiusDegrees:0.##}° field");
        var desc = System.Net.WebUtility.HtmlEncode(string.Join(" · ", descParts));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<meta property=\"og:type\" content=\"website\">");
        sb.AppendLine("<meta property=\"og:site_name\" content=\"IxvoRia\">");
        sb.AppendLine($"<meta property=\"og:title\" content=\"{title}\">");
        sb.AppendLine($"<meta property=\"og:description\" content=\"{desc}\">");
        sb.AppendLine($"<meta property=\"og:url\" content=\"{url}\">");
        sb.AppendLine("<meta name=\"twitter:card\" content=\"summary\">");
        sb.AppendLine($"<meta name=\"twitter:title\" content=\"{title}\">");
        sb.AppendLine($"<meta name=\"twitter:description\" content=\"{desc}\">");
        return sb.ToString();
    }

    private string BuildOgTags(PhotoShare share)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        var title = System.Net.WebUtility.HtmlEncode(share.Photo.FileName);

        // The date falls back from capture time to download time to the share's creation time. It
        // is formatted in the current culture as month name, day and four-digit year.
        var capturedTime = share.Photo.CapturedAt ?? share.Photo.DownloadedAt ?? share.CreatedAt;
        var capturedStr = capturedTime.ToString("MMMM d, yyyy");

        // The photo's own filter takes precedence over the filter of its bucket, and "None" is
        // shown when both are null.
        var filterStr = share.Photo.Filter ?? share.Photo.PhotoBucket?.Filter;
        var isStack = share.Photo.StackId is not null;
        // Gain is added only for Light frames; a photo with no bucket counts as not Light.
        var isLight = share.Photo.PhotoBucket?.PhotoType == PhotoType.Light;

        var exposureStr = FormatExposureForOg(share.Photo.Metadata, isStack);
        var desc = $"Filter: {filterStr ?? "None"}";
        if (exposureStr is not null)
            desc += $" · {exposureStr}";

        if (isLight && share.Photo.Metadata?.Gain is not null)
        {
            desc += $" · Gain: {share.Photo.Metadata.Gain}";
        }

        desc += $" · {capturedStr}";
        var descEncoded = System.Net.WebUtility.HtmlEncode(desc);

        var pageUrl = baseUrl + "/share/" + share.Token;
        var imageUrl = baseUrl + "/api/shares/" + share.Token + "/preview";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<meta property=\"og:type\" content=\"website\">");
        sb.AppendLine("<meta property=\"og:site_name\" content=\"IxvoRia\">");
        sb.AppendLine($"<meta property=\"og:title\" content=\"{title}\">");
        sb.AppendLine($"<meta property=\"og:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta property=\"og:url\" content=\"{pageUrl}\">");
        sb.AppendLine($"<meta property=\"og:image\" content=\"{imageUrl}\">");
        sb.AppendLine("<meta name=\"twitter:card\" content=\"summary_large_image\">");
        sb.AppendLine($"<meta name=\"twitter:title\" content=\"{title}\">");
        sb.AppendLine($"<meta name=\"twitter:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta name=\"twitter:image\" content=\"{imageUrl}\">");
        return sb.ToString();
    }

    /// <summary>
    /// A photo that belongs to a stack shows its total integration time, and a single frame shows
    /// MinExposureSeconds. With no metadata, the exposure segment is left out.
    /// </summary>
    private static string? FormatExposureForOg(PhotoMetadata? meta, bool isStack)
    {
        if (meta is null) return null;

        if (isStack)
        {
            var totalSec = meta.IntegrationTimeSeconds;
            return $"IntegrationTime: {FormatDuration(totalSec)}";
        }

        var exp = meta.MinExposureSeconds;
        return $"Exposure: {FormatExposure(exp)}";
    }

    /// <summary>
    /// Sub-second values become rounded milliseconds: 0.25 gives "250ms", 30 gives "30s" and 2.5
    /// gives "2.5s".
    /// </summary>
    private static string FormatExposure(double s)
    {
        if (s < 1)
        {
            var ms = Math.Round(s * 1000);
            return $"{ms}ms";
        }
        return FormatNumber(s) + "s";
    }

    /// <summary>
    /// Hours take the remainder rounded to minutes: 5400 gives "1h 30m" and 7200 gives "2h". From
    /// 60 to 3599 seconds the whole value is rounded to minutes, so 600 gives "10m"; below 60, 45
    /// gives "45s".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        if (seconds >= 3600)
        {
            var h = (int)(seconds / 3600);
            var m = (int)Math.Round((seconds % 3600) / 60);
            return m > 0 ? $"{h}h {m}m" : $"{h}h";
        }
        if (seconds >= 60)
        {
            var m = (int)Math.Round(seconds / 60);
            return $"{m}m";
        }
        return FormatNumber(seconds) + "s";
    }

    /// <summary>
    /// Whole numbers print without a decimal part and all others print with one decimal in the
    /// current culture, so 12.0 gives "12" and 12.34 gives "12.3".
    /// </summary>
    private static string FormatNumber(double v)
    {
        return v % 1.0 == 0 ? $"{(int)v}" : $"{v:F1}";
    }

    /// <summary>
    /// The description is built from pieces parsed out of the free-text Description. For "X — HaRGB
    /// (3h integration)" the parts are the object name, "HaRGB", "(3h integration)" and, if set,
    /// "by " plus Author, all joined with " - ".
    /// </summary>
    private string BuildProcessedOgTags(ProcessedPhotoShare share)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        var pp = share.ProcessedPhoto;
        var title = System.Net.WebUtility.HtmlEncode(pp.SpaceObject.Name);

        var descParts = new List<string> { pp.SpaceObject.Name };
        if (!string.IsNullOrEmpty(pp.Description))
        {
            const string sep = " — ";
            var sepIdx = pp.Description.IndexOf(sep, StringComparison.Ordinal);
            if (sepIdx >= 0)
            {
                var badgeAndType = pp.Description[(sepIdx + sep.Length)..];
                // Only the first word after the em-dash separator is kept, split at a space or
                // '+': "HaRGB + L" gives "HaRGB".
                var typePart = badgeAndType.Split([' ', '+'], 2)[0].Trim();
                if (!string.IsNullOrEmpty(typePart))
                    descParts.Add(typePart);
            }

            // The last parenthesized group is used, so earlier parentheses in the text are
            // ignored. A ')' that appears before the last '(' skips the integration part.
            var lastOpen = pp.Description.LastIndexOf('(');
            var lastClose = pp.Description.LastIndexOf(')');
            if (lastOpen >= 0 && lastClose > lastOpen)
            {
                // The word "integration" is removed and then appended again, so the output reads
                // the same whether or not the text contained it: "(3h)" and "(3h integration)"
                // both give "(3h integration)".
                var integrationStr = pp.Description[(lastOpen + 1)..lastClose]
                    .Replace("integration", "").Trim();
                if (!string.IsNullOrEmpty(integrationStr))
                    descParts.Add("(" + integrationStr + " integration)");
            }
        }

        if (!string.IsNullOrEmpty(_settings.Author))
        {
            descParts.Add("by " + _settings.Author);
        }

        var descEncoded = System.Net.WebUtility.HtmlEncode(string.Join(" - ", descParts));
        var pageUrl = baseUrl + "/share/" + share.Token;
        var imageUrl = baseUrl + "/api/processed-shares/" + share.Token + "/preview";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<meta property=\"og:type\" content=\"website\">");
        sb.AppendLine("<meta property=\"og:site_name\" content=\"IxvoRia\">");
        sb.AppendLine($"<meta property=\"og:title\" content=\"{title}\">");
        sb.AppendLine($"<meta property=\"og:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta property=\"og:url\" content=\"{pageUrl}\">");
        sb.AppendLine($"<meta property=\"og:image\" content=\"{imageUrl}\">");
        sb.AppendLine("<meta name=\"twitter:card\" content=\"summary_large_image\">");
        sb.AppendLine($"<meta name=\"twitter:title\" content=\"{title}\">");
        sb.AppendLine($"<meta name=\"twitter:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta name=\"twitter:image\" content=\"{imageUrl}\">");
        return sb.ToString();
    }

    /// <summary>
    /// The description reads "Stack result · 3 channels · by " plus Author. The count is singular
    /// only for exactly 1, so 0 gives "0 channels", and the image points at the stack thumbnail
    /// endpoint.
    /// </summary>
    private string BuildStackOgTags(StackShare share, int resultCount)
    {
        var baseUrl = $"{Request.Scheme}://{Request.Host}";
        var title = System.Net.WebUtility.HtmlEncode(share.Stack.Name);

        var descParts = new List<string> { "Stack result" };
        descParts.Add(resultCount == 1 ? "1 channel" : $"{resultCount} channels");
        if (!string.IsNullOrEmpty(_settings.Author))
        {
            descParts.Add("by " + _settings.Author);
        }

        var descEncoded = System.Net.WebUtility.HtmlEncode(string.Join(" · ", descParts));
        var pageUrl = baseUrl + "/share/" + share.Token;
        var imageUrl = baseUrl + "/api/stack-shares/" + share.Token + "/thumbnail";

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<meta property=\"og:type\" content=\"website\">");
        sb.AppendLine("<meta property=\"og:site_name\" content=\"IxvoRia\">");
        sb.AppendLine($"<meta property=\"og:title\" content=\"{title}\">");
        sb.AppendLine($"<meta property=\"og:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta property=\"og:url\" content=\"{pageUrl}\">");
        sb.AppendLine($"<meta property=\"og:image\" content=\"{imageUrl}\">");
        sb.AppendLine("<meta name=\"twitter:card\" content=\"summary_large_image\">");
        sb.AppendLine($"<meta name=\"twitter:title\" content=\"{title}\">");
        sb.AppendLine($"<meta name=\"twitter:description\" content=\"{descEncoded}\">");
        sb.AppendLine($"<meta name=\"twitter:image\" content=\"{imageUrl}\">");
        return sb.ToString();
    }

    /// <summary>
    /// A null ExpiresAt means the share never expires. The comparison is strict, so a share whose
    /// expiry equals the current instant still counts as live.
    /// </summary>
    private static bool IsExpired(PhotoShare share)
        => share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTimeOffset.UtcNow;

    private static bool IsProcessedExpired(ProcessedPhotoShare share)
        => share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTimeOffset.UtcNow;

    private static bool IsStackExpired(StackShare share)
        => share.ExpiresAt.HasValue && share.ExpiresAt.Value < DateTimeOffset.UtcNow;
}
