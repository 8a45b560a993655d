using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.FeatureFlags;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Wires up the feature-flag consumer: options, HTTP factory, cache,
    /// background startup service, and the consumer abstraction. Reads the
    /// licensing-server URL from the static <c>FeatureFlags</c> section.
    /// </summary>
    public static IServiceCollection AddFeatureFlags(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        services
            .AddOptions<FeatureFlagOptions>()
            .Bind(configuration.GetSection(FeatureFlagOptions.SectionName));

        services.AddHttpClient();
        services.AddSingleton<FeatureFlagCache>();
        // Registered once as a concrete singleton so the interface and hosted service resolve to
        // the same instance and share its cache and startup task.
        services.AddSingleton<FeatureFlagService>();
        services.AddSingleton<IFeatureFlagService>(sp => sp.GetRequiredService<FeatureFlagService>());
        // Factory registration reuses the singleton; registering the type directly would start a
        // second, separate instance.
        services.AddHostedService(sp => sp.GetRequiredService<FeatureFlagService>());

        return services;
    }
}
