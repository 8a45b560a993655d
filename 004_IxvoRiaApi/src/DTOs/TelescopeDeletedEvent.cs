/*
 * An immutable record that holds only the Guid of a deleted telescope.
 */
namespace IxvoRia.Api.DTOs;

public record TelescopeDeletedEvent(Guid Id);
