// Stand-in for the framework's notice that the application configuration (user, tenant, menus)
// has changed.
using System;

namespace Volo.Abp.AspNetCore.Components.Web.Security;

public class ApplicationConfigurationChangedService
{
    public event Action? Changed;

    public void NotifyChanged()
    {
        Changed?.Invoke();
    }
}
