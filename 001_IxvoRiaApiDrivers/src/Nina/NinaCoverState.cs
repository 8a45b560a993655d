/*
 * Names the cover-calibrator states NINA reports as string constants, so reported text is compared
 * against one shared spelling of each state.
 */
namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// The cover-calibrator cover states NINA reports.
/// </summary>
public static class NinaCoverState
{
    public const string Unknown = "Unknown";
    public const string NeitherOpenNorClosed = "NeitherOpenNorClosed";
    public const string Closed = "Closed";
    public const string Open = "Open";
    public const string Error = "Error";
    public const string NotPresent = "NotPresent";
}
