/*
 * Marks an action as a plain action or a watcher root or terminal.
 */
namespace IxvoRia.Api.Services.Sequencing;

public enum SequenceActionRole
{
    Action,
    WatcherRoot,
    WatcherTerminal,
}
