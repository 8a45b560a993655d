namespace IxvoRia.Api.DTOs;

/// <summary>
/// Public metadata about a stack share.
/// </summary>
public record StackSharePublicInfo(
    string StackName,
    bool RequiresPassword,
    DateTimeOffset CreatedAt,
    List<StackShareFile> Files);
