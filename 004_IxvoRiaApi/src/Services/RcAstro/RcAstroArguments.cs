/*
 * Turns validated option values into a command-line token list for one automation, and evaluates
 * the small boolean expressions that decide whether an option is sent. Build takes schema defaults
 * and lets caller values replace them, with each caller value validated first. A chosen mode then
 * overrides the values it pins. A name-to-truthiness map is built from the merged values, and each
 * parameter's visibleIf/disabledIf expression is checked against it. Evaluate tokenizes an
 * expression and runs a recursive-descent parser (ParseOr → ParseAnd → ParseUnary → ParsePrimary)
 * that shares a cursor in Vm, and any malformed expression yields false.
 */
using System.Globalization;
using System.Text.Json;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// Builds the argument list for an automation from validated option values and an optional mode.
/// A mode's flag comes first and the parameters it pins are left out of the list; each other value
/// is formatted with the invariant culture.
/// </summary>
public static class RcAstroArguments
{
    /// <summary>
    /// Parser cursor shared by the Parse* methods: Position only moves forward as each token is
    /// consumed.
    /// </summary>
    private sealed class Vm
    {
        public int Position { get; set; }

        public required List<string> Tokens { get; init; }

        public required IReadOnlyDictionary<string, bool> State { get; init; }
    }

    public static IReadOnlyList<string> Build(
        RcAstroSchema schema,
        IReadOnlyDictionary<string, JsonElement>? values,
        string? mode)
    {
        // Two schema parameters with the same name make ToDictionary throw here.
        var parameters = schema.Parameters.ToDictionary(p => p.Name, StringComparer.Ordinal);
        var effective = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var p in schema.Parameters)
        {
            // Defaults are seeded first so that supplied values overwrite them; defaults
            // themselves are never passed through Validate.
            if (p.Default is { } d) effective[p.Name] = d;
        }

        // A null values map means only defaults and mode pins take part.
        foreach (var (name, value) in values ?? new Dictionary<string, JsonElement>())
        {
            if (!parameters.TryGetValue(name, out var p))
            {
                throw new InvalidOperationException(
                    $"{schema.Name} has no option '{name}' in the installed version. Reload the page to see its current options.");
            }
            // Validation runs before the value is stored, so one bad value aborts the whole build.
            Validate(schema, p, value);
            effective[name] = value;
        }

        var set = new List<string>();
        var pinned = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(mode))
        {
            // Mode names match exactly, case-sensitively.
            var chosen = schema.Modes.FirstOrDefault(m => m.Name == mode)
                ?? throw new InvalidOperationException(
                    $"{schema.Name} has no mode '{mode}' in the installed version. Reload the page to see its current options.");
            foreach (var pin in chosen.Pins)
            {
                // Pins overwrite both defaults and supplied values and are not validated.
                effective[pin.Key] = pin.Value;
                pinned.Add(pin.Key);
            }
            // The mode flag is always the first token, ahead of every parameter token.
            set.Add(chosen.Flag);
        }

        // Built after pins are applied, so conditions see pinned values; a parameter with no
        // effective value counts as false.
        var state = schema.Parameters
            .ToDictionary(p => p.Name, p => effective.TryGetValue(p.Name, out var v) && Truthy(v), StringComparer.Ordinal);

        foreach (var p in schema.Parameters)
        {
            // Pinned parameters are left to the mode flag, and flagless or GUI-only parameters
            // never produce tokens.
            if (pinned.Contains(p.Name) || string.IsNullOrEmpty(p.Flag) || p.GuiOnly) continue;
            // A disabledIf that fails to parse evaluates false and so never disables, while a
            // malformed visibleIf hides its option.
            if (!string.IsNullOrEmpty(p.DisabledIf) && Evaluate(p.DisabledIf, state)) continue;
            if (!string.IsNullOrEmpty(p.VisibleIf) && !Evaluate(p.VisibleIf, state)) continue;
            // A parameter with neither a default nor a supplied value emits nothing.
            if (effective.TryGetValue(p.Name, out var value)) set.AddRange(Format(p, value));
        }

        return set;
    }

    public static bool Evaluate(string expression, IReadOnlyDictionary<string, bool> state)
    {
        // Blank expressions count as satisfied.
        if (string.IsNullOrWhiteSpace(expression)) return true;
        var tokens = Tokenize(expression);
        if (tokens is null) return false;
        var vm = new Vm { Tokens = tokens, State = state };
        try
        {
            var result = ParseOr(vm);
            // Trailing unparsed tokens make the result false: for "a b", parsing stops at b with
            // Position 1 of 2.
            return vm.Position == tokens.Count && result;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // `&&` binds tighter than `||`; `!` binds tighter than either.
    private static bool ParseOr(Vm vm)
    {
        var left = ParseAnd(vm);
        while (vm.Position < vm.Tokens.Count && vm.Tokens[vm.Position] == "||")
        {
            vm.Position++;
            // Non-short-circuit |= so the right operand is still parsed and the cursor moves past
            // it.
            left |= ParseAnd(vm);
        }
        return left;
    }

    private static bool ParseAnd(Vm vm)
    {
        var left = ParseUnary(vm);
        while (vm.Position < vm.Tokens.Count && vm.Tokens[vm.Position] == "&&")
        {
            vm.Position++;
            // Same as in ParseOr: &= keeps parsing the right operand even when left is already
            // false.
            left &= ParseUnary(vm);
        }
        return left;
    }

    private static bool ParseUnary(Vm vm)
    {
        if (vm.Position < vm.Tokens.Count && vm.Tokens[vm.Position] == "!")
        {
            vm.Position++;
            // Recursing lets negations stack, so "!!a" equals a.
            return !ParseUnary(vm);
        }
        return ParsePrimary(vm);
    }

    private static bool ParsePrimary(Vm vm)
    {
        if (vm.Position >= vm.Tokens.Count) throw new FormatException();
        var token = vm.Tokens[vm.Position++];
        if (token == "(")
        {
            var value = ParseOr(vm);
            // A missing ")" throws, which Evaluate turns into false.
            if (vm.Position >= vm.Tokens.Count || vm.Tokens[vm.Position++] != ")") throw new FormatException();
            return value;
        }
        // An operator in operand position is a syntax error.
        if (token == ")" || token == "!" || token == "&&" || token == "||") throw new FormatException();
        // Unknown names read as false, not as errors: with state {a: true}, "a && !b" is true.
        return vm.State.TryGetValue(token, out var known) && known;
    }

    private static List<string>? Tokenize(string expression)
    {
        var tokens = new List<string>();
        var i = 0;
        while (i < expression.Length)
        {
            var c = expression[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '!' || c == '(' || c == ')') { tokens.Add(c.ToString()); i++; continue; }
            // A lone & or | falls through to the final return null, so "a & b" evaluates false.
            if ((c == '&' || c == '|') && i + 1 < expression.Length && expression[i + 1] == c)
            {
                tokens.Add(new string(c, 2));
                i += 2;
                continue;
            }
            // Identifiers start with an ASCII letter or underscore, so a name starting with a
            // digit fails tokenizing.
            if (char.IsAsciiLetter(c) || c == '_')
            {
                var start = i;
                while (i < expression.Length && (char.IsAsciiLetterOrDigit(expression[i]) || expression[i] == '_')) i++;
                tokens.Add(expression.Substring(start, i - start));
                continue;
            }
            return null;
        }
        return tokens;
    }

    /// <summary>
    /// JSON true, nonzero numbers and non-empty strings are truthy; the string "0" is true, while
    /// false, 0, null, arrays and objects are false.
    /// </summary>
    private static bool Truthy(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => value.TryGetDouble(out var n) && n != 0,
        JsonValueKind.String => !string.IsNullOrEmpty(value.GetString()),
        _ => false,
    };

    /// <summary>
    /// Only "bool" and "enum" are special-cased; every other type, including "int", must be a
    /// finite number.
    /// </summary>
    private static void Validate(RcAstroSchema schema, RcAstroParameter parameter, JsonElement value)
    {
        if (parameter.Type == "bool")
        {
            if (value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
            {
                throw new InvalidOperationException($"{schema.Name}: '{parameter.Label}' is a switch and takes on or off.");
            }
            return;
        }

        if (parameter.Type == "enum")
        {
            // Enum values are only checked as non-blank strings that do not start with '-'.
            if (value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) ||
                value.GetString()!.StartsWith('-'))
            {
                throw new InvalidOperationException($"{schema.Name}: '{parameter.Label}' takes one of its listed choices.");
            }
            return;
        }

        // Fractional input is accepted for "int" here and rounded later in Format.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number) || !double.IsFinite(number))
        {
            throw new InvalidOperationException($"{schema.Name}: '{parameter.Label}' takes a number.");
        }
        // Each bound is checked only if present; string.Create with the invariant culture keeps
        // numbers in the message formatted with '.'.
        if ((parameter.Min is { } min && number < min) || (parameter.Max is { } max && number > max))
        {
            throw new InvalidOperationException(string.Create(
                CultureInfo.InvariantCulture,
                $"{schema.Name}: '{parameter.Label}' must be between {parameter.Min} and {parameter.Max} (it was {number})."));
        }
    }

    /// <summary>
    /// Yields tokens lazily; a value whose JSON kind does not fit the type yields no tokens at all,
    /// not even the flag.
    /// </summary>
    private static IEnumerable<string> Format(RcAstroParameter parameter, JsonElement value)
    {
        // Build skips empty flags before calling here, so the flag is set.
        var flag = parameter.Flag!;
        switch (parameter.Type)
        {
            case "bool":
                // True gives the bare flag; any other value, even a non-boolean pin, gives
                // "flag=false" as a single token.
                yield return value.ValueKind == JsonValueKind.True ? flag : flag + "=false";
                break;
            case "int":
                if (Number(value) is not { } i) yield break;
                yield return flag;
                // Rounds half away from zero: 2.5 → "3", -2.5 → "-3".
                yield return Math.Round(i, MidpointRounding.AwayFromZero).ToString("0", CultureInfo.InvariantCulture);
                break;
            case "enum":
                if (value.ValueKind != JsonValueKind.String) yield break;
                yield return flag;
                yield return value.GetString()!;
                break;
            default:
                if (Number(value) is not { } f) yield break;
                yield return flag;
                // Fixed-point with Precision decimals: 1.5 at Precision 2 → "1.50".
                yield return f.ToString("F" + parameter.Precision, CultureInfo.InvariantCulture);
                break;
        }
    }

    private static double? Number(JsonElement value) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var n) ? n : null;
}
