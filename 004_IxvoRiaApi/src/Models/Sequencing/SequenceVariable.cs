/*
 * Declares a named, typed variable of a sequence, with an optional default value stored as JSON.
 * Scope is Local unless set otherwise.
 */
namespace IxvoRia.Api.Models.Sequencing;

public class SequenceVariable
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SequenceId { get; set; }
    public Sequence? Sequence { get; set; }

    public string Name { get; set; } = string.Empty;
    public SequenceVariableScope Scope { get; set; } = SequenceVariableScope.Local;
    public string Type { get; set; } = string.Empty;
    public string? DisplayName { get; set; }
    public string? DefaultValueJson { get; set; }
    public string? Description { get; set; }
}
