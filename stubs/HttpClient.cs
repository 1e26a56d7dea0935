// Stand-in for the framework's remote service configuration: the base addresses of the remote
// services, by name, that the host gives the provider.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Volo.Abp.Http.Client;

public class RemoteServiceConfiguration
{
    public string BaseUrl { get; set; } = "";
}

public interface IRemoteServiceConfigurationProvider
{
    Task<RemoteServiceConfiguration?> GetConfigurationOrDefaultOrNullAsync(string name);
}

/// <summary>Answers with the named configuration, else the "Default" one, else null.</summary>
public class RemoteServiceConfigurationProvider : IRemoteServiceConfigurationProvider
{
    private readonly IDictionary<string, RemoteServiceConfiguration> _configurations;

    public RemoteServiceConfigurationProvider(IDictionary<string, RemoteServiceConfiguration> configurations)
    {
        _configurations = configurations;
    }

    public Task<RemoteServiceConfiguration?> GetConfigurationOrDefaultOrNullAsync(string name)
    {
        if (_configurations.TryGetValue(name, out var configuration) ||
            _configurations.TryGetValue("Default", out configuration))
        {
            return Task.FromResult<RemoteServiceConfiguration?>(configuration);
        }

        return Task.FromResult<RemoteServiceConfiguration?>(null);
    }
}
