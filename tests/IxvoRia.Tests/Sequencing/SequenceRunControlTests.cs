/*
 * Checks that when the same sequence id is registered twice, unregistering the older registration
 * leaves the newer one in control: a cancel still reaches it and its debug session stays.
 */
using IxvoRia.Api.Services.Sequencing;
using Microsoft.Extensions.Logging.Abstractions;

namespace IxvoRia.Tests.Sequencing;

public class SequenceRunControlTests
{
    [Fact]
    public async Task An_older_run_ending_leaves_the_newer_run_under_the_same_id_in_control()
    {
        var control = new SequenceRunControl((_, _, _) => Task.CompletedTask, NullLogger<SequenceRunControl>.Instance);
        var id = Guid.NewGuid();
        var older = control.Register(id);
        var newer = control.Register(id);
        var session = control.DebugSessionFor(id);

        // Passing the older registration is what lets Unregister tell the two runs under one id
        // apart.
        control.Unregister(id, older);
        await control.RequestCancelAsync(id, CancellationToken.None);

        Assert.True(newer.IsCancellationRequested);
        Assert.Same(session, control.TryGetDebugSession(id));
    }
}
