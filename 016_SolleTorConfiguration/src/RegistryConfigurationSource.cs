/*
 * Builds a RegistryConfigurationProvider over Store, which defaults to HklmRegistryStore; assign
 * Store before Build to read from another store.
 */
using SolleTor.Configuration.Abstractions;
using Microsoft.Extensions.Configuration;

namespace SolleTor.Configuration;

public sealed class RegistryConfigurationSource : IConfigurationSource
{
    public IRegistryStore Store { get; set; } = new HklmRegistryStore();

    public IConfigurationProvider Build(IConfigurationBuilder builder)
        => new RegistryConfigurationProvider(Store);
}
