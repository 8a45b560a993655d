/*
 * Shares the names and limits that the host and a Python debugger harness use, and builds that
 * harness as Python source with the constants written in as literals. In the generated code, a
 * line tracer watches each line event in frames whose file name is '<script>'. It stops at a
 * snapped breakpoint line or wherever the current step mode allows, then parks in a pump that
 * writes a paused frame and reads JSON commands, one per line, from standard input. Evaluate and
 * setBreakpoints commands get a reply while the script stays paused. Any other command sets the
 * step mode, records the current stack depth and resumes.
 */
namespace IxvoRia.Api.Services.Sequencing.Scripting;

/// <summary>
/// The line protocol between the Python Script item's debugger harness and the host:
/// the frame types the harness writes, the command kinds the host sends, and the limits
/// that bound how values are rendered.
/// </summary>
internal static class PythonDebugProtocol
{
    /// <summary>
    /// Values for the 'type' field of frames the harness writes: effective answers setBreakpoints
    /// with the sorted, snapped lines, and paused carries the stop line plus the rendered frame
    /// stack from innermost outward.
    /// </summary>
    public const string FrameEffective = "effective";
    public const string FramePaused = "paused";
    /// <summary>
    /// Sent for each evaluate command, echoing the command's 'id' and carrying either 'value' (the
    /// rendered result) or 'error' as "ExceptionType: message".
    /// </summary>
    public const string FrameEvaluated = "evaluated";
    public const string FrameResult = "result";

    /// <summary>
    /// Values of a command's 'kind' field. Anything other than the three step kinds, including
    /// continue or an unrecognised kind, clears the step mode, so only breakpoints stop the script
    /// afterwards.
    /// </summary>
    public const string CommandContinue = "continue";
    /// <summary>
    /// The step kinds are judged against the stack depth recorded when the command arrived. Paused
    /// at depth 2, stepOver stops at the next line at depth 2 or less, so it runs through a call at
    /// depth 3. stepOut waits for depth 1, and stepInto stops at the very next traced line.
    /// </summary>
    public const string CommandStepOver = "stepOver";
    public const string CommandStepInto = "stepInto";
    public const string CommandStepOut = "stepOut";
    /// <summary>
    /// The requested lines replace the breakpoint set. Each is moved forward to the first line that
    /// holds code, and one past the last code line is dropped, so a request for [3, 99] against
    /// code lines [1, 4, 7] takes effect as [4].
    /// </summary>
    public const string CommandSetBreakpoints = "setBreakpoints";
    /// <summary>
    /// The expression is evaluated with the paused frame's globals and locals, and the script stays
    /// paused afterwards. A failed JSON line is skipped without a reply, but a failing expression
    /// still gets an evaluated frame.
    /// </summary>
    public const string CommandEvaluate = "evaluate";

    /// <summary>
    /// How deep a structure is rendered. A budget, not a correctness limit — a cyclic
    /// object is caught by the renderer's <c>seen</c> set, not by depth.
    /// </summary>
    public const int MaxDepth = 16;

    /// <summary>
    /// Only the first 200 names of a frame's locals are taken, and dunder and _debug_ names are
    /// filtered out after that cut. A scope can therefore show fewer than 200 bindings even when
    /// more user names exist.
    /// </summary>
    public const int MaxBindingsPerScope = 200;
    /// <summary>
    /// A string longer than this is shown as the repr of its first 1000 characters plus its full
    /// length: a 1500-character string ends with "… (1500 chars)". Other repr text is cut to 1000
    /// characters and ends with "…".
    /// </summary>
    public const int MaxValueChars = 1000;
    /// <summary>
    /// Dicts, lists, tuples and sets show at most this many entries, then ", …" if there were more.
    /// Tuples and sets are drawn in square brackets like lists, and dict keys are printed with %s
    /// rather than repr.
    /// </summary>
    public const int MaxCollectionItems = 100;

    /// <summary>Cap on the length of a single protocol line.</summary>
    public const int MaxLineChars = 4 * 1024 * 1024;

    /// <summary>
    /// The debugger harness, as PYTHON SOURCE: breakpoint line discovery and snapping, value
    /// rendering, frame collection, the pause loop that reads commands from standard input,
    /// and the line tracer that decides where to stop.
    ///
    /// Rendering lives in Python because only Python has the live objects. Dicts, lists,
    /// tuples and sets are walked up to the limits above; anything else is shown by its
    /// <c>repr</c> and never walked.
    /// </summary>
    /// <param name="protocolStreamVariable">The Python expression of the stream protocol frames are written to.</param>
    public static string Harness(string protocolStreamVariable) => $$"""
        import dis


        def _debug_valid_lines(code):
            # dis.findlinestarts, NOT code.co_lines(): the latter is 3.10+, and PythonDetector
            # accepts any Python 3. A 3.8 box would crash here on the first breakpoint.
            lines = set()
            stack = [code]
            while stack:
                current = stack.pop()
                for _offset, line in dis.findlinestarts(current):
                    if line:
                        lines.add(line)
                for constant in current.co_consts:
                    if hasattr(constant, 'co_code'):
                        stack.append(constant)
            return sorted(lines)


        def _debug_snap(requested, valid):
            # Forward to the nearest line that can actually hold a breakpoint. Clicking the blank
            # line above a statement means "stop before this runs"; snapping backwards would stop
            # before something already read past. Past the end is dropped — nothing to stop at.
            snapped = []
            for line in requested:
                for candidate in valid:
                    if candidate >= line:
                        if candidate not in snapped:
                            snapped.append(candidate)
                        break
            return sorted(snapped)


        def _debug_render(value, depth=0, seen=None):
            if seen is None:
                seen = set()
            if value is None or isinstance(value, bool):
                return repr(value)
            if isinstance(value, (int, float)):
                return repr(value)
            if isinstance(value, str):
                if len(value) > {{MaxValueChars}}:
                    return repr(value[:{{MaxValueChars}}]) + ' … (%d chars)' % len(value)
                return repr(value)
            if depth >= {{MaxDepth}}:
                return '…'
            marker = id(value)
            if marker in seen:
                return '<circular>'
            seen = seen | {marker}
            try:
                if isinstance(value, dict):
                    parts = []
                    for key in list(value)[:{{MaxCollectionItems}}]:
                        parts.append('%s: %s' % (key, _debug_render(value[key], depth + 1, seen)))
                    suffix = ', …' if len(value) > {{MaxCollectionItems}} else ''
                    return '{%s%s}' % (', '.join(parts), suffix)
                if isinstance(value, (list, tuple, set)):
                    items = list(value)[:{{MaxCollectionItems}}]
                    rendered = [_debug_render(item, depth + 1, seen) for item in items]
                    suffix = ', …' if len(value) > {{MaxCollectionItems}} else ''
                    return '[%s%s]' % (', '.join(rendered), suffix)
                # Anything else — a class, a module, a file handle — as its repr. NEVER walked:
                # a debugger that tried to serialize an arbitrary object graph would produce a
                # wall of nothing and might well hang on a property.
                text = repr(value)
            except BaseException:
                return '<unreadable>'
            if len(text) > {{MaxValueChars}}:
                text = text[:{{MaxValueChars}}] + '…'
            return text


        def _debug_frames(frame):
            frames = []
            current = frame
            while current is not None and current.f_code.co_filename == '<script>':
                scopes = []
                # Dunders and the harness's own names are dropped. At module level f_locals IS
                # f_globals, so without this the frame opens with __builtins__ — the entire
                # standard library, ahead of the two variables the user actually wrote.
                locals_names = [n for n in list(current.f_locals)[:{{MaxBindingsPerScope}}]
                                if not n.startswith('_debug_') and not n.startswith('__')]
                if locals_names:
                    scopes.append({
                        'kind': 'Local',
                        'bindings': [{'name': n, 'value': _debug_render(current.f_locals[n])}
                                     for n in locals_names],
                    })
                # The script's own globals — inputs, outputs, log — and nothing the interpreter
                # brought with it. Same rule as the JavaScript side, same reason: the three that
                # matter must not be buried under the builtins.
                wanted = [n for n in ('inputs', 'outputs', 'log') if n in current.f_globals]
                if wanted and current.f_back is None:
                    scopes.append({
                        'kind': 'Script',
                        'bindings': [{'name': n, 'value': _debug_render(current.f_globals[n])}
                                     for n in wanted],
                    })
                frames.append({
                    'function': current.f_code.co_name if current.f_code.co_name != '<module>' else '(script)',
                    'line': current.f_lineno,
                    'scopes': scopes,
                })
                current = current.f_back
            return frames


        class _DebugState(object):
            def __init__(self, breakpoints, valid):
                self.valid = valid
                self.breaks = set(_debug_snap(breakpoints, valid))
                self.mode = None          # None | 'over' | 'into' | 'out'
                self.depth_at_command = 0


        def _debug_depth(frame):
            depth = 0
            current = frame
            while current is not None:
                depth += 1
                current = current.f_back
            return depth


        def _debug_send(payload):
            {{protocolStreamVariable}}.write(json.dumps(payload, default=_encode) + '\n')
            {{protocolStreamVariable}}.flush()


        def _debug_pump(frame, state):
            # THE PARK. A blocking readline on the script's own thread — the same mailbox rule
            # the JavaScript side follows, with the mailbox happening to be a pipe. Killing the
            # process releases it, which is how cancel works.
            _debug_send({'type': '{{FramePaused}}', 'line': frame.f_lineno,
                         'frames': _debug_frames(frame)})
            while True:
                line = sys.stdin.readline()
                if not line:
                    # The host closed the pipe: nothing is coming, so run on rather than block
                    # forever on a conversation that has ended.
                    state.mode = None
                    return
                try:
                    command = json.loads(line)
                except ValueError:
                    continue
                kind = command.get('kind')
                if kind == '{{CommandEvaluate}}':
                    try:
                        # Expressions only, in the paused frame. Assignments to LOCALS may not
                        # stick before PEP 667 (fast locals are a copy) — the console says so.
                        value = eval(command.get('expression') or '', frame.f_globals, frame.f_locals)
                        _debug_send({'type': '{{FrameEvaluated}}', 'id': command.get('id'),
                                     'value': _debug_render(value)})
                    except BaseException as problem:
                        _debug_send({'type': '{{FrameEvaluated}}', 'id': command.get('id'),
                                     'error': '%s: %s' % (type(problem).__name__, problem)})
                    continue
                if kind == '{{CommandSetBreakpoints}}':
                    state.breaks = set(_debug_snap(command.get('lines') or [], state.valid))
                    _debug_send({'type': '{{FrameEffective}}', 'lines': sorted(state.breaks)})
                    continue
                if kind == '{{CommandStepOver}}':
                    state.mode = 'over'
                elif kind == '{{CommandStepInto}}':
                    state.mode = 'into'
                elif kind == '{{CommandStepOut}}':
                    state.mode = 'out'
                else:
                    state.mode = None
                state.depth_at_command = _debug_depth(frame)
                return


        def _debug_make_tracer(state):
            def tracer(frame, event, arg):
                if frame.f_code.co_filename != '<script>':
                    return None
                if event != 'line':
                    return tracer

                depth = _debug_depth(frame)
                should_stop = frame.f_lineno in state.breaks
                if not should_stop and state.mode == 'into':
                    should_stop = True
                elif not should_stop and state.mode == 'over':
                    should_stop = depth <= state.depth_at_command
                elif not should_stop and state.mode == 'out':
                    should_stop = depth < state.depth_at_command

                if should_stop:
                    state.mode = None
                    _debug_pump(frame, state)
                return tracer
            return tracer
        """;
}
