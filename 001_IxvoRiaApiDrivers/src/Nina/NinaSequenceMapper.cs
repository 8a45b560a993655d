using System.Text.Json;
using IxvoRia.Api.Services;

namespace IxvoRia.Api.Drivers.Nina;

/// <summary>
/// Reads NINA's own sequence out of its Advanced API, for the dashboard's AUTORUN card.
/// </summary>
/// <remarks>
/// <para>
/// NINA keeps a status on every node in its sequence tree, and the nodes it is executing
/// carry RUNNING. The deepest RUNNING node is taken as the item being executed right now.
/// </para>
/// <para>
/// Nothing here depends on a container's <c>.Name</c>, which the user is free to rename.
/// </para>
/// </remarks>
public static class NinaSequenceMapper
{
    private const string Running = "RUNNING";

    /// <summary>
    /// Maps the Advanced API's <c>sequence/json</c> tree to a dashboard snapshot.
    /// </summary>
    /// <param name="tree">The parsed response body.</param>
    /// <param name="isRunning">
    /// Whether the sequencer reports itself as running. A paused sequencer keeps its items
    /// flagged RUNNING, so the snapshot is reported as not running whenever this is false;
    /// the card still renders because the items are still known.
    /// </param>
    /// <remarks>
    /// Returns null when the tree is neither an object nor an array, or when nothing in it is
    /// running and the sequencer does not report itself running, so the card keeps its
    /// placeholder instead of rendering an empty plan.
    /// </remarks>
    public static AutorunSnapshot? Map(JsonElement tree, bool isRunning)
    {
        // Anything other than an object or array (a string, number or null body) has no nodes to
        // search, so there is nothing to report.
        if (tree.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            return null;

        // Depth starts at zero for the root; a RUNNING root is still a candidate, but any RUNNING
        // descendant outranks it.
        var inProgress = FindDeepestRunning(tree, depth: 0);
        if (inProgress is null && isRunning)
        {
            // The sequencer reports it is running but nothing in the tree is flagged —
            // possible in the split between a run starting and its first item being
            // flagged. NINA acknowledged the kick, so paint the plan rather than waiting.
            return new AutorunSnapshot(
                IsRunning: true,
                Mode: "plan",
                FrameType: "light",
                TargetName: null,
                SequenceCurrent: 0,
                SequenceTotal: 0,
                FrameCurrent: 0,
                FrameTotal: 0,
                PlanCurrent: 0,
                PlanTotal: 0,
                LastEventState: "frame_start");
        }

        // Nothing is flagged and the sequencer is not running: null keeps the card on its
        // placeholder rather than showing an empty plan.
        if (inProgress is null)
            return null;

        var item = inProgress.Value.Element;
        var target = FindTargetName(tree);
        // Progress comes from the deepest running node, while the target comes from a separate
        // document-order search, so they can sit on different branches.
        var (completed, total) = ReadProgress(item);

        // NINA's image-type label, lowercased to match the vocabulary the dashboard expects
        // (light / dark / flat / bias). An unknown label falls through unchanged.
        var kind = ReadString(item, "ImageType")?.ToLowerInvariant() ?? "light";

        // Sub and dither counters are not read from the tree and stay zero; only exposure
        // progress, kind and target vary.
        return new AutorunSnapshot(
            IsRunning: isRunning,
            Mode: "plan",
            FrameType: kind,
            TargetName: target,
            SequenceCurrent: 0,
            SequenceTotal: 0,
            FrameCurrent: completed,
            FrameTotal: total,
            PlanCurrent: 0,
            PlanTotal: 0,
            LastEventState: "frame_start");
    }

    /// <summary>
    /// The deepest RUNNING node in the tree — taken as the item NINA is executing right now.
    /// Among nodes at the same depth the first one found is kept. Progress and the image
    /// type label are read from this node.
    /// </summary>
    private static Found? FindDeepestRunning(JsonElement node, int depth)
    {
        Found? best = null;
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                // The node itself counts at the current depth before its children are searched, so
                // a running child always replaces a running parent.
                if (IsRunning(node)) best = new Found(node, depth);
                foreach (var property in node.EnumerateObject())
                {
                    // Only objects and arrays can hold nodes; strings and numbers are skipped
                    // instead of recursing into a branch that returns null.
                    if (property.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                        continue;
                    // A strict greater-than keeps the first node found when depths tie, so the
                    // earlier sibling wins.
                    if (FindDeepestRunning(property.Value, depth + 1) is { } found
                        && (best is null || found.Depth > best.Value.Depth))
                        best = found;
                }
                return best;

            case JsonValueKind.Array:
                foreach (var element in node.EnumerateArray())
                {
                    // Array elements sit one level deeper than the array, the same as object
                    // properties, so both kinds of container add to the depth alike.
                    if (FindDeepestRunning(element, depth + 1) is { } found
                        && (best is null || found.Depth > best.Value.Depth))
                        best = found;
                }
                return best;

            default:
                return null;
        }
    }

    /// <summary>
    /// <c>Status == &quot;RUNNING&quot;</c>, compared case insensitively.
    /// </summary>
    private static bool IsRunning(JsonElement obj)
    {
        // A missing Status, or one that is not a string, counts as not running rather than
        // throwing.
        return obj.TryGetProperty("Status", out var status)
               && status.ValueKind == JsonValueKind.String
               && string.Equals(status.GetString(), Running, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The frames taken and the frames requested, from the running item.
    /// </summary>
    /// <remarks>
    /// The taken count is read from <c>CompletedIterations</c>, else <c>ExposureCount</c>;
    /// the requested count from <c>Iterations</c>, else <c>TotalExposureCount</c>. When the
    /// item carries no total, the first condition with a positive <c>Iterations</c> is used.
    /// </remarks>
    private static (int Completed, int Total) ReadProgress(JsonElement item)
    {
        var completed = ReadInt(item, "CompletedIterations") ?? ReadInt(item, "ExposureCount") ?? 0;
        var total = ReadInt(item, "Iterations") ?? ReadInt(item, "TotalExposureCount") ?? 0;
        // Completed is capped at total, so a count of 12 against a total of 10 shows 10/10 and the
        // bar never passes full.
        if (total > 0)
            return (Math.Min(completed, total), total);

        // No totals on the item — fall back to an iteration-style condition.
        if (item.TryGetProperty("Conditions", out var conditions)
            && conditions.ValueKind == JsonValueKind.Array)
        {
            foreach (var condition in conditions.EnumerateArray())
            {
                // Conditions with no positive Iterations, such as time or altitude conditions, are
                // skipped, and the first one with a positive count is used.
                var conditionTotal = ReadInt(condition, "Iterations");
                if (conditionTotal is > 0)
                {
                    var conditionDone = ReadInt(condition, "CompletedIterations");
                    // When the condition has no completed count of its own, the item's count is
                    // used: for example, 3 completed on the item and Iterations 10 on the
                    // condition gives 3/10.
                    return (conditionDone ?? completed, conditionTotal.Value);
                }
            }
        }

        // With no total anywhere this returns (completed, 0), so the caller gets a zero total
        // rather than a made-up one.
        return (completed, total);
    }

    /// <summary>
    /// The <c>TargetName</c> of the first RUNNING node, in document order, that carries a
    /// <c>Target</c> object with a name.
    /// </summary>
    /// <remarks>
    /// Keyed off the node's own shape rather than its container name, which the user is free
    /// to rename.
    /// </remarks>
    private static string? FindTargetName(JsonElement node)
    {
        switch (node.ValueKind)
        {
            case JsonValueKind.Object:
                // Both a Target object and a RUNNING status are required, so a finished or queued
                // target's name is never shown.
                if (node.TryGetProperty("Target", out var target)
                    && target.ValueKind == JsonValueKind.Object
                    && IsRunning(node))
                {
                    // A running node whose target has a blank name is passed over, and the search
                    // carries on into its children.
                    if (ReadString(target, "TargetName") is { } hereIs)
                        return hereIs;
                }

                foreach (var property in node.EnumerateObject())
                {
                    if (property.Value.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
                        continue;
                    if (FindTargetName(property.Value) is { } name)
                        return name;
                }
                return null;

            case JsonValueKind.Array:
                foreach (var element in node.EnumerateArray())
                {
                    if (FindTargetName(element) is { } name)
                        return name;
                }
                return null;

            default:
                return null;
        }
    }

    private static string? ReadString(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.String
               && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
    }

    private static int? ReadInt(JsonElement obj, string name)
    {
        return obj.ValueKind == JsonValueKind.Object
               && obj.TryGetProperty(name, out var value)
               && value.ValueKind == JsonValueKind.Number
               && value.TryGetInt32(out var number)
            ? number
            : null;
    }

    /// <summary>A running node and how deep in the tree it sits.</summary>
    private readonly record struct Found(JsonElement Element, int Depth);
}
