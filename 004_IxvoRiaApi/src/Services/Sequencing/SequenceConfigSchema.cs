using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// An action's settings descriptor — what the configuration UI renders. The UI builds its form from
/// whatever fields this carries; an empty <see cref="Fields"/> list is a config-less action.
/// </summary>
public sealed record SequenceConfigSchema(IReadOnlyList<SequenceFieldSchema> Fields)
{
    /// <inheritdoc cref="SequenceConfigSchema(IReadOnlyList{SequenceFieldSchema})"/>
    public SequenceConfigSchema(params SequenceFieldSchema[] fields) : this((IReadOnlyList<SequenceFieldSchema>)fields)
    {
    }

    /// <summary>Wire form, using the sequencing JSON options.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, SequenceValueTypeRegistry.JsonOptions);
}
