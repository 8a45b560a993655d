/*
 * Request record holding one nullable dark bucket id for the default.
 */
namespace IxvoRia.Api.DTOs;

public record SetDefaultDarkBucketRequest(Guid? DarkBucketId);
