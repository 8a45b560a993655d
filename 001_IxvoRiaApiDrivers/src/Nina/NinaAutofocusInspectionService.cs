/*
 * Fetches NINA's most recent autofocus run for a workshop telescope and converts it into the
 * driver-neutral AutofocusRun. GetLastRunAsync builds a short-lived HttpClient and NinaApiClient
 * on each call, turns a NinaApiException into a null result, and passes any returned run to Map.
 * Map returns null when there is no calculated focus point, rounds positions to whole focuser
 * steps, and substitutes defaults for missing fields.
 */
using IxvoRia.Api.Drivers.Workshop;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Live <see cref="IAutofocusInspectionService"/> backed by NINA's
/// <c>/equipment/focuser/get-last-autofocus</c> endpoint via
/// <see cref="NinaApiClient"/>. Returns <c>null</c> when NINA has no autofocus
/// history yet or the NINA API reports an error; the workshop's history
/// persistence layer handles the null case cleanly.
/// </summary>
public sealed class NinaAutofocusInspectionService(ILogger<NinaAutofocusInspectionService> log)
    : IAutofocusInspectionService
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    public TelescopeType Type => TelescopeType.Nina;

    public async Task<AutofocusRun?> GetLastRunAsync(WorkshopRunContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        using HttpClient http = new() { Timeout = Timeout };
        // The client borrows the HttpClient, which is disposed when this method returns.
        NinaApiClient client = new(http, ctx.Host, ctx.ApiPort, log, "v2");

        NinaAutoFocusRun? run;
        try
        {
            run = await client.GetLastAutoFocusAsync(ct);
        }
        catch (NinaApiException ex)
        {
            log.LogDebug(ex, "NINA reported no autofocus run for {Telescope}", ctx.TelescopeName);
            return null;
        }

        return run is null ? null : Map(run);
    }

    internal static AutofocusRun? Map(NinaAutoFocusRun run)
    {
        NinaFocusPoint? calc = run?.CalculatedFocusPoint;
        // A run without a computed focus position is reported as null, the same as having no
        // history.
        if (calc is null) return null;

        // Math.Round uses banker's rounding, so 1234.5 becomes 1234 and 1235.5 becomes 1236.
        List<AutofocusPoint> points = [.. (run!.MeasurePoints ?? [])
            .Select(pt => new AutofocusPoint((int)Math.Round(pt.Position), pt.Value, pt.Error))];

        // A timestamp without an offset is read as local time. A missing or unparsable timestamp
        // leaves the timestamp null and still returns the run.
        DateTimeOffset? ts = DateTimeOffset.TryParse(
            run.Timestamp,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeLocal,
            out DateTimeOffset parsed)
            ? parsed
            : null;

        return new AutofocusRun(
            Timestamp: ts,
            Filter: run.Filter,
            Temperature: run.Temperature,
            Method: run.Method,
            Duration: run.Duration,
            CalculatedPosition: (int)Math.Round(calc.Position),
            CalculatedValue: calc.Value,
            Points: points,
            Fittings: run.Fittings ?? [],
            BacklashModel: run.BacklashCompensation?.BacklashCompensationModel);
    }
}
