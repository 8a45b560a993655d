using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// The <c>Enabled</c> parameter every equipment item that can be skipped carries, and the one
/// place that decides what it means when it cannot be read.
/// </summary>
internal static class ConditionalEquipmentAction
{
    public const string EnabledParameter = "Enabled";

    public static SequenceParameterDescriptor Enabled(string description)
        => new(EnabledParameter, ParameterDirection.In, "Bool", false,
            "true", description);

    /// <summary>
    /// Defaults to <b>enabled</b> when the parameter is not given.
    /// </summary>
    public static bool IsEnabled(SequenceActionContext ctx)
        => !ctx.TryGetInput(EnabledParameter, out SequenceValue value) || value.AsBool();
}
