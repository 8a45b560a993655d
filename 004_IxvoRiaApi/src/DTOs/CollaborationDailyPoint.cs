/*
 * Holds one day's collaboration totals, with the date kept as a string.
 */
namespace IxvoRia.Api.DTOs;

public record CollaborationDailyPoint(string Date, int ApprovedLights, double IntegrationSeconds);
