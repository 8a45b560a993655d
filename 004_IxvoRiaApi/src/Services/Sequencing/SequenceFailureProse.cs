using System.Net.Http;
using System.Net.Sockets;
using IxvoRia.Api.Drivers.Sequencing;

namespace IxvoRia.Api.Services.Sequencing;

/// <summary>
/// Beginner-facing prose for a sequence failure (the "plain prose" retry rule,
/// spec/sequencing-engine-spec.md §8): when the equipment is offline, say
/// exactly that, naming the telescope – never a stack trace or a driver error.
/// Pure with respect to state, so it is unit-testable in isolation.
/// </summary>
public static class SequenceFailureProse
{
    /// <summary>
    /// The message a failed node carries for a beginner. Day-1 unreachable
    /// return: the raw <c>SocketException</c>/timeout message becomes a telescope
    /// name plus a retry affordance. Anything else is returned unchanged – its
    /// own message is the honest account.
    /// </summary>
    public static string Describe(System.Exception exception, SequencerRunContext rig)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Without a rig there is no telescope to name, so the raw message stands even for an
        // unreachable failure.
        if (rig == null || !IsUnreachable(exception))
        {
            return exception.Message;
        }

        string telescope = string.IsNullOrWhiteSpace(rig.TelescopeName)
            ? "The telescope"
            : rig.TelescopeName;
        // A blank host drops the whole " at …" clause, so the sentence never ends in a dangling
        // "at".
        string address = string.IsNullOrWhiteSpace(rig.Host) ? string.Empty : $" at {rig.Host}";

        return $"{telescope} is offline — IxvoRia could not reach it{address}. " +
               $"Switch it on and check it is on the network, then use Retry failed step. " +
               $"({Detail(exception)})";
    }

    /// <summary>True when the chain ends in a timeout or a refused connection.</summary>
    public static bool IsUnreachable(System.Exception exception)
    {
        if (exception is TaskCanceledException && exception.InnerException is TimeoutException)
        {
            return true;
        }

        for (System.Exception current = exception; current != null; current = current.InnerException)
        {
            if (current is TaskCanceledException tce && current.InnerException is TimeoutException)
            {
                return true;
            }

            // The walk goes from the outer exception inward, so an HttpRequestException wrapping a
            // SocketException is caught at the outer level.
            if (current is SocketException or HttpRequestException or TimeoutException)
            {
                return true;
            }
        }

        return false;
    }

    private static string Detail(System.Exception exception)
    {
        System.Exception innermost = exception;
        // Keeps the deepest cause, usually the socket or timeout text, as a short bracketed detail
        // after the friendly sentence.
        while (innermost.InnerException != null)
        {
            innermost = innermost.InnerException;
        }

        return innermost.Message;
    }
}
