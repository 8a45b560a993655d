/*
 * Binds one named item parameter, in a given direction, to a sequence variable through VariableId
 * or to a literal value held as JSON.
 */
namespace IxvoRia.Api.Models.Sequencing;

public class SequenceItemBinding
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SequenceItemId { get; set; }
    public SequenceItem? SequenceItem { get; set; }

    public string ParameterName { get; set; } = string.Empty;
    public SequenceBindingDirection Direction { get; set; }

    public Guid? VariableId { get; set; }
    public SequenceVariable? Variable { get; set; }

    public string? LiteralJson { get; set; }
}
