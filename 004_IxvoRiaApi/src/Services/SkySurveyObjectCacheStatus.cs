/*
 * Snapshot of object-cache progress: a download flag, available and total counts, and an optional
 * error text.
 */
using Microsoft.Extensions.Options;
using System.Collections.Concurrent;
using System.Text.Json;

namespace IxvoRia.Api.Services;

public sealed record SkySurveyObjectCacheStatus(bool Downloading, int Available, int Total, string? Error);
