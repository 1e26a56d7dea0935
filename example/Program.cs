// The example host: renders both user menus on one page, with the stand-ins from stubs/ filled
// from configuration (appsettings.json or the command line).
using System.Security.Claims;
using Example;
using Microsoft.AspNetCore.Components.Authorization;
using Volo.Abp.AspNetCore.Components.Web.Security;
using Volo.Abp.Http.Client;
using Volo.Abp.MultiTenancy;
using Volo.Abp.UI.Navigation;
using Volo.Abp.Users;

var builder = WebApplication.CreateBuilder(args);
// Serves the framework script (_framework/blazor.web.js) from the build output in any environment.
builder.WebHost.UseStaticWebAssets();
var configuration = builder.Configuration;

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
builder.Services.AddLocalization();
builder.Services.AddAuthorizationCore();
builder.Services.AddCascadingAuthenticationState();

var userMenu = new ApplicationMenu(StandardMenus.User);
configuration.GetSection("UserMenu").Bind(userMenu.Items);
builder.Services.AddSingleton<ICurrentUser>(configuration.GetSection("CurrentUser").Get<CurrentUser>() ?? new CurrentUser());
builder.Services.AddSingleton<ICurrentTenant>(configuration.GetSection("CurrentTenant").Get<CurrentTenant>() ?? new CurrentTenant());
builder.Services.AddSingleton<IMenuManager>(new MenuManager(userMenu));
builder.Services.AddSingleton<IRemoteServiceConfigurationProvider>(new RemoteServiceConfigurationProvider(
    configuration.GetSection("RemoteServices").Get<Dictionary<string, RemoteServiceConfiguration>>() ?? new()));
builder.Services.AddSingleton<ApplicationConfigurationChangedService>();
builder.Services.AddScoped<AuthenticationStateProvider, ConfiguredUserAuthenticationStateProvider>();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();

/// <summary>The host's sign-in part: the configured user is signed in when it has an Id.</summary>
class ConfiguredUserAuthenticationStateProvider(ICurrentUser user) : AuthenticationStateProvider
{
    public override Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        var identity = user.Id.HasValue
            ? new ClaimsIdentity([new Claim(ClaimTypes.Name, user.UserName ?? "")], "Configured")
            : new ClaimsIdentity();
        return Task.FromResult(new AuthenticationState(new ClaimsPrincipal(identity)));
    }
}
