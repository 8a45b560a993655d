namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// The rule a variable name follows. Scripts find variables by name (<c>SequenceInput.Name</c> in
/// JavaScript, <c>inputs["Name"]</c> in Python) and expansion renames clashes as <c>Name_2</c>, so a
/// name is a plain identifier: a letter or underscore, then letters, digits or underscores.
/// </summary>
public static class SequenceVariableNames
{
    /// <summary>The longest name the Variables table stores.</summary>
    public const int MaxLength = 100;

    /// <summary>Why <paramref name="name"/> cannot name a variable, or null when it can.</summary>
    public static string? Explain(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return "Every variable needs a name.";
        if (name.Length > MaxLength)
            return $"The variable name '{name[..20]}…' is longer than {MaxLength} characters.";
        if (!(char.IsAsciiLetter(name[0]) || name[0] == '_'))
            return $"The variable name '{name}' must start with a letter or an underscore.";
        foreach (var c in name)
        {
            if (!(char.IsAsciiLetterOrDigit(c) || c == '_'))
                return $"The variable name '{name}' may only contain letters, digits and underscores ('{c}' is not allowed), so scripts can refer to it.";
        }
        return null;
    }
}
