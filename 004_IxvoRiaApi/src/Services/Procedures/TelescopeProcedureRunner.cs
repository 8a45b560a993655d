using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Procedures;

/// Runs telescope procedures step by step, reporting progress as it goes.
public static class TelescopeProcedureRunner
{
    /// Runs the list a procedure's stored step ids ask for, each step with whatever its ref put in place of its own
    /// default (see <see cref="TelescopeProcedureStepRef.Argument"/>). An id this version of IxvoRia does not know is
    /// refused up front, before any step has run.
    public static Task RunAsync(
        SequenceActionContext ctx,
        TelescopeProcedureEvent @event,
        IReadOnlyList<string> stepIds,
        CancellationToken ct,
        TelescopeProcedureServices? services = null,
        bool warmAfterwards = false)
    {
        ArgumentNullException.ThrowIfNull(stepIds);
        var steps = new List<TelescopeProcedureStep>(stepIds.Count);
        var arguments = new List<string?>(stepIds.Count);
        // All ids are checked before anything runs, so an unknown id starts nothing, not even the
        // prelude.
        foreach (var id in stepIds)
        {
            if (!TelescopeProcedureSteps.TryGet(id, out var step))
            {
                throw new InvalidOperationException(
                    $"'{id}' is not a procedure step this version of IxvoRia knows, so {@event.DisplayName()} did not start.");
            }
            steps.Add(step);
            // Arguments stay aligned with steps by index; a step without a parameter gets null
            // even if its id carries one.
            arguments.Add(step.Parameter is null ? null : TelescopeProcedureStepRef.Parse(id).Argument);
        }

        return RunAsync(ctx, @event.DisplayName(), TelescopeProcedureSteps.Prelude(@event), steps,
            TelescopeProcedureSteps.Epilogue(@event, warmAfterwards), ct, services, arguments);
    }

    /// Runs the courtesies before the steps, then the steps in order, then the courtesies after them, reporting what it is
    /// doing before doing it. A failing operation is recorded and the run goes on; all failures are thrown together at
    /// the end. A courtesy the rig does not support is skipped, a step it does not support is recorded as a failure.
    public static async Task RunAsync(
        SequenceActionContext ctx,
        string title,
        IReadOnlyList<TelescopeProcedureCourtesyOperation> prelude,
        IReadOnlyList<TelescopeProcedureStep> steps,
        IReadOnlyList<TelescopeProcedureCourtesyOperation> epilogue,
        CancellationToken ct,
        TelescopeProcedureServices? services = null,
        IReadOnlyList<string?>? arguments = null)
    {
        ArgumentNullException.ThrowIfNull(ctx);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(prelude);
        ArgumentNullException.ThrowIfNull(steps);
        ArgumentNullException.ThrowIfNull(epilogue);

        var failures = new List<string>();
        // Progress numbers run across prelude, steps and epilogue together; with 1, 3 and 2
        // operations the last line reads 6/6. Skipped courtesies still use up a number.
        var total = prelude.Count + steps.Count + epilogue.Count;
        var position = 0;
        foreach (var courtesy in prelude)
        {
            await RunCourtesyAsync(++position, courtesy);
        }
        for (var index = 0; index < steps.Count; index++)
        {
            // A missing or short arguments list gives the remaining steps a null argument.
            await RunStepAsync(steps[index], arguments is not null && index < arguments.Count ? arguments[index] : null);
        }
        foreach (var courtesy in epilogue)
        {
            await RunCourtesyAsync(++position, courtesy);
        }

        // Failures are thrown only after the epilogue has run, so closing operations still happen
        // when a step fails.
        if (failures.Count > 0)
        {
            // Each failure is already a full sentence, so joining with a space reads as one
            // paragraph.
            throw new InvalidOperationException($"{title} finished its remaining steps, but {string.Join(" ", failures)}");
        }

        async Task RunCourtesyAsync(int position, TelescopeProcedureCourtesyOperation courtesy)
        {
            if (!ctx.Devices.RunSupports(courtesy.Operation))
            {
                ctx.Log.LogInformation(
                    "{Procedure} skipped '{Step}': {Operation} is unavailable on this rig",
                    title, courtesy.Description, courtesy.Operation);
                return;
            }
            await StepOperation(position, courtesy.Description, courtesy.Operation, (_, token) => courtesy.ExecuteAsync(ctx.Devices, token), argument: null);
        }

        async Task RunStepAsync(TelescopeProcedureStep step, string? argument)
        {
            // The number is taken before the support check, so an unsupported step keeps its place
            // in the numbering.
            var number = ++position;
            var description = string.IsNullOrWhiteSpace(argument) ? step.Label : $"{step.Label}: {argument}";
            if (step.Operation is { } operation && !ctx.Devices.RunSupports(operation))
            {
                ctx.Log.LogWarning(
                    "{Procedure} cannot run '{Step}': {Operation} is unavailable on this rig",
                    title, description, operation);
                failures.Add($"'{description}' could not run: this telescope does not support {operation}.");
                return;
            }
            await StepOperation(number, description, step.Operation, step.ExecuteAsync, argument);
        }

        // One operation of this run. Its progress line is reported first, and any detail the operation reports is
        // appended to that line. A failure is recorded and the run goes on.
        async Task StepOperation(
            int number,
            string description,
            string? operation,
            Func<TelescopeProcedureStepContext, CancellationToken, Task> execute,
            string? argument)
        {
            try
            {
                var line = $"{title} {number}/{total}: {description}";
                // The line is reported before the operation starts, so a step that hangs or fails
                // still shows what was running.
                await ctx.ReportProgressAsync(line + "…", ct);
                await execute(new TelescopeProcedureStepContext
                {
                    Devices = ctx.Devices,
                    TelescopeId = ctx.TelescopeId,
                    Log = ctx.Log,
                    Services = services ?? TelescopeProcedureServices.None,
                    Argument = argument,
                    ReportAsync = (detail, token) => ctx.ReportProgressAsync($"{line} — {detail}…", token),
                }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception exception)
            {
                ctx.Log.LogError(
                    exception,
                    "{Procedure} failed at '{Step}' using {Operation}",
                    title, description, operation ?? "no operation");
                failures.Add($"'{description}' failed: {AsSentence(exception.Message)}");
            }
        }
    }

    /// A message that already ends like a sentence is left as it is; any other gets a full stop, and an empty one a
    /// stand-in sentence.
    private static string AsSentence(string? message)
    {
        // Whitespace is trimmed before the last character is checked, so "Timed out. " is kept as
        // "Timed out.".
        var trimmed = message?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return "the controller gave no reason.";
        }

        return trimmed[^1] is '.' or '!' or '?' ? trimmed : trimmed + ".";
    }
}
