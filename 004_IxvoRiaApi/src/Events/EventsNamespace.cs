// The sequencer actions import IxvoRia.Api.Events but take no type from it (their progress goes
// through SequenceActionContext); the namespace is declared here so that import resolves.
namespace IxvoRia.Api.Events
{
}
