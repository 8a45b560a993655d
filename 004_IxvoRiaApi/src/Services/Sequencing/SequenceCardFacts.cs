using System.Text.Json;

using IxvoRia.Api.DTOs;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// What the card says about a sequence: its steps in graph order, their icons, the
/// equipment families they require and the total exposure time.
/// </summary>
public static class SequenceCardFactsReader
{
    /// <summary>What the card draws before "+n".</summary>
    public const int MaxIcons = 8;

    /// <summary>
    /// The order in which equipment families are listed. Families that no action in the
    /// graph requires do not appear.
    /// </summary>
    private static readonly string[] FamilyOrder =
        ["Mount", "Camera", "FilterWheel", "Focuser", "Guiding", "FlatPanel"];

    public static SequenceCardFacts For(SequenceDefinitionDto definition, SequenceActionRegistry actions)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(actions);

        // Start and End are markers, not steps, so they are left out of the count, the icons and
        // the equipment.
        List<SequenceItemDto> inGraphOrder = InGraphOrder(definition);
        List<SequenceItemDto> work = inGraphOrder
            .Where(i => i.ActionTypeId != "Start" && i.ActionTypeId != "End")
            .ToList();

        var icons = new List<string>();
        var families = new HashSet<string>(StringComparer.Ordinal);

        foreach (SequenceItemDto item in work)
        {
            // An action type the registry does not know still counts as a step, with an empty icon
            // and no equipment family.
            SequenceActionDescriptor? descriptor =
                actions.TryGet(item.ActionTypeId, out ISequenceAction action) ? action.Descriptor : null;

            // Only the first eight steps in graph order get an icon; with twelve steps, eight are
            // shown and HiddenSteps is 4.
            if (icons.Count < MaxIcons)
            {
                icons.Add(descriptor?.IconHint ?? "");
            }

            string? prefix = descriptor?.RequiredOperation;
            if (prefix != null)
            {
                // The family is the part of the operation before the first dot, so "Camera.Expose"
                // gives "Camera"; an operation with no dot or a leading dot adds none.
                int dot = prefix.IndexOf('.', StringComparison.Ordinal);
                if (dot > 0)
                {
                    families.Add(prefix[..dot]);
                }
            }
        }

        int step = work.Count;
        IReadOnlyList<string> shownIcons = icons;
        int hidden = Math.Max(0, work.Count - icons.Count);
        // Families are listed in FamilyOrder, not in the order met; a family outside that list is
        // never shown.
        IReadOnlyList<string> equipment = [.. FamilyOrder.Where(families.Contains)];
        double? integration = Integration(definition, work);

        return new SequenceCardFacts(step, shownIcons, hidden, equipment, integration);
    }

    /// <summary>
    /// Graph order first, from Start.
    /// </summary>
    private static List<SequenceItemDto> InGraphOrder(SequenceDefinitionDto definition)
    {
        // ToDictionary throws when two items share an Id.
        Dictionary<Guid, SequenceItemDto> byId = definition.Items.ToDictionary(i => i.Id);
        Dictionary<Guid, List<SequenceLinkDto>> linksFrom = definition.Links
            .GroupBy(l => l.FromItemId)
            .ToDictionary(g => g.Key, g => g.OrderBy(PortRank).ThenBy(l => l.FromPort, StringComparer.Ordinal).ToList());

        var ordered = new List<SequenceItemDto>();
        var seen = new HashSet<Guid>();
        SequenceItemDto? start = definition.Items.FirstOrDefault(i => i.ActionTypeId == "Start");

        if (start != null)
        {
            var stack = new Stack<Guid>();
            stack.Push(start.Id);

            while (stack.Count > 0)
            {
                Guid current = stack.Pop();
                // The seen set stops cycles and joins from visiting an item twice; a link to an
                // unknown item is skipped.
                if (!seen.Add(current) || !byId.TryGetValue(current, out SequenceItemDto? item))
                {
                    continue;
                }

                ordered.Add(item);
                if (linksFrom.TryGetValue(current, out List<SequenceLinkDto>? links))
                {
                    // Reversed, so the chain's dominant "Out" is the one followed first.
                    for (int i = links.Count - 1; i >= 0; i--)
                    {
                        stack.Push(links[i].ToItemId);
                    }
                }
            }
        }

        // What Start cannot reach still counts, in array order.
        ordered.AddRange(definition.Items.Where(i => !seen.Contains(i.Id)));

        return ordered;
    }

    private static int PortRank(SequenceLinkDto link) => link.FromPort switch
    {
        "Out" => 0,
        "Body" => 1,
        "True" => 2,
        "Done" => 3,
        _ => 4,
    };

    /// <summary>
    /// Exposure time: ExposureSeconds x Count, summed over every TakeExposure.
    /// Null when a loop is present, when an exposure time cannot be read, or when the total is zero.
    /// </summary>
    private static double? Integration(SequenceDefinitionDto definition, List<SequenceItemDto> items)
    {
        // Any Loop makes the total unknown, even one whose count is a literal.
        if (items.Any(i => i.ActionTypeId == "Loop"))
        {
            // Iterations multiply.
            return null;
        }

        Dictionary<Guid, string?> variableDefaults = definition.Variables
            .ToDictionary(v => v.Id, v => v.DefaultValueJson);

        ILookup<Guid, SequenceItemBindingDto> inputsByItem = definition.Bindings
            .Where(b => b.Direction == SequenceBindingDirection.In)
            .ToLookup(b => b.SequenceItemId);

        var seconds = 0.0;
        foreach (SequenceItemDto item in items.Where(i => i.ActionTypeId == "TakeExposure"))
        {
            double? duration = Number(inputsByItem[item.Id], "ExposureSeconds", variableDefaults);
            // A missing or unreadable Count is taken as one shot; a missing ExposureSeconds makes
            // the whole total null.
            double? count = Number(inputsByItem[item.Id], "Count", variableDefaults) ?? 1;
            if (duration is not { } shot)
            {
                return null;
            }

            seconds += shot * count.Value;
        }

        // A zero total, including a sequence with no TakeExposure at all, is reported as unknown
        // rather than 0 s.
        return seconds > 0 ? seconds : null;
    }

    ///<summary>
    /// An input that is a literal or a variable's default.
    ///</summary>
    private static double? Number(
        IEnumerable<SequenceItemBindingDto> bindings,
        string parameter,
        Dictionary<Guid, string?> variableDefaults)
    {
        SequenceItemBindingDto? binding = bindings
            .FirstOrDefault(b => string.Equals(b.ParameterName, parameter, StringComparison.Ordinal));
        if (binding is null)
        {
            return null;
        }

        // A literal wins over a variable; a variable with no default, or one not declared, gives
        // null.
        string? raw = binding.LiteralJson
            ?? (binding.VariableId is { } id && variableDefaults.TryGetValue(id, out string? d) ? d : null);

        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            JsonElement value = JsonSerializer.Deserialize<JsonElement>(raw);
            return value.ValueKind switch
            {
                JsonValueKind.Number => value.GetDouble(),
                JsonValueKind.String when double.TryParse(
                        value.GetString(), System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double n)
                    => n,
                _ => null,
            };
        }
        catch (JsonException)
        {
            // Malformed JSON counts as an unreadable value, not an error.
            return null;
        }
    }
}

/// <summary>
/// What the card says about a sequence.
/// </summary>
public sealed record SequenceCardFacts(
    int StepCount,
    IReadOnlyList<string> StepIcons,
    int HiddenSteps,
    IReadOnlyList<string> Equipment,
    double? IntegrationSeconds);
