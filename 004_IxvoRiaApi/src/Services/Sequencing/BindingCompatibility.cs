namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Whether a value is acceptable for a parameter, and if not, why.
/// </summary>
public readonly record struct BindingCheckResult(bool Ok, string? Error)
{
    public static BindingCheckResult Compatible { get; } = new(true, null);
    public static BindingCheckResult Incompatible(string error) => new(false, error);
}

/// <summary>
/// What one parameter type and direction accept.
/// </summary>
public static class BindingCompatibility
{
    /// <summary>
    /// Whether a value of <paramref name="variableType"/> can be bound as the given parameter.
    ///
    /// The variable's declared type must equal the parameter's, with one exception — an In parameter of type
    /// <c>Double</c> accepts an <c>Int</c> variable. Any other direction requires an exact match.
    /// </summary>
    public static BindingCheckResult Check(string parameterType, ParameterDirection direction, string variableType)
    {
        // Ordinal and case-sensitive: "double" does not match "Double".
        if (string.Equals(parameterType, variableType, StringComparison.Ordinal))
        {
            return BindingCheckResult.Compatible;
        }

        // Only the In direction widens Int to Double; an Out Double cannot fill an Int variable,
        // since written values could lose their fraction.
        if (direction == ParameterDirection.In && parameterType == "Double" && variableType == "Int")
        {
            return BindingCheckResult.Compatible;
        }

        // Every non-In direction gets the Out wording, whatever the direction actually is.
        return direction != ParameterDirection.In
            ? BindingCheckResult.Incompatible($"An Out parameter of type '{parameterType}' cannot be written to a variable of type '{variableType}' — Out bindings require an exact type match.")
            : BindingCheckResult.Incompatible($"A variable of type '{variableType}' cannot be bound to an In parameter of type '{parameterType}'.");
    }

    /// <summary>
    /// Whether a literal's JSON can supply a value of <paramref name="parameterType"/> — decidable without a variable
    /// because the literal is parsed against the parameter's own type.
    /// </summary>
    public static BindingCheckResult CheckLiteral(string parameterType, string literalJson, SequenceValueTypeRegistry registry)
    {
        // The parsed value is discarded; only whether it parses matters, and problem is assumed
        // set whenever parsing fails.
        if (!SequenceValue.TryParse(parameterType, literalJson, registry, out _, out var problem))
        {
            return BindingCheckResult.Incompatible(problem!);
        }

        return BindingCheckResult.Compatible;
    }
}
