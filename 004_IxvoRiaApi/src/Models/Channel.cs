/*
 * Data record for a channel: a name, a description, an optional code and filter name, a sort
 * position and a validity flag.
 */
namespace IxvoRia.Api.Models;

public class Channel
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string? Code { get; set; }
    public int SortOrder { get; set; }
    public bool IsValid { get; set; }
    public string? FilterName { get; set; }
}
