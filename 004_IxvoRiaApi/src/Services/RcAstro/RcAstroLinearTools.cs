using IxvoRia.Api.DTOs;

namespace IxvoRia.Api.Services.RcAstro;

/// <summary>
/// The RC-Astro products that run on the linear image during processing (BlurXTerminator, then
/// NoiseXTerminator), as selected in <see cref="ProcessingOptions"/>, and whether the installed
/// tools can run them.
/// </summary>
public static class RcAstroLinearTools
{
    /// <summary>The selected linear tools in the order they run: product key, display name and options.</summary>
    public static IReadOnlyList<(string Product, string Name, RcAstroToolOptions Options)> For(ProcessingOptions? options)
    {
        var tools = new List<(string, string, RcAstroToolOptions)>();
        if (options?.BlurXTerminator is { } blur) tools.Add(("blurx", "BlurXTerminator", blur));
        if (options?.NoiseXTerminator is { } noise) tools.Add(("noisex", "NoiseXTerminator", noise));
        return tools;
    }

    /// <summary>
    /// Why a selected tool can't run, or null when all can: the tools are missing or not ready
    /// (tool "rc-astro"), or a product is not in the installed release or not licensed (tool = its key).
    /// </summary>
    public static (string Tool, string Message)? Problem(ProcessingOptions? options, RcAstroStatus? status)
    {
        var tools = For(options);
        if (tools.Count == 0) return null;
        if (status is null || status.State != "Ready")
            return ("rc-astro", status?.Message ?? "Install the RC-Astro command-line tools before processing with BlurXTerminator or NoiseXTerminator.");

        foreach (var (product, name, _) in tools)
        {
            var entry = status.Product(product);
            if (entry is null)
                return (product, $"The installed RC-Astro tools do not include {name}.");
            if (!entry.Usable)
                return (product, $"{name} is not licensed on this computer. Activate it under Settings → RC-Astro tools." +
                    (string.IsNullOrWhiteSpace(entry.Message) ? "" : " (" + entry.Message.Trim() + ")"));
        }
        return null;
    }
}
