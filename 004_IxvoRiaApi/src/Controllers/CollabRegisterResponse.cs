/*
 * Registration reply pairing a return token with its return URL.
 */
namespace IxvoRia.Api.Controllers;
public sealed record CollabRegisterResponse(string ReturnToken, string ReturnUrl);
