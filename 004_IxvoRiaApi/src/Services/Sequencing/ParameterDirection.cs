namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Whether an action parameter is read by the step (<see cref="In"/>) or written by it
/// (<see cref="Out"/>).
/// </summary>
public enum ParameterDirection
{
    In,
    Out,
}
