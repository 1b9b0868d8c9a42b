using SolleTor.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;

namespace SolleTor.Configuration;

/// <summary>Registers registry policy overrides after JSON so they win.</summary>
public static class RegistryConfigurationExtensions
{
    /// <summary>
    /// Inserts registry values right after the last JSON source so registry policy wins over JSON.
    /// Without a store, the source's default <c>HklmRegistryStore</c> is used.
    /// </summary>
    public static IConfigurationBuilder AddSolleTorRegistryOverrides(
        this IConfigurationBuilder builder,
        IRegistryStore? store = null)
    {
        var registrySource = new RegistryConfigurationSource();
        if (store is not null)
            registrySource.Store = store;

        // Configuration reads later sources over earlier ones, so placing registry after every
        // JSON file lets policy override them while sources added after JSON still override
        // policy.
        var sources = builder.Sources;
        var lastJson = -1;
        for (var i = 0; i < sources.Count; i++)
        {
            if (sources[i] is JsonConfigurationSource)
                lastJson = i;
        }

        // With no JSON source, the registry goes last and outranks everything added so far.
        if (lastJson >= 0)
            sources.Insert(lastJson + 1, registrySource);
        else
            sources.Add(registrySource);

        return builder;
    }
}
