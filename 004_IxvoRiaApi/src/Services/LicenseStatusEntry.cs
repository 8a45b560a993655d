/*
 * Declares an immutable record that carries a license status snapshot: activation and validity
 * flags, expiry text, telescope limit and count, and a message.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using IxvoRia.Api.Data;
using IxvoRia.Api.Models;

namespace IxvoRia.Api.Services;

/// <summary>
/// IsOverTelescopeLimit is stored as given rather than computed from TelescopeCount and
/// TelescopeLimit; any of the last four arguments that are left out default to false or null.
/// </summary>
public record LicenseStatusEntry(bool IsActivated, bool IsValid, string ExpiresAt, int TelescopeLimit, int TelescopeCount, bool IsDevMode, string Message, bool IsOfflineLocked = false, string? LicenseKeyMasked = null, string? Kind = null, bool IsOverTelescopeLimit = false);
