using System;
using System.Text;
using System.Threading.Tasks;
using Volo.Abp.AspNetCore.Components.Web.Security;
using Volo.Abp.Http.Client;
using Volo.Abp.LeptonX.Shared.Localization;
using Volo.Abp.MultiTenancy;
using Volo.Abp.UI.Navigation;
using Volo.Abp.Users;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Volo.Abp.AspNetCore.Components.MauiBlazor.LeptonXTheme.Components.ApplicationLayout.SideMenu.MainHeader
{
    /// <summary>
    /// Header toolbar user menu. Signed-in users get an avatar toggle and a context menu with their
    /// profile, the user menu entries and logout. Anonymous visitors get a login link. Profile data
    /// is cached in properties and refreshed on configuration changes.
    /// </summary>
    public class MainHeaderToolbarUserMenu : ComponentBase, IDisposable
    {
        [Inject]
        protected IMenuManager MenuManager
        {
            get; set;
        }

        [Inject]
        protected ICurrentUser CurrentUser
        {
            get; set;
        }

        [Inject]
        protected ICurrentTenant CurrentTenant
        {
            get; set;
        }

        [Inject]
        protected NavigationManager Navigation
        {
            get; set;
        }

        [Inject]
        protected ApplicationConfigurationChangedService ApplicationConfigurationChangedService
        {
            get; set;
        }

        [Inject]
        protected IStringLocalizer<LeptonXResource> L
        {
            get; set;
        }

        [Inject]
        protected IRemoteServiceConfigurationProvider RemoteServiceConfigurationProvider
        {
            get; set;
        }

        [Inject]
        protected IJSRuntime JsRuntime
        {
            get; set;
        }

        protected ApplicationMenu UserMenu { get; set; }
        
        protected Guid? UserId { get; set; }
        
        protected string UserName { get; set; }
        
        protected string TenantName { get; set; }
        
        protected string ProfileImageUrl { get; set; }
        
        protected string UserFullName { get; set; }
        
        protected string UserEmail { get; set; }

        protected override async Task OnInitializedAsync()
        {
            // The first load completes before the handlers are attached. A navigation during this
            // await therefore triggers no re-render.
            await SetUserMenuAndProfileAsync();
            // Each subscription here is paired with an unsubscription in Dispose. Without that,
            // the injected services would keep this component alive and keep calling it.
            Navigation.LocationChanged += OnLocationChanged;
            ApplicationConfigurationChangedService.Changed += ApplicationConfigurationChanged;
        }

        /// <summary>
        /// This is async void because it is an event handler. An exception thrown after the first
        /// await is not observed by the code that raised the event.
        /// </summary>
        private async void ApplicationConfigurationChanged()
        {
            // The menu and profile are re-fetched before re-rendering, so the UI never shows the
            // old user with a new render.
            await SetUserMenuAndProfileAsync();
            // The event may fire off the renderer's synchronization context, so StateHasChanged
            // goes through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }

        private async Task SetUserMenuAndProfileAsync()
        {
            UserMenu = await MenuManager.GetAsync(StandardMenus.User);
            UserId = CurrentUser.Id;
            UserName = CurrentUser.UserName;
            // Computed once per refresh, not on every render.
            UserFullName = CalculateUserFullName();
            UserEmail = CurrentUser.Email;
            TenantName = CurrentTenant.Name;
            // Id is only set for a signed-in user. Without one, ProfileImageUrl keeps whatever
            // value it already had.
            if (UserId.HasValue)
            {
                RemoteServiceConfiguration remoteServiceConfiguration;
                // The profile picture is served by the remote service configured under this name.
                remoteServiceConfiguration = await RemoteServiceConfigurationProvider.GetConfigurationOrDefaultOrNullAsync("AbpAccountPublic");
                // EnsureEndsWith adds a slash only when it is missing, so base URLs with and
                // without a trailing slash give the same path. For example, a base of "x" and "x/"
                // both become "x/api/account/profile-picture-file/" followed by the user id.
                ProfileImageUrl = remoteServiceConfiguration?.BaseUrl.EnsureEndsWith('/') + $"api/account/profile-picture-file/{UserId}";
            }
        }

        protected virtual void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            // Navigation only re-renders with the cached data. User and menu data are reloaded
            // only on configuration changes.
            InvokeAsync(StateHasChanged);
        }

        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<AuthorizeView>(0);
            __builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)((context) => (__builder2) => {
                // UserMenu stays null until the first load completes. Until then, the authorized
                // branch renders nothing.
                if (UserMenu != null)
                {
                    __builder2.OpenElement(2, "div");
                    __builder2.AddAttribute(3, "class", "lpx-context-menu");
                    __builder2.AddAttribute(4, "data-lpx-context-menu", "user-context-menu");
                    __builder2.OpenElement(5, "div");
                    __builder2.AddAttribute(6, "class", "lpx-context-menu--header");
                    __builder2.OpenElement(7, "div");
                    __builder2.AddAttribute(8, "class", "lpx-user-ctx-header");
                    __builder2.OpenElement(9, "div");
                    __builder2.AddAttribute(10, "class", "lpx-user-ctx-img");
                    __builder2.OpenElement(11, "div");
                    __builder2.AddAttribute(12, "class", "lpx-avatar");
                    __builder2.OpenElement(13, "img");
                    __builder2.AddAttribute(14, "src", ProfileImageUrl);
                    __builder2.AddAttribute(15, "class", "lpx-avatar-img");
                    __builder2.AddAttribute(16, "alt", UserName);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(17, "\r\n\t\t\t\t\t\t");
                    __builder2.OpenElement(18, "div");
                    __builder2.AddAttribute(19, "class", "lpx-user-ctx-info");
                    __builder2.OpenElement(20, "span");
                    __builder2.AddAttribute(21, "class", "lpx-context-menu-user-name");
                    __builder2.AddContent(22, UserFullName);
                    __builder2.CloseElement();
                    // This reads CurrentTenant directly rather than the cached TenantName. It
                    // therefore reflects the tenant at render time, and it is hidden on the host
                    // side, where no tenant is available.
                    if (CurrentTenant.IsAvailable)
                    {
                        __builder2.OpenElement(23, "span");
                        __builder2.AddAttribute(24, "class", "lpx-context-menu-user-tenant");
                        __builder2.AddContent(25, CurrentTenant.Name);
                        __builder2.CloseElement();
                    }
                    __builder2.OpenElement(26, "span");
                    __builder2.AddAttribute(27, "class", "lpx-context-menu-user-email");
                    __builder2.AddContent(28, UserEmail);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(29, "\r\n\r\n\t\t\t\t");
                    __builder2.OpenElement(30, "div");
                    __builder2.AddAttribute(31, "class", "lpx-user-ctx-body");
                    __builder2.OpenElement(32, "ul");
                    __builder2.AddAttribute(33, "class", "lpx-nav-menu");
                    __builder2.AddAttribute(34, "id", "toolbar-body-routes");
                    foreach (var item in UserMenu.Items)
                    {
                        var componentType = item.GetComponentTypeOrDefault();
                        // Items that carry a component type render that component instead of a
                        // link. A type that does not derive from ComponentBase falls back to the
                        // normal link markup.
                        if (componentType != null && typeof(ComponentBase).IsAssignableFrom(componentType))
                        {
                            __builder2.OpenComponent<DynamicComponent>(35);
                            // The dynamic component gets no parameters, so it must render from its
                            // own injected state.
                            __builder2.AddComponentParameter(36, "Type", componentType);
                            __builder2.CloseComponent();
                        }
                        else
                        {
                            __builder2.OpenElement(37, "li");
                            // The item's CSS class is applied to both the li and the link. A null
                            // class leaves a trailing space, which is harmless in a class list.
                            __builder2.AddAttribute(38, "class", "outer-menu-item " + item.CssClass);
                            __builder2.AddAttribute(39, "id", item.ElementId);
                            __builder2.OpenElement(40, "a");
                            __builder2.AddAttribute(41, "class", "lpx-menu-item-link " + item.CssClass);
                            // A leading "~" is stripped so that app-relative URLs become
                            // root-relative: "~/account/manage" becomes "/account/manage". A null
                            // Url passes through as null.
                            __builder2.AddAttribute(42, "href", item.Url?.TrimStart('~'));
                            __builder2.AddAttribute(43, "target", item.Target);
                            __builder2.OpenElement(44, "span");
                            __builder2.AddAttribute(45, "class", "lpx-menu-item-icon");
                            __builder2.OpenElement(46, "i");
                            __builder2.AddAttribute(47, "class", "lpx-icon " + item.Icon);
                            __builder2.AddAttribute(48, "aria-hidden", "true");
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.AddMarkupContent(49, "\r\n\r\n\t\t\t\t\t\t\t\t\t\t");
                            __builder2.OpenElement(50, "span");
                            __builder2.AddAttribute(51, "class", "lpx-menu-item-text hidden-in-hover-trigger");
                            __builder2.AddContent(52, item.DisplayName);
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                            __builder2.CloseElement();
                        }
                    }
                    __builder2.AddMarkupContent(53, "<div class=\"dropdown-divider\"></div>\r\n\r\n\t\t\t\t\t\t");
                    __builder2.OpenElement(54, "div");
                    __builder2.AddAttribute(55, "class", "outer-menu-item");
                    __builder2.OpenElement(56, "a");
                    __builder2.AddAttribute(57, "class", "lpx-menu-item-link");
                    __builder2.AddAttribute(58, "id", "MenuItem_Logout");
                    // The link itself goes nowhere. Navigation happens only in the click callback.
                    __builder2.AddAttribute(59, "href", "javascript:void(0)");
                    __builder2.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginSignOut));
                    __builder2.AddMarkupContent(61, "<span class=\"lpx-menu-item-icon\"><i class=\"lpx-icon fa fa-power-off\"></i></span>\r\n\t\t\t\t\t\t\t\t");
                    __builder2.AddContent(62, L["Logout"]);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.OpenElement(63, "ul");
                    __builder2.AddAttribute(64, "class", "lpx-nav-menu");
                    __builder2.OpenElement(65, "li");
                    __builder2.AddAttribute(66, "class", "outer-menu-item lpx-user-menu");
                    __builder2.AddAttribute(67, "id", "userItem");
                    __builder2.OpenElement(68, "a");
                    __builder2.AddAttribute(69, "class", "lpx-menu-item-link");
                    // The data-lpx-ctx-toggle value must match data-lpx-context-menu on the menu
                    // above for the theme script to pair them.
                    __builder2.AddAttribute(70, "data-lpx-ctx-toggle", "user-context-menu");
                    __builder2.OpenElement(71, "div");
                    __builder2.AddAttribute(72, "class", "lpx-avatar");
                    __builder2.OpenElement(73, "img");
                    __builder2.AddAttribute(74, "class", "lpx-avatar-img");
                    __builder2.AddAttribute(75, "src", ProfileImageUrl);
                    __builder2.AddAttribute(76, "alt", UserName);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.AddMarkupContent(77, "\r\n\t\t\t\t\t\t");
                    __builder2.OpenElement(78, "span");
                    __builder2.AddAttribute(79, "class", "lpx-menu-item-text");
                    __builder2.AddContent(80, UserName);
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
            }
            ));
            __builder.AddAttribute(81, "NotAuthorized", (RenderFragment<AuthenticationState>)((context) => (__builder2) => {
                // Anonymous visitors get only a login link to the account login route.
                __builder2.AddMarkupContent(82, "<ul class=\"lpx-nav-menu\"><li class=\"outer-menu-item text-center\"><a class=\"btn\" href=\"/account/login\"><i class=\"bi bi-box-arrow-in-right\"></i></a></li></ul>");
            }
            ));
            __builder.CloseComponent();
        }

        protected virtual void BeginSignOut()
        {
            // forceLoad is false, so the logout route is handled by the in-app router rather than
            // by a full page reload.
            Navigation.NavigateTo("/account/logout", forceLoad: false,replace: false);
        }

        /// <summary>
        /// Joins Name and SurName with one space and falls back to UserName when both are empty.
        /// For example, Name "Ann" with SurName "Lee" gives "Ann Lee". Name empty with SurName
        /// "Lee" gives "Lee" with no leading space. Both empty gives UserName.
        /// </summary>
        protected virtual string CalculateUserFullName()
        {
            var sb = new StringBuilder();

            if (!CurrentUser.Name.IsNullOrEmpty())
            {
                sb.Append(CurrentUser.Name);
            }

            if (!CurrentUser.SurName.IsNullOrEmpty())
            {
                // The separator is added only when a first part exists, so there is never a
                // leading space.
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }

                sb.Append(CurrentUser.SurName);
            }

            if (sb.Length == 0)
            {
                sb.Append(CurrentUser.UserName);
            }

            return sb.ToString();
        }

        /// <summary>
        /// These detach the same handlers that OnInitializedAsync attached. If Dispose runs before
        /// initialization attaches them, removing them is a no-op.
        /// </summary>
        public void Dispose()
        {
            Navigation.LocationChanged -= OnLocationChanged;
            ApplicationConfigurationChangedService.Changed -= ApplicationConfigurationChanged;
        }
    }
}
