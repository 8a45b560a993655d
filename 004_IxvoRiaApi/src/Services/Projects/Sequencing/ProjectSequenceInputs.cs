/*
 * Turns the named inputs of a sequence action into a validated ProjectSequenceRequest, and
 * publishes the matching parameter descriptors. Read pulls each required input from the
 * SequenceActionContext, converts it to its typed form, checks the numeric ranges and parses the
 * two policy strings through ReadPolicy. It then passes everything to the request constructor in
 * positional order. The same name constants are used for reading inputs and for describing them,
 * so a key renamed in one place is renamed in both.
 */
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Projects.Sequencing;

public static class ProjectSequenceInputs
{
    /// <summary>
    /// Input keys, shared by Read and Parameters so that the lookup name and the advertised name
    /// cannot drift apart.
    /// </summary>
    public const string ProjectName = "ProjectName";
    public const string TargetName = "TargetName";
    public const string Target = "Target";
    public const string Channels = "Channels";
    public const string CoolingEnabled = "CoolingEnabled";
    public const string CameraTemperatureC = "CameraTemperatureC";
    public const string Centering = "Centering";
    public const string GuidingPolicy = "GuidingPolicy";
    public const string GuidingEnabled = "GuidingEnabled";
    public const string Dither = "Dither";
    public const string DitherEnabled = "DitherEnabled";
    public const string AutofocusPolicy = "AutofocusPolicy";
    public const string AutofocusEnabled = "AutofocusEnabled";
    public const string AutofocusEveryMinutes = "AutofocusEveryMinutes";
    public const string UsesFilterWheel = "UsesFilterWheel";
    public const string MeridianFlipEnabled = "MeridianFlipEnabled";
    public const string MinutesBeforeMeridian = "MinutesBeforeMeridian";
    public const string MinutesAfterMeridian = "MinutesAfterMeridian";
    public const string MosaicEnabled = "MosaicEnabled";
    public const string MosaicPanelId = "MosaicPanelId";
    public const string MosaicPanelIndex = "MosaicPanelIndex";
    public const string MosaicPanelCount = "MosaicPanelCount";
    public const string MosaicPanelLabel = "MosaicPanelLabel";
    public const string MosaicAcquisitionOrder = "MosaicAcquisitionOrder";
    public const string RequiredCameraRotationDegrees = "RequiredCameraRotationDegrees";

    /// <summary>
    /// Every input read here goes through RequireInput. Channels, both policies, cooling,
    /// temperature and the numeric thresholds are read and checked before the constructor call, so
    /// their errors surface before errors from the remaining inputs.
    /// </summary>
    public static ProjectSequenceRequest Read(SequenceActionContext ctx)
    {
        // Object-typed inputs are deserialised against ctx.Types, the same way Target, Centering
        // and Dither are below.
        var channels = ctx.RequireInput(Channels).AsObject<ProjectChannels>(ctx.Types);
        var guiding = ReadPolicy(ctx, GuidingPolicy);
        var autofocus = ReadPolicy(ctx, AutofocusPolicy);
        var coolingEnabled = ctx.RequireInput(CoolingEnabled).AsBool();
        var cameraTemperature = ctx.RequireInput(CameraTemperatureC).AsDouble();
        // The checked cast throws OverflowException instead of wrapping if the value does not fit
        // in an int. The range check then limits the cadence to at most one day of minutes, where
        // 0 means no periodic refocus.
        var autofocusEvery = checked((int)ctx.RequireInput(AutofocusEveryMinutes).AsInt());
        if (autofocusEvery is < 0 or > 1440)
            throw new InvalidOperationException("AutofocusEveryMinutes must be between 0 and 1440.");
        var beforeMeridian = ctx.RequireInput(MinutesBeforeMeridian).AsDouble();
        var afterMeridian = ctx.RequireInput(MinutesAfterMeridian).AsDouble();
        // IsFinite must come first because NaN fails both `< 0` and `> 60`, so the range pattern
        // alone would let NaN through. For example, 5.5 passes, while 61 or -1 throws.
        if (!double.IsFinite(beforeMeridian) || beforeMeridian is < 0 or > 60 ||
            !double.IsFinite(afterMeridian) || afterMeridian is < 0 or > 60)
            throw new InvalidOperationException("Meridian flip thresholds must be between 0 and 60 minutes.");
        // Argument order must match the record's positional parameters exactly, since several
        // adjacent ones share a type (bool, double).
        return new ProjectSequenceRequest(
            ctx.RequireInput(ProjectName).AsString().Trim(),
            ctx.RequireInput(TargetName).AsString().Trim(),
            ctx.RequireInput(Target).AsObject<ObjectCoordinates>(ctx.Types),
            channels,
            coolingEnabled,
            cameraTemperature,
            ctx.RequireInput(Centering).AsObject<CenteringSettings>(ctx.Types),
            guiding,
            ctx.RequireInput(GuidingEnabled).AsBool(),
            ctx.RequireInput(Dither).AsObject<DitherSettings>(ctx.Types),
            ctx.RequireInput(DitherEnabled).AsBool(),
            autofocus,
            ctx.RequireInput(AutofocusEnabled).AsBool(),
            autofocusEvery is 0 ? null : autofocusEvery,
            ctx.RequireInput(UsesFilterWheel).AsBool(),
            ctx.RequireInput(MeridianFlipEnabled).AsBool(),
            beforeMeridian,
            afterMeridian);
    }

    /// <summary>
    /// Describes the action's inputs: 18 required entries built with In and 6 optional mosaic
    /// entries built with Optional. Type names are plain strings, so they must match the
    /// conversions Read performs.
    /// </summary>
    public static readonly IReadOnlyList<SequenceParameterDescriptor> Parameters =
    [
        In(ProjectName, "String", "The Project that owns this execution."),
        In(TargetName, "String", "The target's display name."),
        In(Target, "ObjectCoordinates", "The Project's pinned J2000 target."),
        In(Channels, "ProjectChannels", "This telescope's channel and frame allocation."),
        In(CoolingEnabled, "Bool", "Whether this execution should cool the camera."),
        In(CameraTemperatureC, "Double", "The camera cooling set-point."),
        In(Centering, "CenteringSettings", "Slew and plate-solving settings."),
        In(GuidingPolicy, "String", "Off, WhenAvailable, or Required."),
        In(GuidingEnabled, "Bool", "Resolved guiding availability for this telescope."),
        In(Dither, "DitherSettings", "Project dither settings."),
        In(DitherEnabled, "Bool", "Whether this telescope should execute dither actions."),
        In(AutofocusPolicy, "String", "Off, WhenAvailable, or Required."),
        In(AutofocusEnabled, "Bool", "Resolved autofocus availability for this telescope."),
        In(AutofocusEveryMinutes, "Int", "Autofocus cadence; 0 means only the initial focus."),
        In(UsesFilterWheel, "Bool", "Whether any allocated channel selects a named filter."),
        In(MeridianFlipEnabled, "Bool", "Whether the Project should perform a meridian flip."),
        In(MinutesBeforeMeridian, "Double", "Minutes before target transit to trigger the flip."),
        In(MinutesAfterMeridian, "Double", "Minutes after target transit to reacquire the target."),
        Optional(MosaicEnabled, "Bool", "Whether this execution images one panel of a mosaic."),
        Optional(MosaicPanelId, "String", "Durable mosaic panel identifier."),
        Optional(MosaicPanelIndex, "Int", "One-based row-major panel number."),
        Optional(MosaicPanelCount, "Int", "Total panels in the mosaic."),
        Optional(MosaicPanelLabel, "String", "Stable panel label such as P01."),
        Optional(MosaicAcquisitionOrder, "String", "PanelFirst or ChannelFirst."),
    ];

    /// <summary>
    /// In and Optional differ only in the boolean argument, true for required inputs and false for
    /// optional ones. Both pass direction In and null for the following argument.
    /// </summary>
    private static SequenceParameterDescriptor In(string name, string type, string description) =>
        new(name, ParameterDirection.In, type, true, null, description);
    private static SequenceParameterDescriptor Optional(string name, string type, string description) =>
        new(name, ParameterDirection.In, type, false, null, description);
    /// <summary>
    /// The parse is case-sensitive because ignoreCase is false, so "required" throws while
    /// "Required" parses.
    /// </summary>
    private static ProjectSubsystemPolicy ReadPolicy(SequenceActionContext ctx, string name)
    {
        var value = ctx.RequireInput(name).AsString();
        if (!Enum.TryParse<ProjectSubsystemPolicy>(value, false, out var policy))
            throw new InvalidOperationException($"{name} must be Off, WhenAvailable, or Required.");
        return policy;
    }
}
