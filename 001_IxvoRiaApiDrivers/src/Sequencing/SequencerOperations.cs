/*
 * Defines the sequencer's operation identifiers, each a "Family.Action" string, grouped into one
 * nested class per device family. Each family freezes its identifiers into an ordinal-compared
 * set, and the static constructor joins the six family sets into All. FamilyOf maps an identifier
 * back to its family prefix by splitting at the first dot.
 */
namespace IxvoRia.Api.Drivers.Sequencing;

public static class SequencerOperations
{
    /// <summary>
    /// Every family's identifiers in one set, assigned once by the static constructor and matched
    /// case-sensitively.
    /// </summary>
    public static readonly IReadOnlySet<string> All;

    /// <summary>
    /// Returns the text before the first dot, so "Mount.Slew" gives "Mount" and "a.b.c" gives "a".
    /// Null, blank or dotless input, a leading dot, or a first dot at the very end ("Mount.") gives
    /// null. The prefix isn't checked against the known families.
    /// </summary>
    public static string? FamilyOf(string operationId)
    {
        if (string.IsNullOrWhiteSpace(operationId))
            return null;
        var dot = operationId.IndexOf('.');
        // dot > 0 rules out both no dot (-1) and a leading dot, and dot < Length - 1 requires at
        // least one character after it.
        return dot > 0 && dot < operationId.Length - 1
            ? operationId[..dot]
            : null;
    }

    private static IReadOnlySet<string> Freeze(IEnumerable<string> ids) =>
        SetBuilder.Freeze(ids);

    private static class SetBuilder
    {
        /// <summary>
        /// Ordinal comparison makes lookups case-sensitive, so "mount.slew" is not found, and
        /// duplicate ids collapse to one entry.
        /// </summary>
        internal static IReadOnlySet<string> Freeze(IEnumerable<string> ids) =>
            new HashSet<string>(ids, StringComparer.Ordinal);
    }

    /// <summary>
    /// Reading each nested All here runs that family's own initialization first, and a family left
    /// out of this list stays out of All.
    /// </summary>
    static SequencerOperations()
    {
        var all = new List<string>();
        all.AddRange(Mount.All);
        all.AddRange(Camera.All);
        all.AddRange(FilterWheel.All);
        all.AddRange(Guiding.All);
        all.AddRange(Focuser.All);
        all.AddRange(FlatPanel.All);
        All = Freeze(all);
    }

    public static class Mount
    {
        public const string Family = "Mount";
        public const string Slew = "Mount.Slew";
        public const string Park = "Mount.Park";
        public const string Unpark = "Mount.Unpark";
        public const string GoHome = "Mount.GoHome";
        public const string SetTracking = "Mount.SetTracking";
        public const string Stop = "Mount.Stop";
        public const string ReadState = "Mount.ReadState";
        public const string Center = "Mount.Center";
        public const string MeasurePolarAlignment = "Mount.MeasurePolarAlignment";
        /// <summary>
        /// Holds nine Mount ids. Family is only the prefix FamilyOf returns, not an operation, so
        /// it is left out.
        /// </summary>
        public static readonly IReadOnlySet<string> All = SetBuilder.Freeze(new[]
        {
            Slew, Park, Unpark, GoHome, SetTracking, Stop, Center, ReadState, MeasurePolarAlignment
        });
    }

    public static class Camera
    {
        public const string Family = "Camera";
        public const string CaptureAndSave = "Camera.CaptureAndSave";
        public const string SetTemperature = "Camera.SetTemperature";
        public const string ReadTemperature = "Camera.ReadTemperature";
        public const string CoolTo = "Camera.CoolTo";
        public const string Warm = "Camera.Warm";
        public const string AbortExposure = "Camera.AbortExposure";
        public static readonly IReadOnlySet<string> All = SetBuilder.Freeze(new[]
        {
            CaptureAndSave, SetTemperature, ReadTemperature, CoolTo, Warm, AbortExposure
        });
    }

    public static class FilterWheel
    {
        public const string Family = "FilterWheel";
        public const string GetFilterNames = "FilterWheel.GetFilterNames";
        public const string Select = "FilterWheel.Select";
        public static readonly IReadOnlySet<string> All =
            SetBuilder.Freeze(new[] { GetFilterNames, Select });
    }

    public static class Guiding
    {
        public const string Family = "Guiding";
        public const string Start = "Guiding.Start";
        /// <summary>
        /// Shares its action name with Mount.Stop, but the family prefix keeps the two ids distinct
        /// in All.
        /// </summary>
        public const string Stop = "Guiding.Stop";
        public const string Dither = "Guiding.Dither";
        public const string ClearCalibration = "Guiding.ClearCalibration";
        public static readonly IReadOnlySet<string> All = SetBuilder.Freeze(new[]
        {
            Start, Stop, Dither, ClearCalibration
        });
    }

    public static class Focuser
    {
        public const string Family = "Focuser";
        public const string GetPosition = "Focuser.GetPosition";
        public const string Move = "Focuser.Move";
        public const string Autofocus = "Focuser.Autofocus";
        public static readonly IReadOnlySet<string> All = SetBuilder.Freeze(new[]
        {
            GetPosition, Move, Autofocus
        });
    }

    public static class FlatPanel
    {
        public const string Family = "FlatPanel";
        public const string OpenCover = "FlatPanel.OpenCover";
        public const string CloseCover = "FlatPanel.CloseCover";
        public const string LightOn = "FlatPanel.LightOn";
        public const string LightOff = "FlatPanel.LightOff";
        public static readonly IReadOnlySet<string> All = SetBuilder.Freeze(new[]
        {
            OpenCover, CloseCover, LightOn, LightOff
        });
    }
}
