namespace IxvoRia.Analysis;

/// <summary>
/// Thrown when frame analysis fails.
/// </summary>
public class FrameAnalysisException : Exception
{
    /// <summary>
    /// Only a message is kept; no inner exception is attached here.
    /// </summary>
    public FrameAnalysisException(string message) : base(message) { }
}
