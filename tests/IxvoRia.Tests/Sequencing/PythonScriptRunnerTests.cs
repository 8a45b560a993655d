/*
 * Runs real scripts in the python3 found on the test machine through PythonScriptRunner. It checks
 * what a script can read, which variable writes come back, and how each kind of failure is
 * classified.
 */
using System.Text.Json;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Scripting;

namespace IxvoRia.Tests.Sequencing;

/// <summary>Runs scripts in this machine's python3, as a Script step does.</summary>
public class PythonScriptRunnerTests
{
    private static readonly PythonScriptRunner Runner = new(PythonDetector.Shared);

    /// <summary>
    /// Clone detaches the element from its JsonDocument, so the value stays usable independently of
    /// the document.
    /// </summary>
    private static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();

    [Fact]
    public async Task A_script_reads_inputs_and_variables_and_writes_back_only_what_changed()
    {
        // When no interpreter is found, the assertion fails rather than the test being skipped, so
        // a missing python3 shows up as a failure.
        Assert.True(Runner.IsAvailable, "python3 is needed on this machine");
        // The three lists line up with how the script uses them: Exposure is read through
        // SequenceInput, Total is written through SequenceOutput, and Seen is written through
        // Locals.
        var variables = new SequenceVariableView(
            [new SequenceVariableEntry("Exposure", "Double", Json("30"))],
            [new SequenceVariableEntry("Total", "Int", Json("1"))],
            [new SequenceVariableEntry("Seen", "Int", Json("7"))]);

        // Worked example: a is 21, so doubled is 42. Exposure is 30, so Total becomes 31. Seen is
        // set to 7, the value it already holds. log('done', 1) is expected to appear as "done 1".
        var result = await Runner.RunAsync(
            "outputs['doubled'] = inputs['a'] * 2\nSequenceOutput['Total'] = SequenceInput['Exposure'] + 1\nLocals['Seen'] = 7\nlog('done', 1)",
            new Dictionary<string, JsonElement> { ["a"] = Json("21") }, ["doubled", "missing"],
            TimeSpan.FromSeconds(30), variables: variables);

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(42, result.Outputs["doubled"].GetInt32());
        // "missing" was requested as an output but the script never set it, so it is reported in
        // Missing rather than in Outputs.
        Assert.Equal(["missing"], result.Missing);
        Assert.Equal(["done 1"], result.Log);
        Assert.Equal(31, Assert.Single(result.VariableWrites!, w => w.Key == "Total").Value.GetDouble());
        // Seen was written with the same value it already had, so it is not counted as a change
        // and is not written back.
        Assert.DoesNotContain("Seen", result.VariableWrites!.Keys);
    }

    [Theory]
    [InlineData("def broken(:\n  pass", PythonScriptFailure.Failed, "SyntaxError")]
    [InlineData("raise ValueError('no focus')", PythonScriptFailure.Failed, "ValueError: no focus")]
    [InlineData("print('hello')", PythonScriptFailure.BadOutput, "standard output")]
    [InlineData("import time\ntime.sleep(30)", PythonScriptFailure.Timeout, "did not finish")]
    public async Task Failures_are_told_apart(string source, PythonScriptFailure failure, string message)
    {
        // The two-second limit is short enough for the 30-second sleep to time out, while the
        // other three scripts end long before it.
        var result = await Runner.RunAsync(source, new Dictionary<string, JsonElement>(), [], TimeSpan.FromSeconds(2));

        // The cases separate a syntax error and a raised exception, which are both Failed, from
        // printing to standard output (BadOutput) and running past the limit (Timeout).
        Assert.Equal(failure, result.Failure);
        Assert.Contains(message, result.ErrorMessage);
    }
}
