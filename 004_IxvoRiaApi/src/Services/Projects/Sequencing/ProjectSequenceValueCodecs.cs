/*
 * Converts the project sequence values between JsonElement and typed models, and registers each
 * pair of converters with SequenceValueTypeRegistry. Every decoder first checks that the JSON is
 * an object or an array, rejects unknown or repeated field names without regard to case, reads
 * fields through the typed Read helpers, and then applies range and cross-field rules. Decoding
 * stops at the first violation, because Fail throws InvalidOperationException. Encoders project
 * the models into anonymous objects, write enums by name, and serialize them with the registry's
 * JsonOptions. Most versioned types accept only version 1. Safe-idle settings accept versions 1 to
 * 4 and always come back as version 4.
 */
using System.Text.Json;
using System.Diagnostics.CodeAnalysis;
using IxvoRia.Api.Drivers.Sequencing;
using IxvoRia.Api.Models.Projects;
using IxvoRia.Api.Models.Procedures;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Procedures;

namespace IxvoRia.Api.Services.Projects.Sequencing;

/// <summary>
/// Registers generated sequence custom values and their JSON codecs.
/// </summary>
public static class ProjectSequenceValueCodecs
{
    /// <summary>
    /// Registers seven custom value types, each with a display-editor hint and its decode and
    /// encode delegates from this class. Only ProjectChannels also passes a field schema. The
    /// schema's Min, Max and AllowedValues are declared separately from the checks in
    /// DecodeChannels, so changing a limit in one place leaves the other unchanged.
    /// </summary>
    public static void Register(SequenceValueTypeRegistry registry)
    {
        // The third schema argument marks gain and deviceFilter as not required. DecodeChannels
        // accepts null for these two fields, but it still expects both keys to be present.
        registry.RegisterCustom(
            "ProjectChannels",
            displayEditor: "CollectionEditor",
            decode: DecodeChannels,
            encode: EncodeChannels,
            [
                new SequenceFieldSchema("channel", "String", true, Description: "Project channel, for example L, Ha, SII, or OIII."),
                new SequenceFieldSchema("framesRequested", "Int", true, Min: 1, Max: 100_000, Description: "Frames allocated to this telescope execution."),
                new SequenceFieldSchema("projectTargetFrames", "Int", true, Min: 1, Max: 100_000, Description: "The full Project target for this channel."),
                new SequenceFieldSchema("acceptedFramesAtAllocation", "Int", true, Min: 0, Max: 100_000, Description: "Accepted Project frames when this execution was allocated."),
                new SequenceFieldSchema("exposureSeconds", "Double", true, Min: 0.001, Max: 86_400, Description: "Exposure time for each frame."),
                new SequenceFieldSchema("gain", "Int", false, Description: "Camera gain, or blank to keep the controller default."),
                new SequenceFieldSchema("filterSelectionMode", "String", true, AllowedValues: ["SelectNamedFilter", "KeepCurrentFilter"], Description: "Whether the sequence selects a named filter."),
                new SequenceFieldSchema("deviceFilter", "String", false, Description: "Resolved controller filter name, if a wheel is used."),
                new SequenceFieldSchema("goalId", "String", true, Description: "Internal Project goal identity."),
                new SequenceFieldSchema("channelId", "String", true, Description: "Internal channel identity.")
            ]);

        // The registrations from here on pass no schema argument. Their shape and limits are
        // enforced by the decoders below.
        registry.RegisterCustom(
            "ProjectCapturePlan",
            displayEditor: "ApiGenerated",
            decode: DecodeCapturePlan,
            encode: EncodeCapturePlan);
        registry.RegisterCustom(
            "ProjectAcquisitionSettings",
            displayEditor: "ApiGenerated",
            decode: DecodeAcquisitionSettings,
            encode: EncodeAcquisitionSettings);
        registry.RegisterCustom(
            "ProjectAllocatedFrame",
            displayEditor: "RuntimeGenerated",
            decode: DecodeAllocatedFrame,
            encode: EncodeAllocatedFrame);
        registry.RegisterCustom(
            "ProjectCaptureReport",
            displayEditor: "RuntimeGenerated",
            decode: DecodeCaptureReport,
            encode: EncodeCaptureReport);
        registry.RegisterCustom(
            "ProjectSafeIdleSettings",
            displayEditor: "ApiGenerated",
            decode: DecodeSafeIdleSettings,
            encode: EncodeSafeIdleSettings);
        registry.RegisterCustom(
            "TelescopeGetReadySettings",
            displayEditor: "ApiGenerated",
            decode: DecodeGetReadySettings,
            encode: EncodeGetReadySettings);
    }

    /// <summary>
    /// Turns a JSON array into ProjectChannels, checking each element in order. The first bad
    /// element rejects the whole value, because Fail throws. The two id sets live across the loop,
    /// so every goal id and every channel id must be unique within the array.
    /// </summary>
    public static ProjectChannels DecodeChannels(JsonElement json)
    {
        // The kind is checked first because GetArrayLength and EnumerateArray throw on anything
        // that is not an array. This check gives a readable message instead.
        if (json.ValueKind != JsonValueKind.Array)
            Fail($"ProjectChannels must be a JSON array, not {SequenceValue.Describe(json.ValueKind)}.");
        int length = json.GetArrayLength();
        // Arrays of length 0 or 101 fail; lengths 1 and 100 pass.
        if (length is < 1 or > 100)
            Fail("ProjectChannels must contain between 1 and 100 channels.");

        var result = new ProjectChannels();
        var goalIds = new HashSet<Guid>();
        var channelIds = new HashSet<Guid>();
        int keepCurrentFilterCount = 0;
        int elementNumber = 0;
        foreach (JsonElement element in json.EnumerateArray())
        {
            // Builds the prefix used by every message about this element, so a bad gain in the
            // third element is reported under "[2].gain". The counter is zero-based and advances
            // only after an element passes.
            string path = $"{SequenceValueTypeRegistry.ProjectChannelsCustomType}[{elementNumber}]";
            // The object check must come before RejectUnknown, because EnumerateObject throws on a
            // non-object.
            RequireObject(element, path);
            // Runs before any field is read. TryGet returns only the first name that matches
            // without regard to case, so without this duplicate check a second "goalId" or
            // "GOALID" would be silently ignored.
            RejectUnknown(element, path,
                "goalId", "channelId", "channel", "framesRequested", "projectTargetFrames",
                "acceptedFramesAtAllocation", "exposureSeconds", "gain",
                "filterSelectionMode", "deviceFilter");
            var goalId = ReadGuid(Required(element, "goalId", path), $"{path}.goalId");
            var channelId = ReadGuid(Required(element, "channelId", path), $"{path}.channelId");
            // The ids are compared as parsed Guids. Two elements that write the same GUID in
            // different text forms therefore still count as duplicates.
            if (!goalIds.Add(goalId))
                Fail($"{SequenceValueTypeRegistry.ProjectChannelsCustomType} contains duplicate goal id '{goalId}'.");
            if (!channelIds.Add(channelId))
                Fail($"{SequenceValueTypeRegistry.ProjectChannelsCustomType} contains duplicate channel id '{channelId}'.");

            // The value is trimmed before the length check, so "  Ha  " is stored as "Ha". A value
            // made only of spaces becomes empty and fails. The 80-character limit applies to the
            // trimmed text.
            string channel = ReadString(Required(element, "channel", path), $"{path}.channel").Trim();
            if (channel.Length is < 1 or > 80)
                Fail($"{path}.channel must be non-blank and at most 80 characters.");
            // All three counts must be 32-bit whole numbers. The range check below then allows 1
            // to 100000 for framesRequested and projectTargetFrames, and 0 to 100000 for
            // acceptedFramesAtAllocation.
            int frames = ReadInt(Required(element, "framesRequested", path), $"{path}.framesRequested");
            int projectTargetFrames = ReadInt(Required(element, "projectTargetFrames", path), $"{path}.projectTargetFrames");
            int acceptedFramesAtAllocation = ReadInt(Required(element, "acceptedFramesAtAllocation", path), $"{path}.acceptedFramesAtAllocation");
            if (frames is < 1 or > 100_000 || projectTargetFrames is < 1 or > 100_000 ||
                acceptedFramesAtAllocation is < 0 or > 100_000)
                Fail($"{path} frame counts are outside their supported range.");
            // ReadFiniteDouble has already rejected NaN and infinities, so only the range is left
            // to check. An exposure of 0 fails, while 0.001 and 86400 pass.
            double exposure = ReadFiniteDouble(Required(element, "exposureSeconds", path), $"{path}.exposureSeconds");
            if (exposure is <= 0 or > 86_400)
                Fail($"{path}.exposureSeconds must be greater than 0 and at most 86400.");
            JsonElement gainElement = Required(element, "gain", path);
            // The gain key must be present. Null means no gain. Any other value must be a 32-bit
            // whole number, and no range is applied to it here.
            int? gain = gainElement.ValueKind is JsonValueKind.Null ? null : ReadInt(gainElement, $"{path}.gain");

            string rawMode = ReadString(Required(element, "filterSelectionMode", path), $"{path}.filterSelectionMode");
            // Parsing is case-sensitive, so "selectNamedFilter" fails. Unset is a real enum member
            // and would parse, so it is rejected explicitly.
            if (!Enum.TryParse<ProjectChannelSelectionMode>(rawMode, false, out var filterSelectionMode) ||
                filterSelectionMode == ProjectChannelSelectionMode.Unset)
                Fail($"{path}.filterSelectionMode must be {nameof(ProjectChannelSelectionMode.SelectNamedFilter)} or {nameof(ProjectChannelSelectionMode.KeepCurrentFilter)}.");

            JsonElement filterElement = Required(element, "deviceFilter", path);
            // A string filter name is trimmed, so the blank check below sees "  " as empty. JSON
            // null stays null.
            string? deviceFilter = filterElement.ValueKind is JsonValueKind.Null ? null : ReadString(filterElement, $"{path}.deviceFilter").Trim();
            // SelectNamedFilter needs a non-blank filter name. KeepCurrentFilter needs JSON null,
            // so even "" fails there: trimming leaves it an empty string, not null.
            if (filterSelectionMode == ProjectChannelSelectionMode.SelectNamedFilter && string.IsNullOrWhiteSpace(deviceFilter))
                Fail($"{path}.deviceFilter is required when a named filter is selected.");
            if (filterSelectionMode == ProjectChannelSelectionMode.KeepCurrentFilter && deviceFilter is not null)
                Fail($"{path}.deviceFilter must be null when the current filter is kept.");
            // The increment sits to the right of &&, so it runs only for KeepCurrentFilter
            // elements. With the modes [Keep, Select, Keep], the count reaches 2 at element [2]
            // and decoding fails there.
            if (filterSelectionMode == ProjectChannelSelectionMode.KeepCurrentFilter && ++keepCurrentFilterCount > 1)
                Fail($"{SequenceValueTypeRegistry.ProjectChannelsCustomType} may contain at most one channel that keeps the current filter.");

            // Elements are added in array order, and the stored channel name is the trimmed one.
            result.Add(new ProjectChannelInput(goalId, channelId, channel, frames, projectTargetFrames,
                acceptedFramesAtAllocation, exposure, gain, filterSelectionMode, deviceFilter));
            elementNumber++;
        }
        return result;
    }

    /// <summary>
    /// Writes each channel as an anonymous object and the list as a JSON array. The selection mode
    /// is written with ToString, which gives the member name that DecodeChannels' case-sensitive
    /// parse expects. DecodeChannels matches field names without regard to case, so any casing
    /// JsonOptions applies still decodes. DecodeChannels requires the gain and deviceFilter keys,
    /// so a round trip works only if null values are written rather than omitted.
    /// </summary>
    public static JsonElement EncodeChannels(ProjectChannels value)
        => JsonSerializer.SerializeToElement(
            value.Select(channel => new
            {
                channel.GoalId,
                channel.ChannelId,
                channel.Channel,
                channel.FramesRequested,
                channel.ProjectTargetFrames,
                channel.AcceptedFramesAtAllocation,
                channel.ExposureSeconds,
                channel.Gain,
                FilterSelectionMode = channel.FilterSelectionMode.ToString(),
                channel.DeviceFilter
            }).ToArray(),
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Reads an object with a version and an entries array. Each entry is checked much like a
    /// DecodeChannels element, but the field names differ and channelCode and deviceFilterName are
    /// kept exactly as written, without trimming.
    /// </summary>
    public static ProjectCapturePlan DecodeCapturePlan(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.ProjectCapturePlanCustomType);
        RejectUnknown(json, SequenceValueTypeRegistry.ProjectCapturePlanCustomType, "version", "entries");
        // The version is checked after RejectUnknown, so an unknown field is reported before a
        // wrong version.
        RequireVersion(json, SequenceValueTypeRegistry.ProjectCapturePlanCustomType);
        JsonElement entriesJson = Required(json, "entries", SequenceValueTypeRegistry.ProjectCapturePlanCustomType);
        if (entriesJson.ValueKind != JsonValueKind.Array)
            Fail($"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} field 'entries' must be an array.");
        int entryCount = entriesJson.GetArrayLength();
        if (entryCount is < 1 or > 100)
            Fail($"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} field 'entries' must contain between 1 and 100 entries.");

        var entries = new List<ProjectCapturePlanEntry>(entryCount);
        var goalIds = new HashSet<Guid>();
        var channelIds = new HashSet<Guid>();
        int keepCurrentFilterCount = 0;
        int entryIndex = 0;
        foreach (JsonElement item in entriesJson.EnumerateArray())
        {
            // Paths here use the form "... entries[0] field 'goalId'", unlike the bracket-and-dot
            // paths in DecodeChannels.
            string path = $"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} entries[{entryIndex}]";
            RequireObject(item, path);
            RejectUnknown(item, path, "goalId", "channelId", "channelCode", "selectionMode", "deviceFilterName", "exposureSeconds", "gain", "frames");
            Guid goalId = ReadGuid(Required(item, "goalId", path), $"{path} field 'goalId'");
            Guid channelId = ReadGuid(Required(item, "channelId", path), $"{path} field 'channelId'");
            if (!goalIds.Add(goalId)) Fail($"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} contains duplicate goal id '{goalId}'.");
            if (!channelIds.Add(channelId)) Fail($"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} contains duplicate channel id '{channelId}'.");

            string channelCode = ReadString(Required(item, "channelCode", path), $"{path} field 'channelCode'");
            // There is no trimming, so " Ha" keeps its leading space and the space counts toward
            // the 80 characters. A whitespace-only code still fails through IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(channelCode) || channelCode.Length > 80)
                Fail($"{path} field 'channelCode' must be non-blank and at most 80 characters.");
            string rawSelectionMode = ReadString(Required(item, "selectionMode", path), $"{path} field 'selectionMode'");
            if (!Enum.TryParse<ProjectChannelSelectionMode>(rawSelectionMode, false, out var selectionMode) || selectionMode == ProjectChannelSelectionMode.Unset)
                Fail($"{path} field 'selectionMode' must be {nameof(ProjectChannelSelectionMode.SelectNamedFilter)} or {nameof(ProjectChannelSelectionMode.KeepCurrentFilter)}.");
            JsonElement filterElement = Required(item, "deviceFilterName", path);
            string? deviceFilterName = filterElement.ValueKind is JsonValueKind.Null ? null : ReadString(filterElement, $"{path} field 'deviceFilterName'");
            // For a null name, ?.Length gives a null int?, and the comparison with 200 is then
            // false. Null therefore skips the length check and is handled by the mode rules below.
            if (deviceFilterName?.Length > 200) Fail($"{path} field 'deviceFilterName' cannot exceed 200 characters.");
            if (selectionMode == ProjectChannelSelectionMode.SelectNamedFilter && string.IsNullOrWhiteSpace(deviceFilterName))
                Fail($"{path} requires a non-blank deviceFilterName for SelectNamedFilter.");
            // The null rule and the at-most-one rule for KeepCurrentFilter are grouped in this
            // block. As in DecodeChannels, the counter moves only for entries in that mode.
            if (selectionMode == ProjectChannelSelectionMode.KeepCurrentFilter)
            {
                if (deviceFilterName is not null) Fail($"{path} requires a null deviceFilterName for KeepCurrentFilter.");
                if (++keepCurrentFilterCount > 1)
                    Fail($"{SequenceValueTypeRegistry.ProjectCapturePlanCustomType} may contain at most one KeepCurrentFilter entry.");
            }
            double exposure = ReadFiniteDouble(Required(item, "exposureSeconds", path), $"{path} field 'exposureSeconds'");
            if (exposure is <= 0 or > 86_400)
                Fail($"{path} field 'exposureSeconds' must be greater than 0 and at most 86400.");
            JsonElement gainElement = Required(item, "gain", path);
            int? gain = gainElement.ValueKind is JsonValueKind.Null ? null : ReadInt(gainElement, $"{path} field 'gain'");
            int frames = ReadInt(Required(item, "frames", path), $"{path} field 'frames'");
            // Unlike DecodeChannels, a plan entry carries one frames count, with no target or
            // accepted counts.
            if (frames is < 1 or > 100_000) Fail($"{path} field 'frames' must be between 1 and 100000.");
            entries.Add(new ProjectCapturePlanEntry(goalId, channelId, channelCode, selectionMode, deviceFilterName, exposure, gain, frames));
            entryIndex++;
        }
        // The version is written as 1, which RequireVersion has already guaranteed. The list is
        // wrapped read-only in array order.
        return new ProjectCapturePlan(1, entries.AsReadOnly());
    }

    /// <summary>
    /// Writes value.Version as given, with the entries nested under "entries". DecodeCapturePlan
    /// accepts only version 1, so a plan holding any other version would fail to decode again.
    /// </summary>
    public static JsonElement EncodeCapturePlan(ProjectCapturePlan value)
        => JsonSerializer.SerializeToElement(
            new
            {
                value.Version,
                entries = value.Entries.Select(entry => new
                {
                    entry.GoalId,
                    entry.ChannelId,
                    entry.ChannelCode,
                    SelectionMode = entry.SelectionMode.ToString(),
                    entry.DeviceFilterName,
                    entry.ExposureSeconds,
                    entry.Gain,
                    entry.Frames
                }).ToArray()
            },
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Decodes a single allocated frame. It carries the same channel fields as a capture-plan
    /// entry, plus its position among the planned frames. There is only one goal and one channel
    /// here, so no uniqueness sets are needed.
    /// </summary>
    public static ProjectAllocatedFrame DecodeAllocatedFrame(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType);
        RejectUnknown(
            json,
            SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType,
            "version",
            "goalId",
            "channelId",
            "channelCode",
            "selectionMode",
            "deviceFilterName",
            "exposureSeconds",
            "gain",
            "frameOrdinal",
            "plannedFrames");
        RequireVersion(json, SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType);
        Guid goalId = ReadGuid(
            Required(json, "goalId", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'goalId'");
        Guid channelId = ReadGuid(
            Required(json, "channelId", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'channelId'");
        string channelCode = ReadString(
            Required(json, "channelCode", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'channelCode'");
        // This follows the capture-plan rule: the code is not trimmed, and whitespace-only or
        // over-80 codes fail.
        if (string.IsNullOrWhiteSpace(channelCode) || channelCode.Length > 80)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'channelCode' must be non-blank and at most 80 characters.");

        string rawSelectionMode = ReadString(
            Required(json, "selectionMode", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'selectionMode'");
        if (!Enum.TryParse<ProjectChannelSelectionMode>(rawSelectionMode, false, out var selectionMode) ||
            selectionMode == ProjectChannelSelectionMode.Unset)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'selectionMode' must be {nameof(ProjectChannelSelectionMode.SelectNamedFilter)} or {nameof(ProjectChannelSelectionMode.KeepCurrentFilter)}.");

        JsonElement deviceFilterElement = Required(json, "deviceFilterName", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType);
        string? deviceFilterName = deviceFilterElement.ValueKind is JsonValueKind.Null
            ? null
            : ReadString(deviceFilterElement, $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'deviceFilterName'");
        // As in DecodeCapturePlan, a null name passes the 200-character check because the lifted
        // comparison is false.
        if (deviceFilterName?.Length > 200)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'deviceFilterName' cannot exceed 200 characters.");
        if (selectionMode == ProjectChannelSelectionMode.SelectNamedFilter && string.IsNullOrWhiteSpace(deviceFilterName))
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} requires a deviceFilterName for SelectNamedFilter.");
        if (selectionMode == ProjectChannelSelectionMode.KeepCurrentFilter && deviceFilterName is not null)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} requires a null deviceFilterName for KeepCurrentFilter.");

        double exposureSeconds = ReadFiniteDouble(
            Required(json, "exposureSeconds", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'exposureSeconds'");
        if (exposureSeconds is <= 0 or > 86_400)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'exposureSeconds' must be greater than 0 and at most 86400.");
        JsonElement gainElement = Required(json, "gain", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType);
        int? gain = gainElement.ValueKind is JsonValueKind.Null
            ? null
            : ReadInt(gainElement, $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'gain'");
        // The ordinal and the planned count are both read before either is checked, because the
        // check below compares them to each other.
        int frameOrdinal = ReadInt(
            Required(json, "frameOrdinal", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'frameOrdinal'");
        int plannedFrames = ReadInt(
            Required(json, "plannedFrames", SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType),
            $"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} field 'plannedFrames'");
        // The ordinal is 1-based and may not exceed plannedFrames. For example, ordinal 3 of 5
        // passes, while ordinal 0 or ordinal 6 of 5 fails. plannedFrames itself must be between 1
        // and 100000.
        if (plannedFrames is < 1 or > 100_000 || frameOrdinal is < 1 || frameOrdinal > plannedFrames)
            Fail($"{SequenceValueTypeRegistry.ProjectAllocatedFrameCustomType} frameOrdinal must be between 1 and plannedFrames.");

        return new ProjectAllocatedFrame(
            1,
            goalId,
            channelId,
            channelCode,
            selectionMode,
            deviceFilterName,
            exposureSeconds,
            gain,
            frameOrdinal,
            plannedFrames);
    }

    /// <summary>
    /// The selection mode is written by name to match the case-sensitive parse in
    /// DecodeAllocatedFrame. Version is written as stored.
    /// </summary>
    public static JsonElement EncodeAllocatedFrame(ProjectAllocatedFrame value)
        => JsonSerializer.SerializeToElement(
            new
            {
                value.Version,
                value.GoalId,
                value.ChannelId,
                value.ChannelCode,
                SelectionMode = value.SelectionMode.ToString(),
                value.DeviceFilterName,
                value.ExposureSeconds,
                value.Gain,
                value.FrameOrdinal,
                value.PlannedFrames
            },
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Decodes the top-level settings object. The centering, dither and meridianFlip objects go
    /// through their own decoders, each with its own unknown-field check and defaults. The rule
    /// linking dither to guiding is applied after both have been read.
    /// </summary>
    public static ProjectAcquisitionSettings DecodeAcquisitionSettings(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);
        RejectUnknown(json, SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType,
            "version", "cameraTemperatureC", "centering", "guidingPolicy", "dither",
            "autofocusPolicy", "autofocusEveryMinutes", "meridianFlip");
        RequireVersion(json, SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);

        JsonElement temperatureJson = Required(json, "cameraTemperatureC", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);
        // Null means no camera temperature is set. Any other value must be a finite number.
        double? temperature = temperatureJson.ValueKind == JsonValueKind.Null
            ? null
            : ReadFiniteDouble(temperatureJson, $"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'cameraTemperatureC'");
        // A null temperature matches neither pattern, so it skips the range check. For example,
        // -101 fails and -100 passes.
        if (temperature is < -100 or > 50)
            Fail($"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'cameraTemperatureC' must be between -100 and 50, or null.");

        JsonElement centeringJson = Required(json, "centering", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);
        var centering = DecodeCentering(centeringJson);

        var guiding = ReadPolicy(
            Required(json, "guidingPolicy", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType),
            $"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'guidingPolicy'");
        JsonElement ditherJson = Required(json, "dither", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);
        var dither = DecodeDither(ditherJson);
        // The check runs only when dithering is enabled. A dither object with enabled false is
        // accepted under any guiding policy.
        if (dither.Enabled && guiding == ProjectSubsystemPolicy.Disabled)
            Fail($"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} cannot enable dithering while guidingPolicy is Off.");

        var autofocus = ReadPolicy(
            Required(json, "autofocusPolicy", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType),
            $"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'autofocusPolicy'");
        JsonElement cadenceJson = Required(json, "autofocusEveryMinutes", SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType);
        // The cadence is read whatever autofocusPolicy is. Null passes the range check below,
        // because it matches neither pattern.
        int? cadence = cadenceJson.ValueKind == JsonValueKind.Null
            ? null
            : ReadInt(cadenceJson, $"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'autofocusEveryMinutes'");
        // The upper limit of 1440 equals one day in minutes. A value of 0 fails.
        if (cadence is < 1 or > 1440)
            Fail($"{SequenceValueTypeRegistry.ProjectAcquisitionSettingsCustomType} field 'autofocusEveryMinutes' must be between 1 and 1440, or null.");

        // Optional so that values written before the meridian flip still decode.
        var meridianFlip = TryGet(json, "meridianFlip", out JsonElement flipJson)
            ? DecodeMeridianFlip(flipJson)
            : ProjectMeridianFlipSettings.Default;

        return new ProjectAcquisitionSettings(
            1,
            temperature,
            centering,
            guiding,
            dither,
            autofocus,
            cadence,
            meridianFlip);
    }

    /// <summary>
    /// The nested objects are written in full, including defaults, so the optional centering and
    /// dither fields are always present on re-decode. Dither.Amount is written as "pixels" and
    /// SettleTimeoutSeconds as "timeoutSeconds", the names DecodeDither reads. Keep the encoder and
    /// decoder field names in step when changing either.
    /// </summary>
    public static JsonElement EncodeAcquisitionSettings(ProjectAcquisitionSettings value)
        => JsonSerializer.SerializeToElement(
            new
            {
                value.Version,
                value.CameraTemperatureC,
                centering = new
                {
                    value.Centering.Enabled,
                    value.Centering.ToleranceArcmin,
                    value.Centering.MaxAttempts,
                    value.Centering.ExposureSeconds
                },
                guidingPolicy = value.GuidingPolicy.ToString(),
                dither = new
                {
                    value.Dither.Enabled,
                    value.Dither.EveryFrames,
                    pixels = value.Dither.Amount,
                    value.Dither.SettlePixels,
                    value.Dither.SettleSeconds,
                    timeoutSeconds = value.Dither.SettleTimeoutSeconds,
                    value.Dither.RaOnly
                },
                autofocusPolicy = value.AutofocusPolicy.ToString(),
                value.AutofocusEveryMinutes,
                meridianFlip = new
                {
                    value.MeridianFlip.Enabled,
                    value.MeridianFlip.MinutesBeforeMeridian,
                    value.MeridianFlip.MinutesAfterMeridian
                }
            },
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Once a meridianFlip object is present, all three of its fields are required. This differs
    /// from centering and dither, which fall back to defaults field by field. Both thresholds are
    /// limited to 0 to 60 inclusive.
    /// </summary>
    private static ProjectMeridianFlipSettings DecodeMeridianFlip(JsonElement json)
    {
        const string type = "ProjectAcquisitionSettings field 'meridianFlip'";
        RequireObject(json, type);
        RejectUnknown(json, type,
            "enabled", "minutesBeforeMeridian", "minutesAfterMeridian");
        bool enabled = ReadBool(Required(json, "enabled", type), $"{type}.enabled");
        double before = ReadFiniteDouble(Required(json, "minutesBeforeMeridian", type), $"{type}.minutesBeforeMeridian");
        double after = ReadFiniteDouble(Required(json, "minutesAfterMeridian", type), $"{type}.minutesAfterMeridian");
        if (before is < 0 or > 60 || after is < 0 or > 60)
            Fail($"{type} thresholds must be between 0 and 60 minutes.");
        return new ProjectMeridianFlipSettings(enabled, before, after);
    }

    /// <summary>
    /// Decodes a report of completed frame counts per goal, together with a stop flag and an
    /// optional reason. Only the top-level field names go through RejectUnknown. The keys of
    /// completedByGoalId are checked below as GUIDs instead.
    /// </summary>
    public static ProjectCaptureReport DecodeCaptureReport(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.ProjectCaptureReportCustomType);
        RejectUnknown(
            json,
            SequenceValueTypeRegistry.ProjectCaptureReportCustomType,
            "version",
            "completedByGoalId",
            "stopRequested",
            "stopReason");
        RequireVersion(json, SequenceValueTypeRegistry.ProjectCaptureReportCustomType);

        JsonElement completedJson = Required(
            json,
            "completedByGoalId",
            SequenceValueTypeRegistry.ProjectCaptureReportCustomType);
        // An empty object is accepted and yields an empty dictionary.
        RequireObject(
            completedJson,
            $"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} field 'completedByGoalId'");

        var completed = new Dictionary<Guid, int>();
        foreach (JsonProperty property in completedJson.EnumerateObject())
        {
            // Guid.TryParse accepts several text forms, such as hyphenated, braced or bare 32 hex
            // digits. Any of these works as a key.
            if (!Guid.TryParse(property.Name, out Guid goalId) || goalId == Guid.Empty)
                Fail($"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} completedByGoalId key '{property.Name}' must be a non-empty GUID.");
            int frames = ReadInt(
                property.Value,
                $"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} completedByGoalId['{property.Name}']");
            // Counts have no upper bound beyond the 32-bit limit ReadInt enforces. Zero is
            // allowed.
            if (frames < 0)
                Fail($"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} completed frame counts cannot be negative.");
            // Detection works on the parsed Guid, so one GUID written once with braces and once
            // without is caught as a duplicate here.
            if (!completed.TryAdd(goalId, frames))
                Fail($"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} contains duplicate goal id '{goalId}'.");
        }

        bool stopRequested = ReadBool(
            Required(json, "stopRequested", SequenceValueTypeRegistry.ProjectCaptureReportCustomType),
            $"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} field 'stopRequested'");
        JsonElement stopReasonJson = Required(
            json,
            "stopReason",
            SequenceValueTypeRegistry.ProjectCaptureReportCustomType);
        // The stop reason may be null or any string, and no length or blank check is made on it.
        string? stopReason = stopReasonJson.ValueKind is JsonValueKind.Null
            ? null
            : ReadString(
                stopReasonJson,
                $"{SequenceValueTypeRegistry.ProjectCaptureReportCustomType} field 'stopReason'");

        return new ProjectCaptureReport(
            1,
            completed,
            stopRequested,
            stopReason);
    }

    /// <summary>
    /// Converts the Guid keys to their default hyphenated string form so they serialize as JSON
    /// object names that DecodeCaptureReport's Guid.TryParse reads back.
    /// </summary>
    public static JsonElement EncodeCaptureReport(ProjectCaptureReport value)
    {
        var completed = value.CompletedByGoalId.ToDictionary(
            item => item.Key.ToString(),
            item => item.Value,
            StringComparer.Ordinal);
        return JsonSerializer.SerializeToElement(
            new
            {
                value.Version,
                completedByGoalId = completed,
                value.StopRequested,
                value.StopReason
            },
            SequenceValueTypeRegistry.JsonOptions);
    }

    /// <summary>
    /// Accepts four versions with different shapes and always returns version 4, so decoding and
    /// re-encoding upgrades older values. RejectUnknown allows the field names of every version at
    /// once. For example, a version 2 value that also carries "steps" passes the unknown-field
    /// check, but its steps are not read.
    /// </summary>
    public static ProjectSafeIdleSettings DecodeSafeIdleSettings(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType);
        RejectUnknown(
            json,
            SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType,
            "version", "steps", "behaviour", "policy", "warmAfterwards");
        // The version is read directly rather than through RequireVersion, because more than one
        // version is accepted here.
        int version = ReadInt(
            Required(json, "version", SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType),
            $"{SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType} field 'version'");
        // Versions 3 and 4 carry a steps list. Version 2 carries one behaviour name, and version 1
        // one policy name, and each of these becomes a one-step list. Any other version fails.
        // Fail<T> is used so that the failure can be an arm of the switch expression.
        IReadOnlyList<string> steps = version switch
        {
            3 or 4 => ReadStepIds(
                Required(json, "steps", SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType),
                SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType),
            2 => [ReadBehaviourStep(json, SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType)],
            1 => [ReadPolicyStep(json, SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType)],
            _ => Fail<IReadOnlyList<string>>(
                $"{SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType} version {version} is unsupported; this build supports versions 1, 2, 3 and 4.")
        };
        // Versions before 4 always warm afterwards.
        bool warmAfterwards = version < 4
            || (TryGet(json, "warmAfterwards", out JsonElement warm)
                && ReadBool(warm, $"{SequenceValueTypeRegistry.ProjectSafeIdleSettingsCustomType} field 'warmAfterwards'"));
        // Validation runs after the older shapes have been converted, so one-step legacy lists
        // must also satisfy the StandDown procedure rules.
        RequireProcedure(TelescopeProcedureEvent.StandDown, steps);
        return new ProjectSafeIdleSettings(4, steps, warmAfterwards);
    }

    /// <summary>
    /// The version is always written as 4, which DecodeSafeIdleSettings reads with the steps list
    /// and warmAfterwards, so each value round-trips in its current form.
    /// </summary>
    public static JsonElement EncodeSafeIdleSettings(ProjectSafeIdleSettings value)
        => JsonSerializer.SerializeToElement(
            new { Version = 4, steps = value.Steps.ToArray(), value.WarmAfterwards },
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Reads a version 1 object holding a steps list. Acceptance of the list is left to the
    /// GetReady procedure rules.
    /// </summary>
    public static TelescopeGetReadySettings DecodeGetReadySettings(JsonElement json)
    {
        RequireObject(json, SequenceValueTypeRegistry.TelescopeGetReadySettingsCustomType);
        RejectUnknown(json, SequenceValueTypeRegistry.TelescopeGetReadySettingsCustomType, "version", "steps");
        RequireVersion(json, SequenceValueTypeRegistry.TelescopeGetReadySettingsCustomType);
        IReadOnlyList<string> steps = ReadStepIds(
            Required(json, "steps", SequenceValueTypeRegistry.TelescopeGetReadySettingsCustomType),
            SequenceValueTypeRegistry.TelescopeGetReadySettingsCustomType);
        RequireProcedure(TelescopeProcedureEvent.GetReady, steps);
        return new TelescopeGetReadySettings(1, steps);
    }

    /// <summary>
    /// Writes version 1 with the steps array, the shape DecodeGetReadySettings expects.
    /// </summary>
    public static JsonElement EncodeGetReadySettings(TelescopeGetReadySettings value)
        => JsonSerializer.SerializeToElement(
            new { Version = 1, steps = value.Steps.ToArray() },
            SequenceValueTypeRegistry.JsonOptions);

    /// <summary>
    /// Used only for version 2 safe-idle values. The match is exact and case-sensitive, and the
    /// behaviour name is returned unchanged as the single step id.
    /// </summary>
    private static string ReadBehaviourStep(JsonElement json, string type)
    {
        string behaviour = ReadString(Required(json, "behaviour", type), $"{type} field 'behaviour'");
        if (behaviour is not ("StayInPlace" or "GoHome" or "Park"))
            Fail($"{type} field 'behaviour' must be StayInPlace, GoHome or Park.");
        return behaviour;
    }

    /// <summary>
    /// Maps version 1 policy names to step ids: ParkAndWarm becomes Park and StopGuiding becomes
    /// StayInPlace. KeepReady gets its own message, which points to the telescope's Stand down
    /// procedure. Any other name gets the general message.
    /// </summary>
    private static string ReadPolicyStep(JsonElement json, string type)
        => ReadString(Required(json, "policy", type), $"{type} field 'policy'") switch
        {
            "ParkAndWarm" => "Park",
            "StopGuiding" => "StayInPlace",
            "KeepReady" => Fail<string>($"{type} field 'policy' value 'KeepReady' no longer exists; the telescope's Stand down procedure applies instead."),
            _ => Fail<string>($"{type} field 'policy' must be StopGuiding or ParkAndWarm.")
        };

    /// <summary>
    /// Accepts any number of string entries, including none, and keeps them exactly as written. The
    /// GetArrayLength call in the constructor needs the array check to come first.
    /// </summary>
    private static IReadOnlyList<string> ReadStepIds(JsonElement json, string type)
    {
        if (json.ValueKind != JsonValueKind.Array)
            Fail($"{type} field 'steps' must be an array of step ids.");
        var ids = new List<string>(json.GetArrayLength());
        foreach (JsonElement item in json.EnumerateArray())
            ids.Add(ReadString(item, $"{type} field 'steps' entry {ids.Count + 1}"));
        return ids.AsReadOnly();
    }

    /// <summary>
    /// Collects every problem that TelescopeProcedureRules reports and throws a single exception
    /// with their messages joined by spaces, so one failure lists them all.
    /// </summary>
    private static void RequireProcedure(TelescopeProcedureEvent @event, IReadOnlyList<string> steps)
    {
        IReadOnlyList<TelescopeProcedureProblem> problems = TelescopeProcedureRules.Validate(@event, steps);
        if (problems.Count > 0)
            Fail(string.Join(" ", problems.Select(problem => problem.Message)));
    }

    /// <summary>
    /// Only enabled is required. The other fields fall back to 3.0 arcmin, 3 attempts and 0
    /// seconds. Defaults and supplied values pass through the same range checks, and an exposure of
    /// 0 is allowed. The result is returned through CenteringSettings.Normalized.
    /// </summary>
    private static CenteringSettings DecodeCentering(JsonElement json)
    {
        const string type = "ProjectAcquisitionSettings field 'centering'";
        RequireObject(json, type);
        RejectUnknown(json, type, "enabled", "toleranceArcmin", "maxAttempts", "exposureSeconds");
        bool enabled = ReadBool(Required(json, "enabled", type), $"{type}.enabled");
        double tolerance = OptionalDouble(json, "toleranceArcmin", 3.0, type);
        int maxAttempts = OptionalInt(json, "maxAttempts", 3, type);
        double exposure = OptionalDouble(json, "exposureSeconds", 0, type);
        if (tolerance is < 0.1 or > 120)
            Fail($"{type}.toleranceArcmin must be between 0.1 and 120.");
        if (maxAttempts is < 1 or > 10)
            Fail($"{type}.maxAttempts must be between 1 and 10.");
        if (exposure is < 0 or > 600)
            Fail($"{type}.exposureSeconds must be between 0 and 600.");
        return new CenteringSettings(enabled, tolerance, maxAttempts, exposure).Normalized();
    }

    /// <summary>
    /// Only enabled is required, and each other field falls back to a DitherSettings default. The
    /// JSON names "pixels" and "timeoutSeconds" map to the Amount and SettleTimeoutSeconds
    /// parameters.
    /// </summary>
    private static DitherSettings DecodeDither(JsonElement json)
    {
        const string type = "ProjectAcquisitionSettings field 'dither'";
        RequireObject(json, type);
        RejectUnknown(
            json,
            type,
            "enabled", "everyFrames", "pixels", "settlePixels", "settleSeconds", "timeoutSeconds", "raOnly");
        bool enabled = ReadBool(Required(json, "enabled", type), $"{type}.enabled");
        int everyFrames = OptionalInt(json, "everyFrames", DitherSettings.DefaultEveryFrames, type);
        double pixels = OptionalDouble(json, "pixels", DitherSettings.DefaultAmount, type);
        double settlePixels = OptionalDouble(json, "settlePixels", DitherSettings.DefaultSettlePixels, type);
        double settleSeconds = OptionalDouble(json, "settleSeconds", DitherSettings.DefaultSettleSeconds, type);
        double timeout = OptionalDouble(json, "timeoutSeconds", DitherSettings.DefaultSettleTimeoutSeconds, type);
        bool raOnly = OptionalBool(json, "raOnly", false, type);
        // These checks also apply when dithering is disabled, so out-of-range values are rejected
        // even when they would go unused.
        if (everyFrames is < 1 or > 1000)
            Fail($"{type}.everyFrames must be between 1 and 1000.");
        if (pixels is < 0.1 or > 100)
            Fail($"{type}.pixels must be between 0.1 and 100.");
        if (settlePixels is < 0.1 or > 100)
            Fail($"{type}.settlePixels must be between 0.1 and 100.");
        if (settleSeconds is < 1 or > 600)
            Fail($"{type}.settleSeconds must be between 1 and 600.");
        if (timeout is < 5 or > 3600)
            Fail($"{type}.timeoutSeconds must be between 5 and 3600.");
        // The constructor takes raOnly fourth, ahead of the settle values, which differs from the
        // order the fields are read.
        return new DitherSettings(enabled, everyFrames, pixels, raOnly, settlePixels, settleSeconds, timeout).Normalized();
    }

    /// <summary>
    /// Parsing is case-sensitive. Unlike the selection-mode parses, no member is excluded here.
    /// </summary>
    private static ProjectSubsystemPolicy ReadPolicy(JsonElement json, string path)
    {
        string raw = ReadString(json, path);
        if (!Enum.TryParse<ProjectSubsystemPolicy>(raw, false, out var policy))
            Fail($"{path} must be Off, WhenAvailable, or Required.");
        return policy;
    }

    /// <summary>
    /// Every versioned type except safe-idle settings goes through this method, and it accepts
    /// exactly version 1.
    /// </summary>
    private static void RequireVersion(JsonElement json, string type)
    {
        int version = ReadInt(Required(json, "version", type), $"{type} field 'version'");
        if (version != 1)
            Fail($"{type} version {version} is unsupported; this build supports version 1.");
    }

    /// <summary>
    /// Returns the first field whose name matches without regard to case. Fail&lt;JsonElement&gt;
    /// lets the failure serve as the return expression.
    /// </summary>
    private static JsonElement Required(JsonElement json, string name, string path)
    {
        if (TryGet(json, name, out JsonElement value)) return value;
        return Fail<JsonElement>($"{path} is missing the required field '{name}'.");
    }

    /// <summary>
    /// The seen set ignores case, so "goalId" and "GoalId" together count as a repeat. That matches
    /// TryGet, which would otherwise read only the first of them. Allowed names are also matched
    /// without regard to case.
    /// </summary>
    private static void RejectUnknown(JsonElement json, string path, params string[] allowed)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (JsonProperty property in json.EnumerateObject())
        {
            if (!seen.Add(property.Name))
                Fail($"{path} contains the field '{property.Name}' more than once.");
            if (!allowed.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
                Fail($"{path} has no field named '{property.Name}'.");
        }
    }

    /// <summary>
    /// A linear scan that stops at the first match, ignoring case. When the name is absent, value
    /// is the default JsonElement, which callers never use because they check the return value.
    /// </summary>
    private static bool TryGet(JsonElement json, string name, out JsonElement value)
    {
        foreach (JsonProperty property in json.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }
        value = default;
        return false;
    }

    private static void RequireObject(JsonElement json, string path)
    {
        if (json.ValueKind != JsonValueKind.Object)
            Fail($"{path} must be a JSON object, not {SequenceValue.Describe(json.ValueKind)}.");
    }

    /// <summary>
    /// The initial value satisfies definite assignment for the out argument. Guid.Empty is rejected
    /// along with non-strings and text that does not parse.
    /// </summary>
    private static Guid ReadGuid(JsonElement json, string path)
    {
        Guid value = Guid.Empty;
        if (json.ValueKind != JsonValueKind.String || !Guid.TryParse(json.GetString(), out value) || value == Guid.Empty)
            Fail($"{path} must be a non-empty GUID string.");
        return value;
    }

    /// <summary>
    /// The null-forgiving operator holds because GetString returns a string for a JSON string
    /// element.
    /// </summary>
    private static string ReadString(JsonElement json, string path)
    {
        if (json.ValueKind != JsonValueKind.String)
            Fail($"{path} must be a string.");
        return json.GetString()!;
    }

    private static bool ReadBool(JsonElement json, string path)
    {
        if (json.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            Fail($"{path} must be true or false.");
        return json.GetBoolean();
    }

    /// <summary>
    /// TryGetInt32 fails for fractions such as 2.5 and for values outside the 32-bit range such as
    /// 3000000000, and both produce this message.
    /// </summary>
    private static int ReadInt(JsonElement json, string path)
    {
        int value = 0;
        if (json.ValueKind != JsonValueKind.Number || !json.TryGetInt32(out value))
            Fail($"{path} must be a 32-bit whole number.");
        return value;
    }

    /// <summary>
    /// IsFinite guards against any non-finite result from TryGetDouble, so callers need only check
    /// ranges.
    /// </summary>
    private static double ReadFiniteDouble(JsonElement json, string path)
    {
        double value = 0;
        if (json.ValueKind != JsonValueKind.Number || !json.TryGetDouble(out value) || !double.IsFinite(value))
            Fail($"{path} must be a finite number.");
        return value;
    }

    /// <summary>
    /// A present field that is JSON null is not treated as missing. It goes to ReadInt and fails.
    /// The same holds for the double and bool forms below.
    /// </summary>
    private static int OptionalInt(JsonElement json, string name, int fallback, string path)
        => TryGet(json, name, out JsonElement value) ? ReadInt(value, $"{path}.{name}") : fallback;

    private static double OptionalDouble(JsonElement json, string name, double fallback, string path)
        => TryGet(json, name, out JsonElement value) ? ReadFiniteDouble(value, $"{path}.{name}") : fallback;

    private static bool OptionalBool(JsonElement json, string name, bool fallback, string path)
        => TryGet(json, name, out JsonElement value) ? ReadBool(value, $"{path}.{name}") : fallback;

    /// <summary>
    /// DoesNotReturn lets flow analysis treat code after a Fail call as unreachable, so values such
    /// as the TryParse out variables are considered valid once the call is passed.
    /// </summary>
    [DoesNotReturn]
    private static void Fail(string message) => throw new InvalidOperationException(message);

    /// <summary>
    /// The generic form can stand where a value is expected, such as a switch arm or a return,
    /// while still always throwing.
    /// </summary>
    [DoesNotReturn]
    private static T Fail<T>(string message) => throw new InvalidOperationException(message);
}
