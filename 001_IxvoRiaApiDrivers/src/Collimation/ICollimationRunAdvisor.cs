namespace IxvoRia.Api.Drivers.Collimation;

/// <summary>
/// One run's advisor: turns each measurement into the next instruction.
/// </summary>
public interface ICollimationRunAdvisor
{
    /// <summary>
    /// Called once per measurement in arrival order, because the run state accumulates between
    /// calls.
    /// </summary>
    CollimationInstruction Advise(CollimationMeasurement measurement);
}

public enum MoveDirection
{
    North,
    South,
    East,
    West,
}
