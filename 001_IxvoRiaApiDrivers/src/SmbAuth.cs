namespace IxvoRia.Api.Drivers;

/// <summary>
/// Credentials for an SMB share.
/// </summary>
public sealed record SmbAuth(string Username, string Password)
{
    /// <summary>
    /// Anonymous login with empty user name and password. <see cref="Guest"/>
    /// is the explicit "guest/empty password" variant.
    /// </summary>
    public static readonly SmbAuth Anonymous = new(string.Empty, string.Empty);
    /// <summary>
    /// Both fields share one instance each, which is fine because a record's properties are
    /// init-only and cannot be changed afterwards.
    /// </summary>
    public static readonly SmbAuth Guest = new("guest", string.Empty);
}
