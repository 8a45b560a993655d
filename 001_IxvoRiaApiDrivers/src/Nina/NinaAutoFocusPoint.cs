namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Single autofocus position-vs-HFR sample, returned by NINA's
/// <c>/equipment/focuser/get-last-autofocus</c> as one element of
/// <c>AutoFocusPoints</c>.
/// </summary>
/// <param name="Position">Focuser position the sample was taken at.</param>
/// <param name="Hfr">Half-flux radius measured at that position.</param>
public sealed record NinaAutofocusPoint(
    int Position,
    double Hfr);
