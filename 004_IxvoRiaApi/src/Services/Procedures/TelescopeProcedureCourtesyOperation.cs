/*
 * Holds a described, named async action that runs against an ICapabilityAccessor.
 */
using IxvoRia.Api.Services.Sequencing;

namespace IxvoRia.Api.Services.Procedures;

public sealed record TelescopeProcedureCourtesyOperation(
    string Description,
    string Operation,
    Func<ICapabilityAccessor, CancellationToken, Task> ExecuteAsync);
