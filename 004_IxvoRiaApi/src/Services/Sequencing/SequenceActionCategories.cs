namespace IxvoRia.Api.Services.Sequencing;

/// <summary>The palette groups actions are filed under.</summary>
public static class SequenceActionCategories
{
    public const string ControlFlow = "Control Flow";
    public const string Camera = "Camera";
}
