// Stand-in for the framework's current-tenant service: the tenant that the host sets, if any.
namespace Volo.Abp.MultiTenancy;

public interface ICurrentTenant
{
    string? Name { get; }

    bool IsAvailable { get; }
}

public class CurrentTenant : ICurrentTenant
{
    public string? Name { get; set; }

    public bool IsAvailable => !string.IsNullOrEmpty(Name);
}
