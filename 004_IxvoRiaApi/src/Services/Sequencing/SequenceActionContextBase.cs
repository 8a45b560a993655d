using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// State common to action execution, save-time design and recovery.
/// </summary>
public abstract class SequenceActionContextBase
{
    /// <summary>The item's configuration as the user wrote it.</summary>
    public string ConfigJson { get; init; }

    /// <summary>The value-family dispatcher.</summary>
    public required SequenceValueTypeRegistry Types { get; init; }

    /// <summary>Reads the item's configuration, or throws when it is malformed.</summary>
    public T GetConfig<T>() where T : class
    {
        // The message from TryGetConfig is rethrown as is, so the user sees the same text at run
        // and save time.
        if (!TryGetConfig<T>(out var config, out var error))
        {
            throw new InvalidOperationException(error);
        }

        return config;
    }

    /// <summary>
    /// Reads the item's configuration without throwing — a malformed configuration is expected at save time
    /// (bad user input), and the recovery path would rather report "unknown" than crash.
    /// </summary>
    public bool TryGetConfig<T>(out T config, out string error) where T : class
    {
        config = null;
        error = null;
        // Empty or whitespace config reports success with a null config, so callers of GetConfig
        // must handle null.
        if (string.IsNullOrWhiteSpace(ConfigJson))
        {
            return true; // a fresh action's configuration is legitimately empty until the user fills it in
        }

        try
        {
            // Only JsonException is caught; other failures still propagate out of the Try method.
            config = JsonSerializer.Deserialize<T>(ConfigJson, SequenceValueTypeRegistry.JsonOptions);
            return true;
        }
        catch (JsonException exception)
        {
            error = $"This item's settings could not be read: {exception.Message}";
            return false;
        }
    }
}
