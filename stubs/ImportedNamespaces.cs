// Stand-ins for framework namespaces that the components import but use nothing from. A namespace
// exists for an importing assembly only when it holds a type, so each holds one empty class.
namespace Volo.Abp.Localization
{
    internal class NamespaceMarker
    {
    }
}

namespace Volo.Abp.DependencyInjection
{
    internal class NamespaceMarker
    {
    }
}

namespace Volo.Abp.AspNetCore.Components.Web.MultiTenancy
{
    internal class NamespaceMarker
    {
    }
}
