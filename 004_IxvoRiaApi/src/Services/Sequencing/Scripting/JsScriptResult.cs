using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// The outcome of one sequence script run: the outputs it produced, the declared outputs it left
/// unset, the names it wrote without declaring them, its log, and how it failed if it did.
/// </summary>
public sealed record JsScriptResult(
    IReadOnlyDictionary<string, JsonElement> Outputs,
    IReadOnlyList<string> Missing,
    IReadOnlyList<string> Undeclared,
    IReadOnlyList<string> Log,
    JsScriptFailure Failure = JsScriptFailure.None,
    string? ErrorMessage = null,
    IReadOnlyDictionary<string, JsonElement>? VariableWrites = null)
{
    /// <summary>
    /// Success depends only on Failure; unset declared outputs or undeclared writes do not make a
    /// run fail.
    /// </summary>
    public bool Succeeded => Failure == JsScriptFailure.None;
}
