namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Canonical port names: the stable identifiers items use when they route their outputs.
/// </summary>
/// <remarks>
/// Every item exposes one or more output ports, and the executor follows the port an item
/// returns. These constants are the names the built-in items use; other items may declare
/// any other names.
/// </remarks>
public static class SequencePorts
{
    /// <summary>The single input port every non-structural item has.</summary>
    public const string In = "In";

    /// <summary>The default output port.</summary>
    public const string Out = "Out";

    /// <summary>A condition test's true outcome.</summary>
    public const string True = "True";

    /// <summary>A condition test's false outcome.</summary>
    public const string False = "False";

    /// <summary>A body output, e.g. a loop's body.</summary>
    public const string Body = "Body";

    /// <summary>The output taken when a decision continues onward.</summary>
    public const string Continue = "Continue";

    /// <summary>The output taken when a loop or condition is finished.</summary>
    public const string Done = "Done";

    /// <summary>The single output an action item returns – the default port linked to its successor.</summary>
    public static readonly IReadOnlyList<string> Single = ["Out"];

    /// <summary>A terminal item's ports – none, since the run stops after it.</summary>
    public static readonly IReadOnlyList<string> Terminal = [];
}
