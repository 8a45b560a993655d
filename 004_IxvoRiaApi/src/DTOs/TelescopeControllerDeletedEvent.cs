/*
 * An immutable record that holds only the Guid of a deleted telescope controller.
 */
namespace IxvoRia.Api.DTOs;

public record TelescopeControllerDeletedEvent(Guid Id);
