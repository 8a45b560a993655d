/*
 * Immutable generic record holding one page of items plus paging counts.
 */
namespace IxvoRia.Api.DTOs.Projects;

public sealed record ProjectPageDto<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PageSize,
    int Total);
