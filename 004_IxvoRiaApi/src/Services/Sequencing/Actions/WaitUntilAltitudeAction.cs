/*
 * Pauses a sequence until a target at the telescope's site first climbs above a minimum altitude.
 * The shared wait base calls ComputeDeadline only when there is no readable checkpoint from an
 * earlier attempt. ComputeDeadline gathers the site, the target and the minimum, and asks
 * AltitudeSolver for the instant, which the base stores and then sleeps towards. ValidateAsync
 * checks the configured altitude and the site at design time, and ResolveParameters shows the
 * configured altitude as the port's default.
 */
using System.Globalization;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Waits until a target's altitude has risen above a minimum — the moment twilight lets
/// imaging start, or the moment a target stops being too low to bother.
/// </summary>
/// <remarks>
/// Where the telescope is comes from <see cref="ISiteLocationProvider"/>, not from here.
/// </remarks>
public sealed class WaitUntilAltitudeAction : WaitActionBase
{
    public const string ActionTypeId = "WaitUntilAltitude";
    public const string TargetParameter = "Target";
    public const string MinAltitudeParameter = "MinAltitudeDeg";

    /// <summary>
    /// Shared by Descriptor and ResolveParameters, so both list the same target port.
    /// </summary>
    private static readonly SequenceParameterDescriptor TargetPort = new(
        TargetParameter, ParameterDirection.In, "ObjectCoordinates", Required: true,
        Description: "The target whose altitude is being waited for.");

    private readonly ISiteLocationProvider _site;

    /// <inheritdoc cref="WaitActionBase(Func{DateTimeOffset}?)"/>
    public WaitUntilAltitudeAction(ISiteLocationProvider site)
        : this(site, now: null)
    {
    }

    /// <inheritdoc cref="WaitActionBase(Func{DateTimeOffset}?)"/>
    public WaitUntilAltitudeAction(ISiteLocationProvider site, Func<DateTimeOffset>? now)
        : base(now)
    {
        _site = site;
    }

    /// <summary>
    /// Built with no default altitude, because ResolveParameters rebuilds the altitude port from
    /// each item's configuration. The schema's -90 to 90 range matches the checks in ValidateAsync
    /// and ComputeDeadline.
    /// </summary>
    public override SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        SequenceActionCategories.ControlFlow,
        "Wait: Until Target Is High Enough",
        "sunrise",
        "Pauses the sequence until a target rises above an altitude.",
        Parameters: new[]
        {
            TargetPort,
            MinAltitudePort(configured: null),
        },
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        ConfigSchemaJson: new SequenceConfigSchema(new[]
        {
            new SequenceFieldSchema("minAltitudeDeg", SequenceValueTypes.Double, Required: true,
                Min: -90, Max: 90,
                Description: "Altitude above the horizon to wait for, in degrees. The Min Altitude input overrides it."),
        }).ToJson());

    /// <summary>
    /// The ports this action offers: the target, and the minimum altitude — wired, or with the
    /// value set in the action's dialog as its default.
    /// </summary>
    public override IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string? configJson)
    {
        // ReadConfig yields null for blank or unreadable JSON, so such a configuration gives a
        // port without a default instead of an error.
        return new[] { TargetPort, MinAltitudePort(ReadConfig<Config>(configJson)?.MinAltitudeDeg) };
    }

    private static SequenceParameterDescriptor MinAltitudePort(double? configured)
    {
        // The default is written with the invariant culture, so 30.5 becomes the JSON number 30.5
        // rather than a culture-specific 30,5.
        return new SequenceParameterDescriptor(
            MinAltitudeParameter,
            ParameterDirection.In,
            SequenceValueTypes.Double,
            Required: true,
            DefaultValueJson: configured?.ToString(CultureInfo.InvariantCulture),
            Description: "Altitude above the horizon to wait for, in degrees. Overrides the settings.");
    }

    /// <summary>The value this action writes into its own configuration: the minimum altitude
    /// set in its dialog, if any.</summary>
    public sealed record Config(double? MinAltitudeDeg);

    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // An unreadable configuration is reported before the range and site checks, so one call
        // returns one problem.
        if (!ctx.TryGetConfig<Config>(out var config, out var configError))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", configError));
        }

        // A wire's value is not known at design time, so only a configured number is checked here.
        if (config?.MinAltitudeDeg is { } configured && (configured < -90 || configured > 90))
        {
            // For example, a configured 95 fails here with "95° is not an altitude".
            return Task.FromResult(ActionValidationResult.Error(
                "bad-altitude",
                $"{configured:0.#}° is not an altitude. It must be between -90 and 90 degrees."));
        }

        // Checked last: without a site there is nothing to compute an altitude from.
        return Task.FromResult(_site.TryGetSite() != null
            ? ActionValidationResult.Ok
            : ActionValidationResult.Error(
                "site-location-unknown",
                "Waiting for a target to rise needs to know where the telescope is, and IxvoRia has no site "
                + "location. Open Telescopes, edit the telescope, and set its latitude and longitude (decimal "
                + "degrees, longitude east-positive). If several telescopes have a location, they must agree."));
    }

    protected override DateTimeOffset ComputeDeadline(SequenceActionContext ctx, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Looked up only when a deadline is computed. A resumed attempt with a stored checkpoint
        // skips this method, so it keeps waiting even if the site has since been cleared.
        var site = _site.TryGetSite() ?? throw new InvalidOperationException(
            "This item needs to know where the telescope is, and IxvoRia has no site location. Open Telescopes, "
            + "edit the telescope, and set its latitude and longitude (decimal degrees, longitude east-positive), "
            + "then start the sequence again. If several telescopes have a location, they must agree.");

        var target = ctx.RequireInput(TargetParameter).AsObject<ObjectCoordinates>(ctx.Types);

        // A wired value wins over the configured one, and with neither, 0° is used. For example, a
        // configured 30 with no wire gives 30, and a wire carrying 20 gives 20.
        var minimumAltitude = ctx.TryGetInput(MinAltitudeParameter, out var wired)
            ? wired.AsDouble()
            : ReadConfig<Config>(ctx.ConfigJson)?.MinAltitudeDeg ?? 0;
        // Repeated at run time, because a wired value is not known at design time.
        if (minimumAltitude is < -90 or > 90)
        {
            throw new InvalidOperationException(
                $"{minimumAltitude.ToString("0.#", CultureInfo.InvariantCulture)}° is not an altitude. "
                + "It must be between -90 and 90 degrees.");
        }

        // Null means the solver found no time above the minimum; the message below puts that
        // window at 24 hours.
        var deadline = AltitudeSolver.NextTimeAbove(target, site, minimumAltitude, now);
        if (deadline is null)
        {
            throw new InvalidOperationException(
                $"From latitude {site.LatitudeDeg:0.##}°, this target never rises above {minimumAltitude:0.#}° in the "
                + "next 24 hours, so waiting for it would never end. Lower the altitude or choose another target.");
        }

        // Logged once for each computed deadline; a resumed attempt that reuses its checkpoint
        // does not log it again.
        ctx.Log.LogInformation(
            "Sequence wait: target RA {Ra}h Dec {Dec}° clears {Minimum}° at {Deadline:O}",
            target.RaHours, target.DecDegrees, minimumAltitude, deadline.Value);
        return deadline.Value;
    }
}
