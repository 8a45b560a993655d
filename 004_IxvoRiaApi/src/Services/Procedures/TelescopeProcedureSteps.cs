/*
 * Defines the catalogue of steps a telescope procedure can contain and runs each one against a
 * hardware interface taken from the step context's Devices. An entry string is parsed with
 * TelescopeProcedureStepRef.Parse, and only its Id is used to find the step; the argument is kept
 * for labels and for steps that take one. For the stand-down event, Prelude and Epilogue add fixed
 * courtesy operations before and after the operator's entries; other events get none. The lookup
 * tables ById and ByEvent are built from All when the class initialises, and static initialisers
 * run in textual order, so both must stay declared after All.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Drivers.Workshop;
using IxvoRia.Api.Models.Procedures;

namespace IxvoRia.Api.Services.Procedures;

/// <summary>
/// The fixed list of operations a procedure is assembled from—their identifiers, their labels and the
/// events each is offered for—together with how each of them is carried out. It is code, because an
/// operation must open onto one of the hardware seams (<see cref="IMountOps"/> and its siblings), and
/// because an operation added later should change what is offered rather than the schema of the
/// entries already stored.
/// </summary>
public static class TelescopeProcedureSteps
{
    /// <summary>
    /// These identifiers are the keys stored entries are matched against, by case-sensitive ordinal
    /// comparison, so changing a value makes entries already saved under the old value
    /// unrecognised. GoHome and HomeMount both call Mount.GoHome but are separate identifiers
    /// offered for different events.
    /// </summary>
    public const string StayInPlace = "StayInPlace";
    public const string GoHome = "GoHome";
    public const string Park = "Park";
    public const string CloseFlatPanel = "CloseFlatPanel";
    public const string TurnOffFlatPanelLight = "TurnOffFlatPanelLight";
    public const string Unpark = "Unpark";
    public const string HomeMount = "HomeMount";
    public const string OpenFlatPanel = "OpenFlatPanel";
    public const string Autofocus = "Autofocus";
    public const string WarmCamera = "WarmCamera";
    public const string SelectFilter = "SelectFilter";
    public const string ClearGuidingCalibration = "ClearGuidingCalibration";
    public const string CheckPolarAlignment = "CheckPolarAlignment";

    /// <summary>Every operation that is offered anywhere, in the order the editor lists them.</summary>
    public static IReadOnlyList<TelescopeProcedureStep> All { get; } = [
        new TelescopeProcedureStep(
            Id: StayInPlace,
            Label: "Stay in place",
            Description: "Leaves the mount pointing where the last frame left it. The mount is not commanded to move.",
            Events: On(TelescopeProcedureEvent.StandDown),
            Operation: null,
            Group: "MountDisposition",
            Legacy: true,
            ExecuteAsync: static (_, _) => Task.CompletedTask),
        new TelescopeProcedureStep(
            Id: GoHome,
            Label: "Go home",
            Description: "Sends the mount to its home position, the mechanical reference it re-synchronises against.",
            Events: On(TelescopeProcedureEvent.StandDown),
            Operation: "Mount.GoHome",
            Group: "MountDisposition",
            Legacy: true,
            ExecuteAsync: static async (step, ct) => { var mount = await step.Devices.GetAsync<IMountOps>(); await mount.GoHomeAsync(ct); }),
        new TelescopeProcedureStep(
            Id: Park,
            Label: "Park",
            Description: "Parks the mount at its safe position, where it can be left unattended.",
            Events: On(TelescopeProcedureEvent.StandDown),
            Operation: "Mount.Park",
            Group: "MountDisposition",
            Legacy: true,
            ExecuteAsync: static async (step, ct) => { var mount = await step.Devices.GetAsync<IMountOps>(); await mount.ParkAsync(ct); }),
        new TelescopeProcedureStep(
            Id: CloseFlatPanel,
            Label: "Close flat panel",
            Description: "Closes the flat panel's motorised cover over the telescope.",
            Events: On(TelescopeProcedureEvent.StandDown),
            Operation: "FlatPanel.CloseCover",
            ExecuteAsync: static async (step, ct) => { var panel = await step.Devices.GetAsync<IFlatPanelOps>(); await panel.CloseAsync(ct); }),
        new TelescopeProcedureStep(
            Id: TurnOffFlatPanelLight,
            Label: "Turn off flat panel light",
            Description: "Switches the flat panel's light off. The cover is not moved.",
            Events: On(TelescopeProcedureEvent.StandDown, TelescopeProcedureEvent.GetReady),
            Operation: "FlatPanel.LightOff",
            ExecuteAsync: static async (step, ct) => { var panel = await step.Devices.GetAsync<IFlatPanelOps>(); await panel.TurnLightOffAsync(ct); }),
        new TelescopeProcedureStep(
            Id: WarmCamera,
            Label: "Warm the camera",
            Description: "Warms the cooled sensor up gradually and switches the cooler off. It waits until the controller reports the cooler off, for up to fifteen minutes.",
            Events: On(TelescopeProcedureEvent.StandDown),
            Operation: "Camera.Warm",
            ExecuteAsync: static async (step, ct) => { var camera = await step.Devices.GetAsync<ICameraOps>(); await camera.WarmAsync(ct); }),
        new TelescopeProcedureStep(
            Id: Unpark,
            Label: "Unpark the mount",
            Description: "Unparks the mount so that it can be slewed.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "Mount.Unpark",
            ExecuteAsync: static async (step, ct) => { var mount = await step.Devices.GetAsync<IMountOps>(); await mount.UnparkAsync(ct); }),
        new TelescopeProcedureStep(
            Id: HomeMount,
            Label: "Go home",
            Description: "Sends the mount to its home position, the mechanical reference it re-synchronises against, before anything else is done with it.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "Mount.GoHome",
            After: [Unpark],
            ExecuteAsync: static async (step, ct) => { var mount = await step.Devices.GetAsync<IMountOps>(); await mount.GoHomeAsync(ct); }),
        new TelescopeProcedureStep(
            Id: OpenFlatPanel,
            Label: "Open flat panel",
            Description: "Opens the flat panel's motorised cover so the telescope can see the sky.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "FlatPanel.OpenCover",
            ExecuteAsync: static async (step, ct) => { var panel = await step.Devices.GetAsync<IFlatPanelOps>(); await panel.OpenAsync(ct); }),
        new TelescopeProcedureStep(
            Id: SelectFilter,
            Label: "Select filter",
            Description: "Turns the filter wheel to one of the filters saved for this telescope.",
            Events: On(TelescopeProcedureEvent.StandDown, TelescopeProcedureEvent.GetReady),
            Operation: "FilterWheel.Select",
            Parameter: "Filter",
            ExecuteAsync: SelectFilterAsync),
        new TelescopeProcedureStep(
            Id: Autofocus,
            Label: "Run autofocus",
            Description: "Runs the controller's own autofocus routine where the mount is pointing. The mount is not moved.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "Focuser.Autofocus",
            After: [OpenFlatPanel],
            ExecuteAsync: RunAutofocusAsync),
        new TelescopeProcedureStep(
            Id: ClearGuidingCalibration,
            Label: "Clear guiding calibration",
            Description: "Discards the guider's stored calibration, so that guiding calibrates from scratch the next time it starts. A guider that is still guiding is stopped first; guiding is not started.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "Guiding.ClearCalibration",
            ExecuteAsync: static async (step, ct) =>
            {
                // The progress report comes before the guiding device is fetched, so it is sent
                // even when fetching the device or clearing the calibration fails.
                await step.ReportAsync("clearing the guider's calibration", ct);
                var guiding = await step.Devices.GetAsync<IGuidingOps>();
                await guiding.ClearCalibrationAsync(ct);
            }),
        new TelescopeProcedureStep(
            Id: CheckPolarAlignment,
            Label: "Check polar alignment",
            Description: "Sends the mount home and measures its polar alignment, and fails when the error is larger than this telescope allows. A check that passed recently is not repeated.",
            Events: On(TelescopeProcedureEvent.GetReady),
            Operation: "Mount.MeasurePolarAlignment",
            After: [Unpark, OpenFlatPanel, Autofocus],
            ExecuteAsync: PolarAlignmentCheck.RunAsync),
    ];

    /// <summary>
    /// ToDictionary throws on a repeated key, so two steps in All with the same Id make the class
    /// fail to initialise, and every lookup fails with it.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, TelescopeProcedureStep> ById =
        All.ToDictionary(step => step.Id, StringComparer.Ordinal);

    /// <summary>
    /// Each value of the enum gets a list, including an empty one for a value that no step is
    /// offered for, and each list keeps All's order. The empty fallback in For is therefore only
    /// reached for a value outside the defined enum members.
    /// </summary>
    private static readonly IReadOnlyDictionary<TelescopeProcedureEvent, IReadOnlyList<TelescopeProcedureStep>> ByEvent =
        Enum.GetValues<TelescopeProcedureEvent>()
            .ToDictionary(@event => @event, @event => (IReadOnlyList<TelescopeProcedureStep>)
                [.. All.Where(step => step.Events.Contains(@event))]);

    /// <summary>The courtesy operations that precede the entries of a stand-down sequence.</summary>
    private static readonly IReadOnlyList<TelescopeProcedureCourtesyOperation> StandDownPrelude =
    [
        new TelescopeProcedureCourtesyOperation(
            "Stop guiding",
            "Guiding.Stop",
            static async (devices, ct) => { var guiding = await devices.GetAsync<IGuidingOps>(); await guiding.StopAsync(ct); }),
        new TelescopeProcedureCourtesyOperation(
            "Tracking off",
            "Mount.SetTracking",
            static async (devices, ct) => { var mount = await devices.GetAsync<IMountOps>(); await mount.SetTrackingAsync(false, ct); }),
    ];

    /// <summary>The courtesy operation that follows the entries of a stand-down sequence.</summary>
    private static readonly IReadOnlyList<TelescopeProcedureCourtesyOperation> AutomaticWarm =
    [
        new TelescopeProcedureCourtesyOperation(
            "Warm the camera",
            "Camera.Warm",
            static async (devices, ct) => { var camera = await devices.GetAsync<ICameraOps>(); await camera.WarmAsync(ct); }),
    ];

    /// <summary>The operations offered for <paramref name="event"/>, in the order they may be chosen.</summary>
    public static IReadOnlyList<TelescopeProcedureStep> For(TelescopeProcedureEvent @event)
        => ByEvent.TryGetValue(@event, out var steps) ? steps : [];

    /// <summary>The operation an entry names, where it is offered at all.</summary>
    public static bool TryGet(string? entry, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TelescopeProcedureStep? step)
    {
        // The out parameter must be assigned on every path, including the early false return for a
        // null entry, where the short-circuit skips TryGetValue.
        step = null;
        // Only the parsed Id is looked up, so an entry carrying an argument still finds its step,
        // while an entry whose Id is not in All returns false.
        return entry is not null && ById.TryGetValue(TelescopeProcedureStepRef.Parse(entry).Id, out step);
    }

    /// <summary>The courtesy operations a procedure for <paramref name="event"/> performs before its own entries.</summary>
    public static IReadOnlyList<TelescopeProcedureCourtesyOperation> Prelude(TelescopeProcedureEvent @event)
        => @event == TelescopeProcedureEvent.StandDown ? StandDownPrelude : [];

    /// <summary>
    /// The courtesy operations a procedure for <paramref name="event"/> performs after its own entries:
    /// the warm a stand-down does unless the operator built one.
    /// </summary>
    public static IReadOnlyList<TelescopeProcedureCourtesyOperation> Epilogue(
        TelescopeProcedureEvent @event, bool warmAfterwards)
        => @event == TelescopeProcedureEvent.StandDown && warmAfterwards ? AutomaticWarm : [];

    /// <summary>The label of an entry: its operation's label, with its argument where it carries one.</summary>
    public static string LabelOf(string entry)
    {
        // Parse runs before any lookup, so entries with and without an argument are handled the
        // same way.
        var reference = TelescopeProcedureStepRef.Parse(entry);
        // An entry whose Id matches no step is shown as its raw text instead of being dropped, so
        // the summary still names something for it.
        if (!ById.TryGetValue(reference.Id, out var step)) return entry ?? string.Empty;
        // The argument is shown only when the step declares a Parameter and the argument is not
        // blank. For example, a SelectFilter entry with argument "Red" gives "Select filter: Red",
        // while a Park entry with an argument still gives "Park".
        return step.Parameter is null || string.IsNullOrWhiteSpace(reference.Argument)
            ? step.Label
            : $"{step.Label}: {reference.Argument}";
    }

    /// <summary>
    /// A set is used so that the Events.Contains check in ByEvent is a hash lookup, and an event
    /// listed twice counts once.
    /// </summary>
    private static IReadOnlySet<TelescopeProcedureEvent> On(params TelescopeProcedureEvent[] events) => new HashSet<TelescopeProcedureEvent>(events);

    /// <summary>
    /// The entry's argument is the filter name, passed to the wheel unchanged.
    /// </summary>
    private static async Task SelectFilterAsync(TelescopeProcedureStepContext step, CancellationToken ct)
    {
        // A missing or blank filter fails the step before the filter wheel device is requested, so
        // the wheel is never touched.
        if (string.IsNullOrWhiteSpace(step.Argument))
            throw new InvalidOperationException(
                "no filter is chosen for it. Choose one on the Procedures page.");

        // The device is requested only after the argument has been checked.
        var filters = await step.Devices.GetAsync<IFilterWheelOps>();
        // A false result means the wheel was already on that filter, which is logged rather than
        // treated as a failure.
        var moved = await filters.SelectAsync(step.Argument, ct);
        // Both outcomes are logged, so the log shows which filter the step left selected.
        step.Log.LogInformation("Procedure filter step: {Filter} {Outcome}",
            step.Argument, moved ? "selected" : "was already selected");
    }

    /// <summary>
    /// Sends progress before the focus run and again afterwards with the position reached. The
    /// position is also written to the log.
    /// </summary>
    private static async Task RunAutofocusAsync(TelescopeProcedureStepContext step, CancellationToken ct)
    {
        // This report is sent before the focuser is fetched, so it appears even if the device
        // cannot be obtained.
        await step.ReportAsync("running the controller's autofocus", ct);
        // The focuser is requested only after the first report has been sent.
        var focuser = await step.Devices.GetAsync<IFocuserOps>();
        // The position AutofocusAsync returns is what the log line and the closing report both
        // show.
        var position = await focuser.AutofocusAsync(ct);
        // The position is logged before the closing report, so it is recorded even if that report
        // fails or is cancelled.
        step.Log.LogInformation("Get ready autofocus settled at focuser position {Position}", position);
        // The closing report shows the position AutofocusAsync returned.
        await step.ReportAsync($"settled at focuser position {position}", ct);
    }
}
