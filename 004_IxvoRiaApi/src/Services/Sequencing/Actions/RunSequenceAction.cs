using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using IxvoRia.Api.Models.Sequencing;

namespace IxvoRia.Api.Services.Sequencing.Actions;

/// <summary>
/// Runs another sequence here, as a named group: the group's input and output wires are this
/// item's own.
///
/// The item is expanded into the nested sequence's steps when a run starts. Its parameter list
/// comes from the nested sequence its settings describe, or, on a run's stored copy, from the
/// pass-through slots written into its settings.
/// </summary>
public sealed class RunSequenceAction : ISequenceAction
{
    public const string ActionTypeId = "RunSequence";

    public SequenceActionDescriptor Descriptor { get; } = new(
        ActionTypeId,
        Category: "Control Flow",
        DisplayName: "Sequence",
        IconHint: "workflow",
        Description:
            "Runs another sequence here. Its inputs and outputs become this item's, and its steps run as part of this run.",
        Parameters: [],
        OutPorts: SequencePorts.Single,
        RestartPolicy: RestartPolicy.Rerun);

    /// <summary>
    /// The parameters this item exposes. Pass-through slots, when present, each become an input
    /// and an output of the same name; otherwise the nested sequence's inputs and outputs are used.
    /// </summary>
    public IReadOnlyList<SequenceParameterDescriptor> ResolveParameters(string? configJson)
    {
        // Settings that are missing or are not valid JSON give no parameters, rather than an
        // error.
        var config = Read(configJson);
        if (config is null)
        {
            return [];
        }

        var passThrough = config.PassThrough;
        // A run's stored copy is resolved from its pass-through slots alone; each slot becomes an
        // optional input and an output with the same name and type, and any nested inputs or
        // outputs are ignored.
        if (passThrough is { Count: > 0 })
        {
            var frozen = new List<SequenceParameterDescriptor>();
            frozen.AddRange(passThrough.Select(slot => new SequenceParameterDescriptor(
                slot.Name, ParameterDirection.In, slot.Type, Required: false)));
            frozen.AddRange(passThrough.Select(slot => new SequenceParameterDescriptor(
                slot.Name, ParameterDirection.Out, slot.Type, Required: false)));
            return frozen;
        }

        var parameters = new List<SequenceParameterDescriptor>();
        // Only the nested sequence's inputs keep their Required flag; outputs are always optional.
        parameters.AddRange((config.Inputs ?? []).Select(slot => new SequenceParameterDescriptor(
            slot.Name, ParameterDirection.In, slot.Type,
            Required: slot.Required, Description: slot.Description)));
        parameters.AddRange((config.Outputs ?? []).Select(slot => new SequenceParameterDescriptor(
            slot.Name, ParameterDirection.Out, slot.Type,
            Required: false, Description: slot.Description)));
        return parameters;
    }

    public Task<ActionValidationResult> ValidateAsync(SequenceActionDesignContext ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var config = Read(ctx.ConfigJson);

        // A run copy with pass-through slots has already been resolved.
        if (config?.PassThrough is { Count: > 0 })
        {
            return Task.FromResult(ActionValidationResult.Ok);
        }

        var sequenceId = config?.SequenceId;
        // An empty Guid is treated the same as no choice, so a default-initialised id never counts
        // as a selection.
        if (sequenceId is null || sequenceId == Guid.Empty)
        {
            return Task.FromResult(ActionValidationResult.Error(
                "no-sequence-chosen",
                "This item has no sequence to run yet. Open it and choose one."));
        }

        return Task.FromResult(ActionValidationResult.Ok);
    }

    /// <summary>
    /// Passes each pass-through input on as the output of the same name. A run copy without
    /// pass-through slots means the nested sequence was never spliced in, so the action fails
    /// rather than quietly running nothing.
    /// </summary>
    public Task<SequenceActionResult> ExecuteAsync(SequenceActionContext ctx, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        var config = Read(ctx.ConfigJson);
        // If the run copy has no pass-through slots, the item was never expanded, and running
        // nothing would silently drop the nested steps.
        if (config?.PassThrough is not { Count: > 0 })
        {
            throw new InvalidOperationException(
                "This run's stored copy of the sequence still contains an unexpanded 'Sequence' item, " +
                "so the nested sequence was never spliced in. Start the run again.");
        }

        var result = new Dictionary<string, SequenceValue>(StringComparer.Ordinal);
        foreach (var slot in config.PassThrough)
        {
            // An input that is not wired is skipped, so its output is left unset instead of
            // carrying an empty value.
            if (ctx.TryGetInput(slot.Name, out var value))
            {
                result[slot.Name] = value;
            }
        }
        return Task.FromResult(new SequenceActionResult(result));
    }

    /// <summary>
    /// Reads this item's settings; null when they are missing or are not valid JSON.
    /// </summary>
    public static Config? Read(string? configJson)
    {
        // Whitespace-only settings count as missing, so deserialisation is never attempted on
        // them.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }
        try
        {
            return JsonSerializer.Deserialize<Config>(configJson, SequenceValueTypeRegistry.JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static string PassThroughConfig(IEnumerable<Slot> slots)
    {
        // Only PassThrough is written, so a run copy loses SequenceId and the nested slot lists,
        // and ResolveParameters and ValidateAsync take the pass-through path for it.
        var config = new Config { PassThrough = [.. slots] };
        return JsonSerializer.Serialize(config, SequenceValueTypeRegistry.JsonOptions);
    }

    public sealed record Config
    {
        /// <summary>Which stored sequence this item runs.</summary>
        [JsonPropertyName("sequenceId")]
        public Guid? SequenceId { get; init; }

        /// <summary>Carried for display.</summary>
        [JsonPropertyName("sequenceName")]
        public string? SequenceName { get; init; }

        /// <summary>The nested sequence's own input parameters.</summary>
        [JsonPropertyName("inputs")]
        public IReadOnlyList<Slot>? Inputs { get; init; }

        /// <summary>The nested sequence's own output parameters.</summary>
        [JsonPropertyName("outputs")]
        public IReadOnlyList<Slot>? Outputs { get; init; }

        /// <summary>Set on a run's stored copy; null otherwise.</summary>
        [JsonPropertyName("passThrough")]
        public IReadOnlyList<Slot>? PassThrough { get; init; }
    }

    public sealed record Slot(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("type")] string Type,
        [property: JsonPropertyName("required")] bool Required = false,
        [property: JsonPropertyName("description")] string? Description = null);
}
