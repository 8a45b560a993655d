namespace IxvoRia.Api.Drivers;

/// <summary>
/// Shared human-readable names for a <see cref="TelescopeType"/>, for use in
/// user-facing messages.
/// </summary>
public static class TelescopeTypeNames
{
    /// <summary>
    /// Any type without its own arm, including Unknown, reads as the generic "controller".
    /// </summary>
    public static string Display(TelescopeType type) => type switch
    {
        TelescopeType.AsiAir => "AsiAir",
        TelescopeType.StellaVita => "StellaVita",
        TelescopeType.Nina => "NINA machine",
        TelescopeType.Indigo => "INDIGO server",
        _ => "controller",
    };

    /// <summary>The display name with its indefinite article.</summary>
    public static string WithArticle(TelescopeType type) => type switch
    {
        TelescopeType.AsiAir => "an AsiAir",
        TelescopeType.StellaVita => "a StellaVita",
        TelescopeType.Nina => "a NINA machine",
        TelescopeType.Indigo => "an INDIGO server",
        _ => "a controller",
    };
}
