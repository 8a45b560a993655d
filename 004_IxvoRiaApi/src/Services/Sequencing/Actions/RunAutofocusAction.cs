/*
 * Runs a focuser's built-in autofocus as a sequence step and publishes the settled position and a
 * UTC completion time as outputs. The Enabled parameter, read through ConditionalEquipmentAction,
 * can turn the step into a no-op that returns Done with no outputs. Otherwise the step reports
 * progress, gets the focuser operations from the run's devices and awaits autofocus. It then logs
 * and reports the settled position before building the output map.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Models.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Runs the configured focuser controller's own autofocus routine and reports the position it
/// settled on, together with when it completed.
/// </summary>
public sealed class RunAutofocusAction : ISequenceAction
{
    public const string ActionTypeId = "RunAutofocus";
    public const string PositionParameter = "Position";
    public const string CompletedAtParameter = "CompletedAt";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        Category: "Focuser",
        DisplayName: "Focuser: Run Autofocus",
        IconHint: "focus",
        Description: "Runs the controller's own autofocus routine and reports the position it settled on.",
        Parameters:
        [
            ConditionalEquipmentAction.Enabled("Skip autofocus when false."),
            new SequenceParameterDescriptor(
                PositionParameter,
                ParameterDirection.Out,
                Type: "Int",
                Required: false,
                Description: "The focuser position autofocus settled on, in the focuser's own steps."),
            new SequenceParameterDescriptor(
                CompletedAtParameter,
                ParameterDirection.Out,
                Type: "DateTime",
                Required: false,
                Description: "When autofocus completed, for cadence decisions later in the sequence."),
        ],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun,
        RequiredOperation: "Focuser.Autofocus");

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        // When disabled, the step returns before reporting progress or touching the device, so
        // Position and CompletedAt get no values from this run of it.
        if (!ConditionalEquipmentAction.IsEnabled(ctx))
        {
            return SequenceActionResult.Done;
        }

        await ctx.ReportProgressAsync("Running autofocus…", ct);

        var focuser = await ctx.Devices.GetAsync<IFocuserOps>();
        var position = await focuser.AutofocusAsync(ct);
        ctx.Log.LogInformation(
            "Sequence autofocus settled at focuser position {Position}", position);
        await ctx.ReportProgressAsync($"Autofocus settled at {position}", ct);

        var outputs = new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [PositionParameter] = SequenceValue.FromInt(position),
            [CompletedAtParameter] = SequenceValue.FromDateTime(DateTimeOffset.UtcNow),
        };
        return new SequenceActionResult(outputs);
    }
}
