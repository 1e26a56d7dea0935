/*
 * Renders the top-bar user avatar and its drop-down context menu for signed-in users, and a login
 * icon link for everyone else. On initialization it loads the user menu and the profile fields
 * from the injected user, tenant, menu and remote-service providers, then subscribes to navigation
 * and application-configuration-changed events. A configuration change reloads that data and
 * re-renders, while a navigation change only re-renders. The render tree is built by hand: an
 * AuthorizeView chooses between BuildUserContextMenu and BuildLoginLink, and BuildUserContextMenu
 * delegates each user menu item to BuildUserMenuItem. Dispose detaches both event handlers.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Volo.Abp.AspNetCore.Components.Web.Security;
using Volo.Abp.Http.Client;
using Volo.Abp.LeptonX.Shared.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.UI.Navigation;
using Volo.Abp.Users;

namespace Volo.Abp.AspNetCore.Components.MauiBlazor.LeptonXTheme.Components.ApplicationLayout.TopMenu.MainHeader;

public class MainHeaderToolbarUserMenu : ComponentBase, IDisposable
{
    [Inject]
    protected IMenuManager MenuManager { get; set; } = null!;

    [Inject]
    protected ICurrentUser CurrentUser { get; set; } = null!;

    [Inject]
    protected ICurrentTenant CurrentTenant { get; set; } = null!;

    [Inject]
    protected NavigationManager Navigation { get; set; } = null!;

    [Inject]
    protected ApplicationConfigurationChangedService ApplicationConfigurationChangedService { get; set; } = null!;

    [Inject]
    protected IStringLocalizer<LeptonXResource> L { get; set; } = null!;

    [Inject]
    protected IRemoteServiceConfigurationProvider RemoteServiceConfigurationProvider { get; set; } = null!;

    [Inject]
    protected IJSRuntime JsRuntime { get; set; } = null!;

    /// <summary>
    /// Stays unassigned until SetUserMenuAndProfileAsync finishes, and BuildUserContextMenu
    /// enumerates its Items, so the data must be loaded before the authorized branch renders.
    /// </summary>
    protected ApplicationMenu UserMenu { get; set; } = null!;

    protected Guid? UserId { get; set; }

    protected string? UserName { get; set; }

    protected string? TenantName { get; set; }

    /// <summary>
    /// Assigned only when UserId has a value; otherwise it keeps whatever it held before, which is
    /// null on first load.
    /// </summary>
    protected string? ProfileImageUrl { get; set; }

    protected string? UserFullName { get; set; }

    protected string? UserEmail { get; set; }

    /// <summary>
    /// Data is loaded before the handlers are attached, so the first render already has the menu
    /// and profile fields.
    /// </summary>
    protected async override Task OnInitializedAsync()
    {
        await SetUserMenuAndProfileAsync();
        Navigation.LocationChanged += OnLocationChanged;
        ApplicationConfigurationChangedService.Changed += ApplicationConfigurationChanged;
    }

    /// <summary>
    /// Reloads the cached profile fields and then re-renders through InvokeAsync, so
    /// StateHasChanged runs on the renderer's synchronization context even when the event is raised
    /// elsewhere.
    /// </summary>
    private async void ApplicationConfigurationChanged()
    {
        await SetUserMenuAndProfileAsync();
        await InvokeAsync(StateHasChanged);
    }

    private async Task SetUserMenuAndProfileAsync()
    {
        // Every profile field is re-read from CurrentUser and CurrentTenant on each call, so a
        // configuration change replaces stale values in one pass.
        UserMenu = await MenuManager.GetAsync(StandardMenus.User);
        UserId = CurrentUser.Id;
        UserName = CurrentUser.UserName;
        UserFullName = CalculateUserFullName();
        UserEmail = CurrentUser.Email;
        TenantName = CurrentTenant.Name;

        if (UserId.HasValue)
        {
            // When no configuration is found, the null-conditional makes the interpolated prefix
            // empty and the URL becomes the relative path
            // "api/account/profile-picture-file/{UserId}". EnsureEndsWith adds a slash only if
            // BaseUrl lacks one, so a BaseUrl of "X" or "X/" both yield "X/api/...".
            var remoteServiceConfig = await RemoteServiceConfigurationProvider.GetConfigurationOrDefaultOrNullAsync("AbpAccountPublic");
            ProfileImageUrl = $"{remoteServiceConfig?.BaseUrl.EnsureEndsWith('/')}api/account/profile-picture-file/{UserId}";
        }
    }

    protected virtual void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        // Re-render the component on location change to update the active menu item
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Navigates in-app without a forced reload and without replacing the history entry.
    /// </summary>
    protected virtual void BeginSignOut()
    {
        Navigation.NavigateTo("/account/logout", false, false);
    }

    protected virtual async Task NavigateToAsync(string uri, string? target = null)
    {
        // Only the exact target "_blank" opens a new window through the JavaScript "open"
        // function; any other target, including null, navigates within the app.
        if (target == "_blank")
        {
            await JsRuntime.InvokeVoidAsync("open", uri, target);
        }
        else
        {
            Navigation.NavigateTo(uri, false, false);
        }
    }

    /// <summary>
    /// Example: Name "First" and SurName "Last" give "First Last"; an empty Name with SurName
    /// "Last" gives "Last" with no leading space; both empty fall back to UserName.
    /// </summary>
    protected virtual string CalculateUserFullName()
    {

        var sb = new StringBuilder();

        // Start with Name
        if (!CurrentUser.Name.IsNullOrEmpty())
        {
            sb.Append(CurrentUser.Name);
        }

        // Append Surname
        if (!CurrentUser.SurName.IsNullOrEmpty())
        {
            // The separator is added only when a Name is already present, so no stray leading
            // space appears.
            if (sb.Length > 0)
            {
                sb.Append(" ");
            }
            sb.Append(CurrentUser.SurName);
        }

        // Append UserName in if nothing found.
        if (sb.Length == 0)
        {
            // If UserName is also null, nothing is appended and the result is an empty string.
            sb.Append(CurrentUser.UserName);
        }

        // Return the constructed string
        return sb.ToString();
    }

    public void Dispose()
    {
        Navigation.LocationChanged -= OnLocationChanged;
        ApplicationConfigurationChangedService.Changed -= ApplicationConfigurationChanged;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The context argument of both fragments is ignored; the chosen builder method reads the
        // component's cached fields instead. Sequence numbers here and in the helpers are fixed
        // constants the renderer uses to match frames between renders, so they must stay literal
        // and stable.
        builder.OpenComponent<AuthorizeView>(0);
        builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)(context => BuildUserContextMenu));
        builder.AddAttribute(86, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => BuildLoginLink));
        builder.CloseComponent();
    }

    /// <summary>
    /// Emits a wrapper holding the avatar toggle and the context menu; the toggle's
    /// data-lpx-ctx-toggle and the menu's data-lpx-context-menu carry the same value
    /// "user-context-menu".
    /// </summary>
    private void BuildUserContextMenu(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "lpx-avatar-wrapper");

        // Avatar toggle
        builder.OpenElement(4, "a");
        builder.AddAttribute(5, "href", "javascript:void(0)");
        builder.AddAttribute(6, "class", "lpx-avatar-container");
        builder.AddAttribute(7, "data-lpx-ctx-toggle", "user-context-menu");
        {
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "lpx-avatar ");
            {
                builder.OpenElement(10, "img");
                builder.AddAttribute(11, "class", "lpx-avatar-img");
                // Both avatar images use the same ProfileImageUrl and UserName, one in the toggle
                // and one in the menu header.
                builder.AddAttribute(12, "src", ProfileImageUrl);
                builder.AddAttribute(13, "alt", UserName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(14, "\r\n            ");

        // Context menu
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "lpx-context-menu");
        builder.AddAttribute(17, "data-lpx-context-menu", "user-context-menu");

        // Header
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "lpx-context-menu--header");
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "lpx-user-ctx-header");
            {
                builder.OpenElement(22, "div");
                builder.AddAttribute(23, "class", "lpx-user-ctx-img");
                {
                    builder.OpenElement(24, "div");
                    builder.AddAttribute(25, "class", "lpx-avatar ");
                    {
                        builder.OpenElement(26, "img");
                        builder.AddAttribute(27, "class", "lpx-avatar-img");
                        builder.AddAttribute(28, "src", ProfileImageUrl);
                        builder.AddAttribute(29, "alt", UserName);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(30, "\r\n                        ");

                builder.OpenElement(31, "div");
                builder.AddAttribute(32, "class", "lpx-user-ctx-info");
                {
                    builder.OpenElement(33, "span");
                    builder.AddAttribute(34, "class", "lpx-context-menu-user-name");
                    builder.AddContent(35, UserFullName);
                    builder.CloseElement();

                    // The tenant line is rendered only when a tenant is available, and it reads
                    // CurrentTenant.Name directly rather than the cached TenantName.
                    if (CurrentTenant.IsAvailable)
                    {
                        builder.OpenElement(36, "span");
                        builder.AddAttribute(37, "class", "lpx-context-menu-user-tenant");
                        builder.AddContent(38, CurrentTenant.Name);
                        builder.CloseElement();
                    }

                    builder.OpenElement(39, "span");
                    builder.AddAttribute(40, "class", "lpx-context-menu-user-email");
                    builder.AddContent(41, UserEmail);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(42, "\r\n                ");

        // Body with the user menu items
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "lpx-user-ctx-body");
        {
            builder.OpenElement(45, "ul");
            builder.AddAttribute(46, "class", "lpx-nav-menu");
            builder.AddAttribute(47, "id", "toolbar-body-routes");
            // BuildUserMenuItem uses sequence numbers 48 to 65 inside this loop, which is why the
            // markup after the body resumes at 66.
            foreach (var menuItem in UserMenu.Items)
            {
                BuildUserMenuItem(builder, menuItem);
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(66, "\r\n                ");

        // Footer with the logout link
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "class", "lpx-context-menu--footer");
        {
            builder.OpenElement(69, "div");
            builder.AddAttribute(70, "class", "lpx-user-ctx-footer");
            {
                builder.OpenElement(71, "ul");
                builder.AddAttribute(72, "class", "lpx-nav-menu");
                builder.AddAttribute(73, "id", "toolbar-footer-routes");
                {
                    builder.OpenElement(74, "li");
                    builder.AddAttribute(75, "class", "outer-menu-item");
                    builder.AddAttribute(76, "id");
                    {
                        builder.OpenElement(77, "a");
                        builder.AddAttribute(78, "class", "lpx-menu-item-link lpx-menu-item");
                        builder.AddAttribute(79, "id", "MenuItem_Logout");
                        builder.AddAttribute(80, "href", "javascript:void(0)");
                        // Creating the callback with this as the receiver ties the click to this
                        // component, so it re-renders after BeginSignOut runs.
                        builder.AddAttribute(81, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginSignOut));
                        builder.AddMarkupContent(82, "<span class=\"lpx-menu-item-icon\"><i class=\"lpx-icon bi-box-arrow-right\" aria-hidden=\"true\"></i></span>\r\n                                    ");
                        builder.OpenElement(83, "span");
                        builder.AddAttribute(84, "class", "lpx-menu-item-text hidden-in-hover-trigger");
                        // The link text comes from the LeptonX localization resource under the key
                        // "Logout".
                        builder.AddContent(85, L["Logout"].Value);
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // Close the context menu and the wrapper
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildUserMenuItem(RenderTreeBuilder builder, ApplicationMenuItem menuItem)
    {
        var componentType = menuItem.GetComponentTypeOrDefault();
        // An item that carries a component type deriving from ComponentBase is rendered through
        // DynamicComponent instead of link markup, and the early return keeps any li from being
        // emitted for it.
        if (componentType != null && typeof(ComponentBase).IsAssignableFrom(componentType))
        {
            builder.OpenComponent<DynamicComponent>(48);
            builder.AddComponentParameter(49, "Type", componentType);
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(50, "li");
        builder.AddAttribute(51, "class", "outer-menu-item");
        builder.AddAttribute(52, "id", menuItem.ElementId);
        {
            builder.OpenElement(53, "a");
            // CssClass is appended after a space; a null CssClass concatenates as empty and leaves
            // a trailing space.
            builder.AddAttribute(54, "class", "lpx-menu-item-link lpx-menu-item " + menuItem.CssClass);
            // Leading tildes are stripped, so "~/account/manage" becomes "/account/manage"; a null
            // Url yields a null href, which Blazor omits from the output.
            builder.AddAttribute(55, "href", menuItem.Url?.TrimStart('~'));
            builder.AddAttribute(56, "target", menuItem.Target);
            {
                builder.OpenElement(57, "span");
                builder.AddAttribute(58, "class", "lpx-menu-item-icon");
                {
                    builder.OpenElement(59, "i");
                    // Icon is appended to the base icon class the same way, so a null Icon leaves
                    // just "lpx-icon ".
                    builder.AddAttribute(60, "class", "lpx-icon " + menuItem.Icon);
                    builder.AddAttribute(61, "aria-hidden", "true");
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(62, "\r\n                                        ");

                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "lpx-menu-item-text hidden-in-hover-trigger");
                builder.AddContent(65, menuItem.DisplayName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void BuildLoginLink(RenderTreeBuilder builder)
    {
        // Static markup with an icon-only anchor to "/account/login"; it uses no component state,
        // so it renders the same for every anonymous visitor.
        builder.AddMarkupContent(87, "<div class=\"lpx-nav\"><ul class=\"lpx-nav-menu\"><li class=\"outer-menu-item text-center\"><a class=\"lpx-menu-item-link btn\" href=\"/account/login\"><i class=\"bi bi-box-arrow-in-right\"></i></a></li></ul></div>");
    }
}
