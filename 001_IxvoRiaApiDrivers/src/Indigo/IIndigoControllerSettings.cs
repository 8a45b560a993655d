/*
 * Looks up Indigo settings per controller id: selection JSON and SMB-share presence.
 */
namespace IxvoRia.Api.Drivers.Indigo;

public interface IIndigoControllerSettings
{
    string SelectionJsonFor(Guid controllerId);

    bool HasSmbShare(Guid controllerId);
}
