/*
 * Selects which validation pass runs: the design-time one or the start one.
 */
namespace IxvoRia.Api.Services.Sequencing;

public enum SequenceValidationMode
{
    Design,
    Start,
}
