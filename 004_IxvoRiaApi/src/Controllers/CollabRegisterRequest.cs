/*
 * Registration request carrying nullable collaborator and telescope names.
 */
namespace IxvoRia.Api.Controllers;
public sealed record CollabRegisterRequest(string? Name, string? TelescopeName);
