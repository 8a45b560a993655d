/*
 * Immutable record pairing an integer position with a double value and error.
 */
namespace IxvoRia.Api.Drivers.Workshop;

public sealed record AutofocusPoint(int Position, double Value, double Error);
