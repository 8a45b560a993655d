using System.Text.Json;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Stores a value under a new name so later items can read it.
///
/// The item carries one type, chosen in its configuration. At run time it takes
/// whatever is wired into <c>Value</c>, checks it against that type, and passes
/// it on through <c>Result</c>, so connecting the result to a variable puts the
/// value under that name.
/// </summary>
public sealed class SetVariableAction : ISequenceAction
{
    /// <summary>Registry id for this action.</summary>
    public const string ActionTypeId = "SetVariable";

    /// <summary>The value to store.</summary>
    public const string ValueParameter = "Value";

    /// <summary>The value, handed on to be bound to a variable.</summary>
    public const string ResultParameter = "Result";

    /// <summary>Used until the designer has picked something else.</summary>
    public const string DefaultType = SequenceValueTypes.Double;

    /// <summary>
    /// Kept to check configured type names during validation.
    /// </summary>
    private readonly SequenceValueTypeRegistry _types;
    private readonly IReadOnlyList<string> _knownTypes;

    public SetVariableAction(SequenceValueTypeRegistry types)
    {
        _types = types;

        // Built-in types come first, then those the registry adds, and that order is the list
        // shown to the designer.
        var known = new List<string>();
        known.AddRange(SequenceValueTypes.All);

        known.AddRange(types.GetFieldSchemas().Select(t => t.Name));
        _knownTypes = [.. known];

        Descriptor = new SequenceActionDescriptor(
            TypeId: ActionTypeId,
            Category: "Utility",
            DisplayName: "Set Variable",
            IconHint: "variable",
            Description: "Stores a value so later items can read it. Choose the type " +
                "the node carries.",
            Parameters: ParametersFor(DefaultType),
            ConfigSchemaJson: new SequenceConfigSchema(
            [
                new SequenceFieldSchema(
                    Name: "type",
                    Type: SequenceValueTypes.String,
                    AllowedValues: _knownTypes,
                    Description: "The type of value this node carries.")
            ]).ToJson());
    }

    /// <inheritdoc />
    public SequenceActionDescriptor Descriptor { get; }

    public sealed record Config(string Type);

    /// <inheritdoc />
    public IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string configJson)
        => ParametersFor(ReadType(configJson) ?? DefaultType);

    /// <inheritdoc />
    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        // A config that cannot be read is reported as an error instead of quietly falling back to
        // the default type.
        if (!ctx.TryGetConfig<Config>(out var config, out var error))
            return Task.FromResult(ActionValidationResult.Error("invalid-config", error!));

        var type = config?.Type;

        // A blank type passes, because execution then uses the default type.
        if (!string.IsNullOrWhiteSpace(type) && !_types.IsKnownType(type))
        {
            return Task.FromResult(ActionValidationResult.Error(
                "unknown-type",
                $"'{type}' is not a value type this version of IxvoRia knows. " +
                $"Choose one of: {string.Join(", ", _knownTypes)}."));
        }

        return Task.FromResult(ActionValidationResult.Ok);
    }

    /// <inheritdoc />
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        // A missing, blank or unreadable config falls back to Double, the same choice
        // ResolveParameters makes, so design and run agree on the type.
        var type = ReadType(ctx.ConfigJson) ?? DefaultType;
        var value = ctx.RequireInput(ValueParameter);

        // The designer keeps the node typed, so this should always fit — but a
        // sequence saved in an older shape, failed migration, or hand-edited is
        // exactly the case that must not carry a mismatch into the rest of the
        // run looking like a real value.
        if (!SequenceValue.TryCreate(type, value.Json, ctx.Types, out var created, out var error))
        {
            // Fails the item instead of passing on a value whose type differs from what the node
            // declares.
            throw new InvalidOperationException(
                $"This Set Variable item is configured for {type}, but the value it " +
                $"was given does not fit: {error}");
        }

        IReadOnlyDictionary<string, SequenceValue> outputs =
            new Dictionary<string, SequenceValue>(StringComparer.Ordinal)
            {
                [ResultParameter] = created
            };

        return Task.FromResult(new SequenceActionResult(outputs));
    }

    /// <summary>
    /// Input and output always share one type, so the value passes through unchanged in kind.
    /// </summary>
    private static IReadOnlyList<SequenceParameterDescriptor> ParametersFor(string type) =>
    [
        new SequenceParameterDescriptor(
            Name: ValueParameter,
            Direction: ParameterDirection.In,
            Type: type,
            Required: true,
            Description: "The value to store."),
        new SequenceParameterDescriptor(
            Name: ResultParameter,
            Direction: ParameterDirection.Out,
            Type: type,
            Required: false,
            Description: "The stored value — bind it to the variable you want written.")
    ];

    /// <summary>
    /// Returns null rather than throwing for empty or malformed JSON so each caller can apply its
    /// own default.
    /// </summary>
    private static string? ReadType(string configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson)) return null;

        try
        {
            var parsed = JsonSerializer.Deserialize<Config>(
                configJson,
                SequenceValueTypeRegistry.JsonOptions);

            // A type that is present but blank counts as unset, the same as a missing one.
            return string.IsNullOrWhiteSpace(parsed?.Type) ? null : parsed.Type;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
