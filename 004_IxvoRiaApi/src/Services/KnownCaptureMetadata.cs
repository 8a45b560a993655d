using System.Linq;
using System.Net.Http;
using IxvoRia.Api.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace IxvoRia.Api.Services;

/// <summary>
/// Lightweight record holding capture metadata extracted from file filenames
/// </summary>
public sealed record KnownCaptureMetadata(
    string? Filter = null,
    double? ExposureSeconds = null,
    int? Gain = null,
    int? Temperature = null
);
