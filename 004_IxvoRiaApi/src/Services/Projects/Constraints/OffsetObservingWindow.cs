/*
 * Computes observing windows from boundary callbacks. Find walks forward from 36 hours before now,
 * alternating between next opening and next closing, shifts each boundary by its minute offset,
 * and merges overlaps. IsValidOffset is meant to run before ReadOffset so that GetInt32 sees only
 * integers.
 */
using System.Text.Json;

namespace IxvoRia.Api.Services.Projects.Constraints;

/// Shared arithmetic for observing windows that open and close at boundary
/// events shifted by minute offsets.
internal static class OffsetObservingWindow
{
    /// Hard bound on each offset in minutes.
    public const int MaximumOffsetMinutes = 720;

    /// <summary>
    /// A missing or null property yields 0; GetInt32 throws for a non-integer or out-of-range
    /// number.
    /// </summary>
    public static int ReadOffset(JsonElement config, string name) =>
        config.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null
            ? v.GetInt32()
            : 0;

    /// Absent (defaults to 0) or an integer within ±MaximumOffsetMinutes.
    public static bool IsValidOffset(JsonElement config, string name)
    {
        if (config.ValueKind != JsonValueKind.Object)
        {
            return false;
        }
        // Example: 90 or null passes, while 900, the string "30", or a non-object config fails.
        return !config.TryGetProperty(name, out var v)
            || v.ValueKind == JsonValueKind.Null
            || (TryGetInt32Safe(v, out var minutes)
                && minutes >= -MaximumOffsetMinutes
                && minutes <= MaximumOffsetMinutes);
    }

    private static bool TryGetInt32Safe(this JsonElement value, out int minutes)
    {
        minutes = 0;
        // The kind check comes first because TryGetInt32 throws, rather than returning false, on a
        // non-number element.
        return value.ValueKind == JsonValueKind.Number
            && value.TryGetInt32(out minutes);
    }

    /// Windows opened at nextOpening shifted by startOffsetMinutes and closed at
    /// nextClosing shifted by endOffsetMinutes.
    /// nextOpening(from) → next instant ≥ from where inside turns true;
    /// nextClosing(from) → next ≥ from where inside turns false.
    public static IReadOnlyList<Window> Find(
        DateTimeOffset now,
        int startOffsetMinutes,
        int endOffsetMinutes,
        Func<DateTimeOffset, bool> inside,
        Func<DateTimeOffset, DateTimeOffset?> nextOpening,
        Func<DateTimeOffset, DateTimeOffset?> nextClosing)
    {
        // Search boundaries over a ±36 h span.
        var searchStart = now.AddHours(-36);
        var searchEnd = now.AddHours(36);

        // Probes in 24-hour steps until searchEnd and returns the first boundary reported;
        // starting at now−36 h it probes −36, −12 and +12 h.
        DateTimeOffset? FindBoundary(Func<DateTimeOffset, DateTimeOffset?> next, DateTimeOffset from)
        {
            for (var probe = from;
                 probe < searchEnd;
                 probe = probe.AddHours(24))
            {
                var b = next(probe);
                if (b is { } t)
                {
                    return t;
                }
            }
            return null;
        }

        var raw = new List<Window>();
        var cursor = searchStart;
        // If the span starts already inside, the first window has no opening and so a null start.
        var began = inside(cursor);
        for (var hop = 0; hop < 8 && cursor < searchEnd; hop++)
        {
            var opening = began
                ? (DateTimeOffset?)null
                : FindBoundary(nextOpening, cursor);
            if (!began && (opening is null || opening.Value > searchEnd))
            {
                break;
            }
            var closing = FindBoundary(nextClosing, opening ?? cursor);
            var start = opening?.AddMinutes(startOffsetMinutes);
            var end = closing?.AddMinutes(endOffsetMinutes);
            // A window is kept only if its shifted start precedes its shifted end, or if either
            // side is open. For example, 20:00–20:10 with start offset +15 (giving 20:15) and end
            // offset 0 is dropped.
            if (start is not { } s || end is not { } e || s < e)
            {
                var last = raw.LastOrDefault();
                // An open side or an overlap with the previous window merges the two, keeping the
                // later end, or null if either end is open. A prior end of 05:15 and a new start
                // of 04:50 merge.
                if (last is not null
                    && (last.End is not { } lastEnd
                        || start is not { } visibleStart
                        || lastEnd >= visibleStart))
                {
                    var index = raw.Count - 1;
                    last = last with
                    {
                        End = end is { } newEnd && last.End is { } previousEnd
                            ? (newEnd > previousEnd ? newEnd : previousEnd)
                            : null
                    };
                    raw[index] = last;
                }
                else
                {
                    raw.Add(new Window(start, end));
                }
            }
            if (closing is null || closing.Value > searchEnd)
            {
                break;
            }
            // The search resumes one second after the closing, outside the window, so the same
            // closing is not found again.
            cursor = closing.Value.AddSeconds(1);
            began = false;
        }
        return raw;
    }

    internal sealed record Window(DateTimeOffset? Start, DateTimeOffset? End);
}
