/*
 * Request record holding one nullable flat bucket id for the default.
 */
namespace IxvoRia.Api.DTOs;

public record SetDefaultFlatBucketRequest(Guid? FlatBucketId);
