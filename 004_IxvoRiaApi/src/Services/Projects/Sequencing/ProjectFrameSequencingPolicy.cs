using IxvoRia.Api.Models.Projects;

namespace IxvoRia.Api.Services.Projects.Sequencing;

/// <summary>
/// One entry of a project capture plan: a goal/channel/filter/settings
/// combination and its requested frame count.
/// </summary>
public sealed record ProjectCapturePlanEntry(
    Guid GoalId,
    Guid ChannelId,
    string ChannelCode,
    ProjectChannelSelectionMode SelectionMode,
    string? DeviceFilterName,
    double ExposureSeconds,
    int? Gain,
    int Frames);

/// <summary>
/// A snapshot of one acquisition target/channel/filter/exposure (+optional
/// gain) row for project frame sequencing, ready to author into a
/// <see cref="ProjectCapturePlan"/>.
/// </summary>
public sealed record ProjectChannelInput(
    Guid GoalId,
    Guid ChannelId,
    string Channel,
    int FramesRequested,
    int ProjectTargetFrames,
    int AcceptedFramesAtAllocation,
    double ExposureSeconds,
    int? Gain,
    ProjectChannelSelectionMode FilterSelectionMode,
    string? DeviceFilter);

/// <summary>
/// A mutable list of channel rows; ToCapturePlan copies the rows as they stand at the call, so
/// later edits do not change an authored plan.
/// </summary>
public sealed class ProjectChannels : List<ProjectChannelInput>
{
    public ProjectChannels()
    {
    }

    /// <summary>
    /// Copies the given rows into the list in their enumeration order.
    /// </summary>
    public ProjectChannels(IEnumerable<ProjectChannelInput> channels) : base(channels)
    {
    }

    /// <summary>
    /// Authors the capture plan from this channel snapshot, keeping each
    /// entry's requested frame count.
    /// </summary>
    public ProjectCapturePlan ToCapturePlan()
    {
        // Entries follow list order, one per row with no merging, so duplicate rows become
        // duplicate entries and an empty list yields an empty plan. Only FramesRequested is
        // carried over; ProjectTargetFrames and AcceptedFramesAtAllocation are dropped.
        var entries = AsReadOnly()
            .Select(channel => new ProjectCapturePlanEntry(
                channel.GoalId,
                channel.ChannelId,
                channel.Channel,
                channel.FilterSelectionMode,
                channel.DeviceFilter,
                channel.ExposureSeconds,
                channel.Gain,
                channel.FramesRequested))
            .ToArray();
        // The plan is always created at version 1; nothing here reads or bumps an earlier version,
        // so a re-authored plan starts over at 1.
        return new ProjectCapturePlan(1, entries);
    }
}

/// <summary>
/// One allocated frame: which goal/channel/filter/exposure (+gain) a frame
/// ordinal was assigned to, out of the planned frames.
/// </summary>
public sealed record ProjectAllocatedFrame(
    int Version,
    Guid GoalId,
    Guid ChannelId,
    string ChannelCode,
    ProjectChannelSelectionMode SelectionMode,
    string? DeviceFilterName,
    double ExposureSeconds,
    int? Gain,
    int FrameOrdinal,
    int PlannedFrames);
