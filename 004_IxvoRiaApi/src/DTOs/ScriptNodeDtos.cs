/*
 * Records for asking to validate script source and for the reply: a status, located syntax errors,
 * and the engine name and version.
 */
namespace IxvoRia.Api.DTOs;

/// <summary>Request to validate Script source syntax.</summary>
public record ValidateScriptRequest(string Language, string Source);

public record ScriptSyntaxErrorDto(int Line, int Column, string Message);

public record ValidateScriptResponse(
    string Status,
    IReadOnlyList<ScriptSyntaxErrorDto> Errors,
    string Engine,
    string EngineVersion);
