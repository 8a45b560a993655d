/*
 * Separate gain request records for buckets and photos, each one integer.
 */
namespace IxvoRia.Api.DTOs;

public record SetBucketGainRequest(int Gain);
public record SetPhotoGainRequest(int Gain);
