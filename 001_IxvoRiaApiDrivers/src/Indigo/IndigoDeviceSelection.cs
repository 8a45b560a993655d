using System.Text.Json;
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Drivers.Indigo;

/// <summary>
/// Which INDIGO server device IxvoRia should drive for each part of the rig.
///
/// This record is the per-telescope override of automatic discovery. Each role's value is the
/// exact server device name the operator chose; an empty value leaves that role to automatic
/// discovery.
/// </summary>
public sealed record IndigoDeviceSelection(
    string? Camera = null,
    string? Mount = null,
    string? FilterWheel = null,
    string? Focuser = null,
    string? Guider = null,
    string? GuideCamera = null,
    string? ImagerAgent = null,
    string? GuiderAgent = null,
    string? MountAgent = null,
    string? AstrometryAgent = null)
{
    /// <summary>The pinned device name for a role, or <c>null</c> when that role is automatic.</summary>
    public string? For(IndigoRole role) => role switch
    {
        IndigoRole.Camera => Camera,
        IndigoRole.Mount => Mount,
        IndigoRole.FilterWheel => FilterWheel,
        IndigoRole.Focuser => Focuser,
        IndigoRole.Guider => Guider,
        IndigoRole.GuideCamera => GuideCamera,
        IndigoRole.ImagerAgent => ImagerAgent,
        IndigoRole.GuiderAgent => GuiderAgent,
        IndigoRole.MountAgent => MountAgent,
        IndigoRole.AstrometryAgent => AstrometryAgent,
        _ => null,
    };

    /// <summary>True when every role is automatic — nothing has been pinned.</summary>
    public bool IsEmpty => Enum.GetValues<IndigoRole>().All(r => string.IsNullOrWhiteSpace(For(r)));

    /// <summary>
    /// The JSON stored on the telescope, or <c>null</c> when nothing is pinned.
    ///
    /// Stored as <c>null</c> rather than an object of empty strings, so "defer to discovery" has a
    /// single representation.
    /// </summary>
    public string? ToJson() => IsEmpty ? null : JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>A selection with every role left to automatic discovery.</summary>
    public static IndigoDeviceSelection Automatic { get; } = new();

    /// <summary>Parses the stored JSON. Never throws — a corrupt value degrades to <c>null</c>.</summary>
    public static IndigoDeviceSelection? FromJson(string? json)
    {
        // Blank or whitespace-only input means nothing was ever stored, so it is treated the same
        // as an empty selection and every role is left to discovery.
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // The JSON literal "null" also deserializes to null here, which callers receive
            // exactly like a missing or corrupt value.
            return JsonSerializer.Deserialize<IndigoDeviceSelection>(json, JsonOptions);
        }
        catch (JsonException)
        {
            // A bad column must not stop a telescope from connecting; every role falls back to discovery.
            return null;
        }
    }

    /// <summary>
    /// Omitting null roles keeps the stored JSON limited to pinned roles. Deserializing a missing
    /// property leaves that role at its null default.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
