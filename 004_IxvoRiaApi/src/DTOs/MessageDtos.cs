namespace IxvoRia.Api.DTOs;

/// <summary>A plain confirmation sent back to the client.</summary>
public record MessageResponse(string Message);

/// <summary>An error sentence for the client, as the public share routes answer it.</summary>
public record ApiError(string Error);

/// <summary>An error sentence, as the sequence-role routes answer it.</summary>
public record ErrorResponse(string Error);

/// <summary>A bare value wrapped as { "data": … }.</summary>
public record DataResult<T>(T Data);
