/*
 * Request payload holding one flag for auto-accepting new photos.
 */
namespace IxvoRia.Api.DTOs;

public record SetAutoAcceptRequest(bool AutoAcceptNewPhotos);
