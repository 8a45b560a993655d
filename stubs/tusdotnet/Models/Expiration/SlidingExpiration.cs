// Stands in for tusdotnet.Models.Expiration (ExpirationBase, SlidingExpiration) of the tusdotnet
// package.
namespace tusdotnet.Models.Expiration;

/// <summary>How long an unfinished upload is kept.</summary>
public abstract class ExpirationBase(TimeSpan timeout)
{
    public TimeSpan Timeout { get; } = timeout;

    /// <summary>True when each PATCH moves the expiry to now + Timeout.</summary>
    public abstract bool IsSliding { get; }
}

/// <summary>The expiry is renewed by every write.</summary>
public sealed class SlidingExpiration(TimeSpan timeout) : ExpirationBase(timeout)
{
    public override bool IsSliding => true;
}
