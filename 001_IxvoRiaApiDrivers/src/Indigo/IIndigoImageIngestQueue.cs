/*
 * Hands Indigo image items to an ingest queue; only enqueueing is exposed.
 */
namespace IxvoRia.Api.Drivers.Indigo;

public interface IIndigoImageIngestQueue
{
    void Enqueue(IndigoImageItem item);
}
