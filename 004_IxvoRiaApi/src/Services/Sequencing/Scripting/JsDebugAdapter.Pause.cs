using IxvoRia.Api.Services.Sequencing.Debugging;
using Jint.Runtime.Debugger;

namespace IxvoRia.Api.Services.Sequencing.Scripting;

internal sealed partial class JsDebugAdapter
{
    /// <summary>
    /// Parks the script on its own thread at a breakpoint or step: reports the pause, answers
    /// evaluations and breakpoint changes, and returns how to go on once a resume command arrives.
    /// </summary>
    private StepMode OnPause(object sender, DebugInformation info)
    {
        var line = info.Location.Start.Line;
        var session = _bridge.Session;
        session.EnterPark(_itemId, line, Serialize(info));
        _bridge.ReportPauseAsync(_itemId, line, _ct).GetAwaiter().GetResult();
        try
        {
            while (true)
            {
                var command = session.NextCommandAsync(_ct).AsTask().GetAwaiter().GetResult();
                switch (command.Kind)
                {
                    case DebugCommandKind.Evaluate:
                    case DebugCommandKind.SetVariable:
                        session.Answer(Evaluate(command.Id, command.Expression ?? string.Empty, info));
                        continue;
                    case DebugCommandKind.UpdateBreakpoints:
                        var effective = Snap(command.Lines ?? [], _validLines);
                        ApplyBreakPoints(_engine!, effective);
                        _bridge.ReportEffectiveLinesAsync(_itemId, effective, _ct).GetAwaiter().GetResult();
                        continue;
                    case DebugCommandKind.StepInto:
                        return StepMode.Into;
                    case DebugCommandKind.StepOver:
                        return StepMode.Over;
                    case DebugCommandKind.StepOut:
                        return StepMode.Out;
                    default:
                        return StepMode.None;
                }
            }
        }
        finally
        {
            session.LeavePark();
            _bridge.ReportPauseAsync(_itemId, null, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
