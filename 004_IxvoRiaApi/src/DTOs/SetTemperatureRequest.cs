/*
 * Separate temperature request records for buckets and photos, each one integer.
 */
namespace IxvoRia.Api.DTOs;

public record SetBucketTemperatureRequest(int Temperature);
public record SetPhotoTemperatureRequest(int Temperature);
