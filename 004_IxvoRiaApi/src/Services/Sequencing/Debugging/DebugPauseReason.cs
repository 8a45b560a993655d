/*
 * Names why a debugged run paused; JSON carries each reason by its name.
 */
using System.Text.Json.Serialization;

namespace IxvoRia.Api.Services.Sequencing.Debugging;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DebugPauseReason
{
    Breakpoint,
    Step,

    /// <summary>The pause-wish / a-debugger-is-waiting.</summary>
    User,
}
