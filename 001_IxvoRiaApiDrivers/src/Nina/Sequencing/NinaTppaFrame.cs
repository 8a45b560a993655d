namespace IxvoRia.Api.Drivers.Nina.Sequencing;

/// <summary>One message read from NINA's polar alignment channel.</summary>
internal abstract record NinaTppaFrame
{
    /// <summary>A plain text answer, such as the stop's acknowledgement.</summary>
    internal sealed record Acknowledged(string Text) : NinaTppaFrame;

    /// <summary>A status the procedure reports while it runs.</summary>
    internal sealed record Progress(string Status) : NinaTppaFrame;

    /// <summary>The error the procedure measured, in degrees.</summary>
    internal sealed record Error(double AzimuthDegrees, double AltitudeDegrees, double TotalDegrees) : NinaTppaFrame;

    /// <summary>A failure the plugin reported.</summary>
    internal sealed record Failed(string Reason) : NinaTppaFrame;
}
