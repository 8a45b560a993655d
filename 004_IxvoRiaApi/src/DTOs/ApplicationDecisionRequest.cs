/*
 * Carries an optional reason sent with a decision on an application.
 */
namespace IxvoRia.Api.DTOs;

public record ApplicationDecisionRequest(string? Reason);
