/*
 * Directed edge between two items of one sequence, running from a port on the source item to a
 * port on the destination item. Ports default to "Out" and "In".
 */
namespace IxvoRia.Api.Models.Sequencing;

public class SequenceLink
{
    public const string DefaultFromPort = "Out";
    public const string DefaultToPort = "In";

    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid SequenceId { get; set; }
    public Sequence? Sequence { get; set; }

    public Guid FromItemId { get; set; }
    public Guid ToItemId { get; set; }

    public string FromPort { get; set; } = DefaultFromPort;
    public string ToPort { get; set; } = DefaultToPort;
}
