/*
 * Forwards support-ticket requests to SupportProxyService and hands the upstream response back
 * unchanged. Each action maps a local route to an upstream path and method. POST bodies are taken
 * as raw JSON and re-encoded as UTF-8 bytes, and GETs send an empty body.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using IxvoRia.Api.Services;
using Microsoft.AspNetCore.Mvc;

namespace IxvoRia.Api.Controllers;

[ApiController]
[Route("api/support")]
public class SupportController : ControllerBase
{
    /// <summary>
    /// All endpoints under this controller proxy to the support
    /// ticketing service.
    /// </summary>
    private readonly SupportProxyService _proxy;

    public SupportController(SupportProxyService proxy)
    {
        _proxy = proxy;
    }

    [HttpGet("tickets")]
    public Task<IActionResult> List(CancellationToken ct)
        => Forward(HttpMethod.Get, "/tickets", Empty, ct);

    /// <summary>
    /// The guid constraint keeps "tickets/unread-count" from matching this route, so that path
    /// reaches UnreadCount, and a non-GUID id gets 404 without reaching the proxy.
    /// </summary>
    [HttpGet("tickets/{id:guid}")]
    public Task<IActionResult> Get(Guid id, CancellationToken ct)
        => Forward(HttpMethod.Get, $"/tickets/{id}", Empty, ct);

    [HttpGet("tickets/unread-count")]
    public Task<IActionResult> UnreadCount(CancellationToken ct)
        => Forward(HttpMethod.Get, "/tickets/unread-count", Empty, ct);

    [HttpPost("tickets")]
    public Task<IActionResult> Create([FromBody] JsonElement body, CancellationToken ct)
        => Forward(HttpMethod.Post, "/tickets", Serialize(body), ct);

    [HttpPost("tickets/{id:guid}/messages")]
    public Task<IActionResult> AppendMessage(Guid id, [FromBody] JsonElement body, CancellationToken ct)
        => Forward(HttpMethod.Post, $"/tickets/{id}/messages", Serialize(body), ct);

    /// <summary>
    /// Copies the upstream status code, content type and body into a ContentResult, so upstream
    /// error statuses reach the client as they are.
    /// </summary>
    private async Task<IActionResult> Forward(HttpMethod method, string path, byte[] body, CancellationToken ct)
    {
        var response = await _proxy.ForwardAsync(method, path, body, ct);
        return new ContentResult
        {
            StatusCode = response.StatusCode,
            ContentType = response.ContentType,
            Content = response.Body
        };
    }

    /// <summary>
    /// GetRawText returns the JSON text of the bound element without binding it to a model, so
    /// whatever JSON the client sent is forwarded.
    /// </summary>
    private static byte[] Serialize(JsonElement element)
        => Encoding.UTF8.GetBytes(element.GetRawText());

    /// <summary>
    /// One shared zero-length array serves as the body of every GET forward.
    /// </summary>
    private static readonly byte[] Empty = Array.Empty<byte>();
}
