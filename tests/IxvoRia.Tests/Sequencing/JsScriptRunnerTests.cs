/*
 * Checks that a script which sets an output array's length to the JavaScript maximum, 2^32−1, gets
 * that array left out of the variable writes, while a normal output array is still written back.
 */
using System.Text.Json;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Scripting;

namespace IxvoRia.Tests.Sequencing;

/// <summary>Runs JavaScript as a Script step does: with the run's variables.</summary>
public class JsScriptRunnerTests
{
    private static readonly JsScriptRunner Runner = new();

    [Fact]
    public async Task A_huge_array_length_is_held_to_the_sandbox_limits_when_read_back()
    {
        var variables = new SequenceVariableView([], [new SequenceVariableEntry("Frames", "String", default)], []);

        // Task.Run with WaitAsync makes a hung read-back fail the test after 30 seconds instead of
        // blocking the run.
        var result = await Task.Run(() => Runner.Run(
            "SequenceOutput.Done = [1, 2]; SequenceOutput.Frames = []; SequenceOutput.Frames.length = 4294967295;",
            new Dictionary<string, JsonElement>(), [], JsSandboxLimits.Default, variables: variables))
            .WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal("[1,2]", result.VariableWrites!["Done"].GetRawText());
        Assert.DoesNotContain("Frames", result.VariableWrites.Keys);
    }
}
