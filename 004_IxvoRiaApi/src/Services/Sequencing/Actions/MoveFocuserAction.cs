using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Sends the configured focuser to an absolute position and waits until it has arrived, so that
/// anything downstream observes the telescope at its new focus rather than in transit.
/// </summary>
public sealed class MoveFocuserAction : ISequenceAction
{
    public const string ActionTypeId = "MoveFocuser";
    /// <summary>
    /// The same name is declared once as an input and once as an output, so a wire can read the
    /// position that was actually reached.
    /// </summary>
    public const string PositionParameter = "Position";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        Category: "Focuser",
        DisplayName: "Focuser: Move To Position",
        IconHint: "move-vertical",
        Description: "Moves the focuser to an absolute position and waits until it has settled.",
        Parameters:
        [
            new SequenceParameterDescriptor(
                PositionParameter,
                ParameterDirection.In,
                Type: "Int",
                Required: true,
                Description: "The absolute position to move to, in the focuser's own steps."),
            new SequenceParameterDescriptor(
                PositionParameter,
                ParameterDirection.Out,
                Type: "Int",
                Required: false,
                Description: "Where the focuser actually ended up, which may differ from the target by the focuser's step size."),
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Focuser.Move");

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var requested = ctx.RequireInput(PositionParameter).AsInt();
        // AsInt already yields an int here, so this check never rejects a value.
        if (requested is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"{requested} is outside the range of focuser positions a controller can be given.");
        }
        var target = (int)requested;

        await ctx.ReportProgressAsync($"Moving the focuser to {target}…", ct);

        var focuser = await ctx.Devices.GetAsync<IFocuserOps>();
        // The read-back happens only after the move returns, so a failed move throws and never
        // falls through to the target fallback below.
        await focuser.MoveAsync(target, ct);

        // The move has completed at this point; failing to read the position back afterwards must
        // not turn a successful move into a failed action, and the target is a truthful fallback
        // because the move goal was met.
        var reached = await ReadReachedPositionAsync(ctx, focuser, target, ct);
        var outputs = new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [PositionParameter] = SequenceValue.FromInt(reached),
        };
        return new SequenceActionResult(outputs);
    }

    private static async Task<int> ReadReachedPositionAsync(
        SequenceActionContext ctx, IFocuserOps focuser, int target, CancellationToken ct)
    {
        try
        {
            return await focuser.GetPositionAsync(ct);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception exception)
        {
            ctx.Log.LogWarning(
                exception,
                "The focuser moved to {Target} but would not report its position; reporting the target instead",
                target);
            return target;
        }
    }
}
