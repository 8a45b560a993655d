/*
 * Finds by reflection every concrete ISequenceAction in StartAction's namespace and resolves them
 * all from a container. It then checks that SequenceActionRegistry builds one descriptor per
 * action and reads a few known descriptors.
 */
using IxvoRia.Api.Configuration;
using IxvoRia.Api.Services.Sequencing;
using IxvoRia.Api.Services.Sequencing.Actions;
using IxvoRia.Api.Services.Sequencing.Scripting;
using Microsoft.Extensions.DependencyInjection;

namespace IxvoRia.Tests.Sequencing;

public class SequenceActionRegistryTests
{
    [Fact]
    public void Every_built_in_action_resolves_and_passes_the_palette_checks()
    {
        // These registrations give the provider services it can supply when it constructs the
        // action types listed below.
        var services = new ServiceCollection().AddLogging();
        services.AddOptions<AppSettings>();
        services.AddSingleton(TimeProvider.System);
        services.AddSingleton<SequenceValueTypeRegistry>();
        services.AddSingleton<JsScriptRunner>();
        services.AddSingleton<PythonDetector>();
        services.AddSingleton<PythonScriptRunner>();
        services.AddSingleton<ActiveCaptureRegistry>();
        services.AddSingleton<ConfiguredSiteLocationProvider>();
        services.AddSingleton<ISiteLocationProvider>(sp => sp.GetRequiredService<ConfiguredSiteLocationProvider>());
        // Using reflection means a new action class added to that namespace is included here
        // without editing the test.
        var builtIn = typeof(StartAction).Assembly.GetTypes()
            .Where(t => t.Namespace == typeof(StartAction).Namespace && typeof(ISequenceAction).IsAssignableFrom(t) && !t.IsAbstract)
            .ToList();
        foreach (var type in builtIn)
            services.AddSingleton(typeof(ISequenceAction), type);
        using var provider = services.BuildServiceProvider();

        var registry = new SequenceActionRegistry(provider.GetServices<ISequenceAction>());

        // Equal counts show that each registered action produced a descriptor in the registry.
        Assert.Equal(builtIn.Count, registry.Descriptors.Count);
        // MountSlew must be found and must need a rig, End has no out ports, and Start has exactly
        // the single Out port.
        Assert.True(registry.TryGet("MountSlew", out var slew) && slew.Descriptor.RequiresRig);
        Assert.Empty(registry.Get("End").Descriptor.OutPorts);
        Assert.Equal([SequencePorts.Out], registry.Get("Start").Descriptor.OutPorts);
    }
}
