using System.Text.Json;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// One option of a product as its schema describes it: the command-line flag, the value type
/// ("float", "int", "bool", "enum"), display precision, default and range, and the conditions
/// under which it is shown or disabled. GuiOnly options are never passed on the command line.
/// </summary>
public sealed record RcAstroParameter(
    string Name,
    string Label,
    string? Flag,
    string Type,
    int Precision,
    JsonElement? Default,
    double? Min,
    double? Max,
    string? VisibleIf,
    string? DisabledIf,
    bool GuiOnly);
