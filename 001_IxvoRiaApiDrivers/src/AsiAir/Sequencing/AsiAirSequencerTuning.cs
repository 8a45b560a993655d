namespace IxvoRia.Api.Drivers.AsiAir.Sequencing;

/// <summary>
/// Settings-grade defaults shared by the sequence ops families of a run,
/// collected in one record so a controller can configure the run once.
/// </summary>
public sealed record AsiAirSequencerTuning
{
    /// <summary>
    /// One shared instance. Records are immutable under init, so sharing it across runs cannot leak
    /// changes between them.
    /// </summary>
    public static readonly AsiAirSequencerTuning Default = new();

    /// <summary>
    /// Bound on every verb call the sequence runs make.
    /// </summary>
    public int CallTimeoutMs { get; init; } = 20_000;

    /// <summary>
    /// Bound on one mount stop call.
    /// </summary>
    public int StopCallTimeoutMs { get; init; } = 4_000;

    /// <summary>
    /// The attempt bound of a mount stop, each after a failed attempt on a
    /// fresh socket.
    /// </summary>
    public int StopAttempts { get; init; } = 5;

    /// <summary>
    /// The settle descriptor sent to <c>guide</c>, in the PHD2
    /// <c>Guiding.Start</c> shape (<c>settle: {pixels, time, timeout}</c>).
    /// </summary>
    public double SettlePixels { get; init; } = 1.5;

    /// <summary>
    /// Used twice: as time in the guide settle descriptor, and as the fixed wait after a lock is
    /// seen in StartAsync.
    /// </summary>
    public int SettleSeconds { get; init; } = 8;

    /// <summary>
    /// How long <see cref="AsiAirGuidingOps.StartAsync"/> waits for the app to
    /// actually hold a locked star after the <c>guide</c> call, before failing
    /// the step.
    /// </summary>
    public int SettleTimeoutSeconds { get; init; } = 40;

    /// <summary>
    /// The default dither amount, in pixels.
    /// </summary>
    public double DitherPixels { get; init; } = 3;

    /// <summary>
    /// How often <c>get_lock_position</c> is polled until a star is locked.
    /// </summary>
    public TimeSpan LockPollInterval { get; init; } = TimeSpan.FromSeconds(1);
}
