using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// One kind of work the sequence engine can run. An action is a catalogue entry the visual editor offers
/// in its palette (<see cref="Descriptor"/>) and a behaviour the executor invokes once the user places it
/// on the canvas (<see cref="ExecuteAsync"/>).
/// </summary>
/// <remarks>
/// Registered as <see cref="ISequenceAction"/> in DI, where the engine collects them into
/// <see cref="SequenceActionRegistry"/>. A new action type is a new class and a new registration.
/// </remarks>
public interface ISequenceAction
{
    /// <summary>What this action is: its stable type id, its palette group and its item configuration.</summary>
    SequenceActionDescriptor Descriptor { get; }

    /// <summary>
    /// Runs the action. An exception here is the step's failure. Cancel by honouring <paramref name="ct"/>.
    /// </summary>
    Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct);

    /// <summary>
    /// Recovers from a restart the engine could not absorb by itself — the process dying rather than a
    /// cancellation the engine saw.
    /// </summary>
    /// <remarks>
    /// This hook is for work the engine cannot restart because it cannot tell whether that work already
    /// happened. The default declines and reports <see cref="RecoveryStatus.Unknown"/>.
    /// </remarks>
    Task<RecoveryOutcome> TryRecoverAsync(SequenceActionRecoveryContext ctx, CancellationToken ct)
        => Task.FromResult(RecoveryOutcome.Unknown());

    /// <summary>
    /// Validates the item's configuration at design time. The default accepts it.
    /// </summary>
    Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
        => Task.FromResult(ActionValidationResult.Ok);

    /// <summary>
    /// Resolves the parameter list for the given configuration. The default is the descriptor's fixed list;
    /// an action whose parameters depend on its configuration overrides this.
    /// </summary>
    IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string configJson)
        => Descriptor.Parameters;

    /// <summary>
    /// Resolves the action's effective restart behaviour for the given configuration. The default is the
    /// descriptor's restart policy.
    /// </summary>
    RestartPolicy GetEffectiveRestartPolicy(string configJson)
        => Descriptor.RestartPolicy;

    /// <summary>Called when a watcher running this action is interrupted. The default does nothing.</summary>
    Task OnWatcherInterruptedAsync(SequenceActionContext ctx, CancellationToken ct)
        => Task.CompletedTask;
}
