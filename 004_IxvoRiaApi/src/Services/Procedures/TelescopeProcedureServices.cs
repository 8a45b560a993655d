/*
 * Bundles an optional polar alignment check store with a clock for procedure steps.
 */
namespace IxvoRia.Api.Services.Procedures;

public sealed record TelescopeProcedureServices(
    IPolarAlignmentCheckStore? PolarAlignment,
    TimeProvider Clock)
{
    public static TelescopeProcedureServices None { get; } = new(PolarAlignment: null, System.TimeProvider.System);
}
