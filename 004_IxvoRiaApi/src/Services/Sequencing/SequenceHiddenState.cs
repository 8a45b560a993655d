namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Conventions for an action's persisted run-time state: keys beginning with two underscores. They are
/// created, read and written from an action's code, so nothing in the sequence graph can address one.
/// </summary>
public static class SequenceHiddenState
{
    /// <summary>The one convention that makes a key hidden.</summary>
    public const string Prefix = "__";

    /// <summary>Whether <paramref name="key"/> names hidden state rather than a variable.</summary>
    public static bool IsHidden(string key) => key.StartsWith(Prefix, StringComparison.Ordinal);
}
