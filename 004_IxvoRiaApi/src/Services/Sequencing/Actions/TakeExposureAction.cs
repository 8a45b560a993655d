using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using IxvoRia.Api.Drivers.Sequencing;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Exposes a camera for one or more frames and has the camera save them,
/// recording with each the frame kind (IMAGETYP) and, when bound, the
/// target name the session is filed under.
/// </summary>
public sealed class TakeExposureAction : ISequenceAction
{
    /// <summary>The frame kinds a source's camera can be asked for, in IMAGETYP's own terms.</summary>
    public static readonly IReadOnlyList<string> ImageTypes = new[] { Light, Dark, Flat, Bias };

    public const string ActionTypeId = "TakeExposure";
    public const string ExposureSecondsParameter = "ExposureSeconds";
    public const string CountParameter = "Count";
    public const string GainParameter = "Gain";
    public const string TargetNameParameter = "TargetName";
    public const string FramesCompletedParameter = "FramesCompleted";
    public const string Light = "Light";
    public const string Dark = "Dark";
    public const string Flat = "Flat";
    public const string Bias = "Bias";

    private readonly ActiveCaptureRegistry _captures;

    public TakeExposureAction(ActiveCaptureRegistry captures)
    {
        _captures = captures;

        Descriptor = new SequenceActionDescriptor(
            TypeId: ActionTypeId,
            Category: "Camera",
            DisplayName: "Camera: Take Exposure",
            IconHint: "camera",
            Description:
                "Exposes one or more frames and leaves them on the controller, where " +
                "IxvoRia's normal download picks them up.",
            Parameters:
            [
                new SequenceParameterDescriptor(
                    ExposureSecondsParameter,
                    ParameterDirection.In,
                    "Double",
                    Required: true,
                    Description:
                        "How long each frame is exposed for, in seconds. " +
                        "Fractional values are fine — a bias frame is milliseconds."),
                new SequenceParameterDescriptor(
                    CountParameter,
                    ParameterDirection.In,
                    "Int",
                    DefaultValueJson: "1",
                    Description: "How many frames to take in this step."),
                new SequenceParameterDescriptor(
                    GainParameter,
                    ParameterDirection.In,
                    "Int",
                    Description:
                        "Camera gain in the vendor's own units, or leave unbound to keep the camera's current setting."),
                new SequenceParameterDescriptor(
                    TargetNameParameter,
                    ParameterDirection.In,
                    "String",
                    Description:
                        "The object name recorded with each frame, which is what decides the " +
                        "session IxvoRia files them into."),
                DitherParameters.Descriptor(enabledByDefault: false),
                new SequenceParameterDescriptor(
                    FramesCompletedParameter,
                    ParameterDirection.Out,
                    "Int",
                    Description:
                        "How many frames this step saved — bind it to keep a running total.")
            ],
            OutPorts: SequencePorts.Single,
            RestartPolicy: RestartPolicy.ToStepStart,
            ConfigSchemaJson: new SequenceConfigSchema(
            [
                new SequenceFieldSchema(
                    Name: "imageType",
                    Type: "String",
                    AllowedValues: ImageTypes,
                    Description: "What kind of frame this is. The controller files it accordingly.")
            ]).ToJson(),
            Role: SequenceActionRole.Action,
            WatcherInterruption: WatcherInterruptionPolicy.CancelAndRecover);
    }

    /// <summary>
    /// Stops an exposure that is still running, so a sequence cancel does
    /// not leave the camera exposing a light it can no longer be asked to
    /// quit.
    /// </summary>
    public async Task OnWatcherInterruptedAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        var camera = await ctx.Devices.GetAsync<ICameraOps>();

        await camera.AbortExposureAsync(ct);
    }

    public SequenceActionDescriptor Descriptor { get; }

    /// <summary>
    /// A named frame kind that is not one IxvoRia knows is caught here
    /// rather than a minute into an exposure the controller then has to
    /// throw away.
    /// </summary>
    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        if (!ctx.TryGetConfig<Config>(out var config, out var error))
        {
            return Task.FromResult(ActionValidationResult.Error("invalid-config", error));
        }

        var imageType = config?.ImageType;

        if (!string.IsNullOrWhiteSpace(imageType) && Normalize(imageType) is null)
        {
            return Task.FromResult(ActionValidationResult.Error(
                "unknown-image-type",
                $"'{imageType}' is not a kind of frame this version of IxvoRia knows. " +
                $"Choose one of: {string.Join(", ", ImageTypes)}."));
        }

        return Task.FromResult(ActionValidationResult.Ok);
    }

    public async Task<SequenceActionResult> ExecuteAsync(
        SequenceActionContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var exposure = ReadExposureSeconds(ctx.Inputs);
        var count = ReadCount(ctx.Inputs);

        // The frame kind is configuration rather than an input because a step
        // either takes lights or darks — a sequence does not decide it per
        // frame.
        var imageType = ReadImageType(ctx.ConfigJson);

        var alreadyDone = ResumedFramesDone(ctx, count);

        if (alreadyDone >= count)
        {
            // The controller may have been lost after the last saved frame but
            // before the run recorded the step as finished. Re-taking nothing
            // is the whole point.
            ctx.Log.LogInformation(
                "Sequence capture step resumed with all {Count} frames already saved; taking none",
                count);

            return Completed(count);
        }

        var camera = await ctx.Devices.GetAsync<ICameraOps>();

        // The progress line names the next frame to be taken, so a resume at 3 of 10 done shows
        // "Frame 4/10".
        await ctx.ReportProgressAsync(Describe(alreadyDone + 1, count, exposure), ct);

        // Saved frames are relayed from the camera's callback through a
        // channel to a single reader that records them.
        var frames = Channel.CreateUnbounded<int>(new UnboundedChannelOptions
        {
            SingleReader = true,
            SingleWriter = true
        });

        // The reader starts before any capture so frames saved by the first batch are recorded as
        // they arrive; it is awaited only in the finally block.
        var persisted = PersistFramesAsync(ctx, frames.Reader, count, exposure);

        // The capture scope is disposed at the end of the method, after the finally block has
        // drained the channel, so every saved frame is recorded while the capture is still
        // registered.
        using var scope = _captures.Begin(
            stepRunId: ctx.StepRunId,
            telescopeId: ctx.TelescopeId,
            controllerId: ctx.ControllerId,
            instanceId: ctx.InstanceId);

        try
        {
            // When dithering, the capture is split into chunks so a dither
            // falls between two exposures, not inside one.
            var dither = DitherParameters.Read(ctx, DitherSettings.Off);

            if (!dither.Enabled)
            {
                // Without dithering the remaining frames go as one batch, numbered from
                // alreadyDone so checkpoints keep counting from the resumed total.
                await camera.CaptureAndSaveAsync(
                    Spec(batch: count - alreadyDone, offset: alreadyDone), ct);
            }
            else
            {
                // This is checked before any frame is taken, so a step that cannot dither fails at
                // once rather than part-way through its frames.
                if (!ctx.Devices.RunSupports(SequencerOperations.Guiding.Dither))
                {
                    throw new InvalidOperationException(
                        "This step is set to dither between frames, but the telescope it " +
                        "is running on cannot be told to dither. Switch dithering off on " +
                        "the step, or set it up in the controller's own guiding settings.");
                }

                var guiding = await ctx.Devices.GetAsync<IGuidingOps>();

                var done = alreadyDone;

                while (done < count)
                {
                    // Checked once per chunk; a cancel that arrives during a capture or a dither
                    // is left to the token passed into those calls.
                    ct.ThrowIfCancellationRequested();

                    // A chunk per dither: the frames up to the next dither
                    // point, or up to the end of the step.
                    var chunk = Math.Min(
                        dither.EveryFrames - done % dither.EveryFrames,
                        count - done);

                    await camera.CaptureAndSaveAsync(
                        Spec(batch: chunk, offset: done), ct);

                    done += chunk;

                    // No dither after the last chunk, since nothing follows it to benefit.
                    if (done >= count)
                    {
                        break;
                    }

                    await ctx.ReportProgressAsync(
                        $"Dithering after frame {done} of {count}…",
                        ct);

                    await guiding.DitherAsync(dither, ct);
                }
            }
        }
        finally
        {
            // Completing the writer ends the reader's loop, and awaiting it here makes sure every
            // checkpoint for a saved frame is written before the step returns or its exception
            // propagates.
            frames.Writer.TryComplete();

            await persisted;
        }

        // Reports the full count, including frames saved by earlier attempts, so a bound running
        // total is not short after a resume.
        return Completed(count);

        CaptureSpec Spec(int batch, int offset) => new(
            ExposureSeconds: exposure,
            Gain: ReadGain(ctx.Inputs),
            ImageType: imageType,
            TargetName: ReadTargetName(ctx.Inputs),
            Count: batch,
            OnFrameCompleted: frame => frames.Writer.TryWrite(offset + frame));
    }

    public Task<RecoveryOutcome> TryRecoverAsync(
        SequenceActionRecoveryContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var count = ReadCount(ctx.Inputs);
        // The checkpoint is clamped to 0..count, so a checkpoint from a larger count cannot claim
        // more frames than this step takes.
        var framesDone = Math.Clamp(
            ReadCheckpoint(ctx.CheckpointJson) ?? 0,
            0,
            count);

        // The step counts as completed only when every frame was saved. Otherwise it is handed
        // back as not started, and ExecuteAsync picks up from the checkpoint.
        if (framesDone >= count)
        {
            return Task.FromResult(RecoveryOutcome.Completed(
                new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
                {
                    [FramesCompletedParameter] = SequenceValue.FromInt(count)
                },
                "Out",
                $"All {count} frame(s) had already been saved when IxvoRia stopped, " +
                "so the step was finished rather than repeated."));
        }

        return Task.FromResult(RecoveryOutcome.NotStarted(
            $"{framesDone} of {count} frame(s) were saved before IxvoRia stopped; the step will take " +
            $"the remaining {count - framesDone}."));
    }

    /// <summary>
    /// Records each saved frame as it lands, so a refreshed page shows the
    /// step advancing rather than silence broken by one number at the end.
    /// </summary>
    /// <remarks>
    /// A failure to record progress must never fail the step — the frames
    /// are already saved — so problems here are logged and swallowed.
    /// </remarks>
    private static async Task PersistFramesAsync(
        SequenceActionContext ctx,
        ChannelReader<int> frames,
        int total,
        double exposureSeconds)
    {
        await foreach (var frame in frames.ReadAllAsync())
        {
            try
            {
                // CancellationToken.None keeps a sequence cancel from dropping the record of a
                // frame the camera has already saved.
                await ctx.SetCheckpointAsync(new Checkpoint(frame), CancellationToken.None);

                // After the final frame there is no next frame to announce.
                if (frame < total)
                {
                    await ctx.ReportProgressAsync(
                        Describe(frame + 1, total, exposureSeconds),
                        CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                ctx.Log.LogWarning(
                    ex,
                    "Could not record progress after frame {Frame} of {Total} of a sequence capture",
                    frame,
                    total);
            }
        }
    }

    /// <summary>"Frame 3/10 — 300 s": enough to see movement, in the units the step set it up in.</summary>
    private static string Describe(int frame, int total, double exposureSeconds) =>
        string.Format(
            CultureInfo.InvariantCulture,
            "Frame {0}/{1} — {2:0.###} s",
            frame,
            total,
            exposureSeconds);

    private static SequenceActionResult Completed(int frames) => new(
        new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
        {
            [FramesCompletedParameter] = SequenceValue.FromInt(frames)
        },
        "Out",
        null);

    private static double ReadExposureSeconds(IReadOnlyDictionary<string, SequenceValue> inputs)
    {
        if (!inputs.TryGetValue(ExposureSecondsParameter, out var value))
        {
            throw new InvalidOperationException(
                $"Nothing is connected to this item's '{ExposureSecondsParameter}' input, " +
                "so the step does not know how long to expose for.");
        }

        var seconds = value.AsDouble();

        // Zero is allowed, for example for bias frames; NaN is rejected because the comparison
        // alone would let it through.
        if (double.IsNaN(seconds) || seconds < 0)
        {
            throw new InvalidOperationException(
                $"An exposure cannot last {seconds} seconds. Give this step a length of zero or more.");
        }

        return seconds;
    }

    private static int ReadCount(IReadOnlyDictionary<string, SequenceValue> inputs)
    {
        if (!inputs.TryGetValue(CountParameter, out var value))
        {
            // An unbound count takes one frame, matching the descriptor's default.
            return 1;
        }

        var count = Int32Of(value, CountParameter);

        if (count < 1)
        {
            throw new InvalidOperationException(
                $"A capture step needs at least one frame, but its count is {count}.");
        }

        return count;
    }

    private static int? ReadGain(IReadOnlyDictionary<string, SequenceValue> inputs) =>
        !inputs.TryGetValue(GainParameter, out var value)
            ? null
            : Int32Of(value, GainParameter);

    private static string? ReadTargetName(IReadOnlyDictionary<string, SequenceValue> inputs)
    {
        if (!inputs.TryGetValue(TargetNameParameter, out var value))
        {
            return null;
        }

        var name = value.AsString();

        // A blank name is passed on as null, so no empty target name is recorded with the frames.
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    private static int Int32Of(SequenceValue value, string parameter)
    {
        var number = value.AsInt();

        // AsInt can return a value wider than int, so it is range-checked before narrowing instead
        // of letting the cast wrap.
        if (number is < int.MinValue or > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"'{parameter}' is {number}, which is outside the range a camera setting can take.");
        }

        return (int)number;
    }

    /// <summary>
    /// Already-saved frames an earlier attempt of this same run left behind,
    /// from the checkpoint the controller recorded — zero unless this
    /// attempt is a retry or a resume after an interruption.
    /// </summary>
    /// <remarks>
    /// Frames are saved individually, so taking the remainder is safe: only
    /// frames the camera reported saved count toward a checkpoint.
    /// </remarks>
    private static int ResumedFramesDone(SequenceActionContext ctx, int count)
    {
        // A checkpoint is only honoured on a resumed attempt; a fresh run ignores any stale one
        // and takes every frame.
        if (!ctx.IsResumedAttempt)
        {
            return 0;
        }

        var framesDone = Math.Clamp(ReadCheckpoint(ctx.CheckpointJson) ?? 0, 0, count);

        if (framesDone > 0)
        {
            ctx.Log.LogInformation(
                "Sequence capture step resuming after an interruption: {Done} of {Count} frames were already saved, so this attempt takes {Remaining}",
                framesDone,
                count,
                count - framesDone);
        }

        return framesDone;
    }

    private static int? ReadCheckpoint(string checkpointJson)
    {
        if (string.IsNullOrWhiteSpace(checkpointJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Checkpoint>(
                checkpointJson,
                SequenceValueTypeRegistry.JsonOptions)?.FramesDone;
        }
        catch (JsonException)
        {
            // A checkpoint written by something else entirely is not the
            // number of frames this step has taken — treating it as zero
            // takes too many frames rather than too few.
            return null;
        }
    }

    /// <summary>
    /// The frame kind this step is configured to take. Optional — a step
    /// without the setting takes lights.
    /// </summary>
    private static string ReadImageType(string? configJson)
    {
        var imageType = ReadConfig(configJson)?.ImageType;

        if (string.IsNullOrWhiteSpace(imageType))
        {
            return Light;
        }

        return Normalize(imageType) ?? throw new InvalidOperationException(
            $"This capture item is set to take '{imageType}' frames, which is not a kind of " +
            $"frame IxvoRia knows. Choose one of: {string.Join(", ", ImageTypes)}.");
    }

    /// <summary>
    /// Matches a stored frame kind case-insensitively.
    /// </summary>
    private static string? Normalize(string imageType) =>
        ImageTypes.FirstOrDefault(
            type => string.Equals(type, imageType.Trim(), StringComparison.OrdinalIgnoreCase));

    private static Config? ReadConfig(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<Config>(
                configJson,
                SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            // An unparseable config is read as having no settings, so the step takes lights.
            // ValidateAsync reports such a config at design time instead.
            return null;
        }
    }

    /// <summary>
    /// What this step leaves behind of itself between attempts — recorded
    /// after each saved frame, read back by the next attempt of the same
    /// run and by the recovery scan after a restart.
    /// </summary>
    public sealed record Checkpoint(int FramesDone);

    /// <summary>
    /// The step's settings: the frame kind to take. <c>null</c> or empty
    /// takes lights.
    /// </summary>
    public sealed record Config(
        [property: JsonPropertyOrder(0)] string? ImageType);
}
