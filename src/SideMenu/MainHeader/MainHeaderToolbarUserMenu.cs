/*
 * Renders the header's user menu in a Blazor MAUI layout. Signed-in users get an avatar toggle and
 * a context menu with a profile header, the user menu's items and a logout link; anyone else gets
 * a single login link. OnInitializedAsync first loads the user menu and a snapshot of the user's
 * profile into properties, then subscribes to navigation and configuration-change events. A
 * configuration change reloads that snapshot and re-renders, while navigation only re-renders.
 * BuildRenderTree reads the cached properties, and Dispose detaches both handlers that
 * initialization attached.
 */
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
    /// Implements IDisposable so the event handlers attached during initialization can be removed
    /// when the component leaves the page.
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

        /// <summary>
        /// Its Changed event is the only trigger, besides initialization, that reloads the menu and
        /// profile snapshot.
        /// </summary>
        [Inject]
        protected ApplicationConfigurationChangedService ApplicationConfigurationChangedService
        {
            get; set;
        }

        /// <summary>
        /// Used here only for the localized "Logout" link text.
        /// </summary>
        [Inject]
        protected IStringLocalizer<LeptonXResource> L
        {
            get; set;
        }

        /// <summary>
        /// Supplies the base URL of the "AbpAccountPublic" remote service, from which the avatar
        /// URL is built.
        /// </summary>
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

        /// <summary>
        /// Stays null until the first load finishes; while it is null the authorized branch renders
        /// nothing at all.
        /// </summary>
        protected ApplicationMenu UserMenu { get; set; }
        
        /// <summary>
        /// These properties are a snapshot filled together by SetUserMenuAndProfileAsync, so the
        /// markup shows the values from the last load rather than reading CurrentUser on each
        /// render.
        /// </summary>
        protected Guid? UserId { get; set; }
        
        protected string UserName { get; set; }
        
        protected string TenantName { get; set; }
        
        protected string ProfileImageUrl { get; set; }
        
        protected string UserFullName { get; set; }
        
        protected string UserEmail { get; set; }

        /// <summary>
        /// Loads first and subscribes afterwards, so no handler can run before the initial snapshot
        /// exists.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await SetUserMenuAndProfileAsync();
            Navigation.LocationChanged += OnLocationChanged;
            ApplicationConfigurationChangedService.Changed += ApplicationConfigurationChanged;
        }

        /// <summary>
        /// Runs outside Blazor's own event handling, so after reloading it must marshal
        /// StateHasChanged through InvokeAsync onto the renderer's context for the new values to
        /// appear.
        /// </summary>
        private async void ApplicationConfigurationChanged()
        {
            await SetUserMenuAndProfileAsync();
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Rebuilds the whole snapshot: the user menu from the menu manager, identity fields from
        /// CurrentUser, the display name from CalculateUserFullName, and the tenant name.
        /// </summary>
        private async Task SetUserMenuAndProfileAsync()
        {
            UserMenu = await MenuManager.GetAsync(StandardMenus.User);
            UserId = CurrentUser.Id;
            UserName = CurrentUser.UserName;
            UserFullName = CalculateUserFullName();
            UserEmail = CurrentUser.Email;
            TenantName = CurrentTenant.Name;
            // The avatar URL is only built for a user with an id; otherwise ProfileImageUrl keeps
            // whatever value it already had.
            if (UserId.HasValue)
            {
                var remoteServiceConfiguration = await RemoteServiceConfigurationProvider.GetConfigurationOrDefaultOrNullAsync("AbpAccountPublic");
                // EnsureEndsWith adds a slash only when one is missing, so base URLs ending in "/"
                // and not ending in "/" both lead to ".../api/account/profile-picture-file/{id}".
                // If no configuration is found, the null-conditional gives null and string
                // concatenation treats it as empty, leaving a relative path.
                ProfileImageUrl = remoteServiceConfiguration?.BaseUrl.EnsureEndsWith('/') + $"api/account/profile-picture-file/{UserId}";
            }
        }

        /// <summary>
        /// Only re-renders on navigation, without reloading data, so the menu's markup is rebuilt
        /// after each location change.
        /// </summary>
        protected virtual void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Written by hand against RenderTreeBuilder; each sequence number must stay fixed to its
        /// position in this code, because Blazor's diffing matches frames by those numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<AuthorizeView>(0);
            builder.AddAttribute(1, "Authorized", (RenderFragment<AuthenticationState>)((context) => (contentBuilder) => {
                // Signed-in users see no menu markup until the menu has loaded.
                if (UserMenu != null)
                {
                    contentBuilder.OpenElement(2, "div");
                    contentBuilder.AddAttribute(3, "class", "lpx-context-menu");
                    contentBuilder.AddAttribute(4, "data-lpx-context-menu", "user-context-menu");
                    contentBuilder.OpenElement(5, "div");
                    contentBuilder.AddAttribute(6, "class", "lpx-context-menu--header");
                    contentBuilder.OpenElement(7, "div");
                    contentBuilder.AddAttribute(8, "class", "lpx-user-ctx-header");
                    contentBuilder.OpenElement(9, "div");
                    contentBuilder.AddAttribute(10, "class", "lpx-user-ctx-img");
                    contentBuilder.OpenElement(11, "div");
                    contentBuilder.AddAttribute(12, "class", "lpx-avatar");
                    contentBuilder.OpenElement(13, "img");
                    contentBuilder.AddAttribute(14, "src", ProfileImageUrl);
                    contentBuilder.AddAttribute(15, "class", "lpx-avatar-img");
                    contentBuilder.AddAttribute(16, "alt", UserName);
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.AddMarkupContent(17, "\r\n\t\t\t\t\t\t");
                    contentBuilder.OpenElement(18, "div");
                    contentBuilder.AddAttribute(19, "class", "lpx-user-ctx-info");
                    contentBuilder.OpenElement(20, "span");
                    contentBuilder.AddAttribute(21, "class", "lpx-context-menu-user-name");
                    contentBuilder.AddContent(22, UserFullName);
                    contentBuilder.CloseElement();
                    // The tenant line appears only when a tenant is available, and it reads
                    // CurrentTenant.Name live instead of the cached TenantName.
                    if (CurrentTenant.IsAvailable)
                    {
                        contentBuilder.OpenElement(23, "span");
                        contentBuilder.AddAttribute(24, "class", "lpx-context-menu-user-tenant");
                        contentBuilder.AddContent(25, CurrentTenant.Name);
                        contentBuilder.CloseElement();
                    }
                    contentBuilder.OpenElement(26, "span");
                    contentBuilder.AddAttribute(27, "class", "lpx-context-menu-user-email");
                    contentBuilder.AddContent(28, UserEmail);
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.AddMarkupContent(29, "\r\n\r\n\t\t\t\t");
                    contentBuilder.OpenElement(30, "div");
                    contentBuilder.AddAttribute(31, "class", "lpx-user-ctx-body");
                    contentBuilder.OpenElement(32, "ul");
                    contentBuilder.AddAttribute(33, "class", "lpx-nav-menu");
                    contentBuilder.AddAttribute(34, "id", "toolbar-body-routes");
                    // Items with a component type derived from ComponentBase render through
                    // DynamicComponent, with Type as their only parameter; every other item
                    // becomes a link entry.
                    foreach (var item in UserMenu.Items)
                    {
                        var componentType = item.GetComponentTypeOrDefault();
                        if (componentType != null && typeof(ComponentBase).IsAssignableFrom(componentType))
                        {
                            contentBuilder.OpenComponent<DynamicComponent>(35);
                            contentBuilder.AddComponentParameter(36, "Type", componentType);
                            contentBuilder.CloseComponent();
                        }
                        else
                        {
                            contentBuilder.OpenElement(37, "li");
                            // The item's CSS class is appended after a space; with a null CssClass
                            // the result is just "outer-menu-item " with a trailing space.
                            contentBuilder.AddAttribute(38, "class", "outer-menu-item " + item.CssClass);
                            contentBuilder.AddAttribute(39, "id", item.ElementId);
                            contentBuilder.OpenElement(40, "a");
                            contentBuilder.AddAttribute(41, "class", "lpx-menu-item-link " + item.CssClass);
                            // Removes leading "~" characters from app-relative URLs, so
                            // "~/account/manage" becomes "/account/manage"; a null Url stays null.
                            contentBuilder.AddAttribute(42, "href", item.Url?.TrimStart('~'));
                            contentBuilder.AddAttribute(43, "target", item.Target);
                            contentBuilder.OpenElement(44, "span");
                            contentBuilder.AddAttribute(45, "class", "lpx-menu-item-icon");
                            contentBuilder.OpenElement(46, "i");
                            contentBuilder.AddAttribute(47, "class", "lpx-icon " + item.Icon);
                            contentBuilder.AddAttribute(48, "aria-hidden", "true");
                            contentBuilder.CloseElement();
                            contentBuilder.CloseElement();
                            contentBuilder.AddMarkupContent(49, "\r\n\r\n\t\t\t\t\t\t\t\t\t\t");
                            contentBuilder.OpenElement(50, "span");
                            contentBuilder.AddAttribute(51, "class", "lpx-menu-item-text hidden-in-hover-trigger");
                            contentBuilder.AddContent(52, item.DisplayName);
                            contentBuilder.CloseElement();
                            contentBuilder.CloseElement();
                            contentBuilder.CloseElement();
                        }
                    }
                    // A divider, then a fixed logout entry, always follow the dynamic items.
                    contentBuilder.AddMarkupContent(53, "<div class=\"dropdown-divider\"></div>\r\n\r\n\t\t\t\t\t\t");
                    contentBuilder.OpenElement(54, "div");
                    contentBuilder.AddAttribute(55, "class", "outer-menu-item");
                    contentBuilder.OpenElement(56, "a");
                    contentBuilder.AddAttribute(57, "class", "lpx-menu-item-link");
                    contentBuilder.AddAttribute(58, "id", "MenuItem_Logout");
                    // The javascript:void(0) href keeps the anchor from navigating, so the only
                    // action on click is the BeginSignOut callback.
                    contentBuilder.AddAttribute(59, "href", "javascript:void(0)");
                    contentBuilder.AddAttribute(60, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BeginSignOut));
                    contentBuilder.AddMarkupContent(61, "<span class=\"lpx-menu-item-icon\"><i class=\"lpx-icon fa fa-power-off\"></i></span>\r\n\t\t\t\t\t\t\t\t");
                    contentBuilder.AddContent(62, L["Logout"]);
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    // This second list is the visible toggle. Its data-lpx-ctx-toggle value
                    // matches the data-lpx-context-menu value "user-context-menu" on the menu
                    // above.
                    contentBuilder.OpenElement(63, "ul");
                    contentBuilder.AddAttribute(64, "class", "lpx-nav-menu");
                    contentBuilder.OpenElement(65, "li");
                    contentBuilder.AddAttribute(66, "class", "outer-menu-item lpx-user-menu");
                    contentBuilder.AddAttribute(67, "id", "userItem");
                    contentBuilder.OpenElement(68, "a");
                    contentBuilder.AddAttribute(69, "class", "lpx-menu-item-link");
                    contentBuilder.AddAttribute(70, "data-lpx-ctx-toggle", "user-context-menu");
                    contentBuilder.OpenElement(71, "div");
                    contentBuilder.AddAttribute(72, "class", "lpx-avatar");
                    contentBuilder.OpenElement(73, "img");
                    contentBuilder.AddAttribute(74, "class", "lpx-avatar-img");
                    contentBuilder.AddAttribute(75, "src", ProfileImageUrl);
                    contentBuilder.AddAttribute(76, "alt", UserName);
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.AddMarkupContent(77, "\r\n\t\t\t\t\t\t");
                    contentBuilder.OpenElement(78, "span");
                    contentBuilder.AddAttribute(79, "class", "lpx-menu-item-text");
                    contentBuilder.AddContent(80, UserName);
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                    contentBuilder.CloseElement();
                }
            }
            ));
            // Unauthenticated users get only a static link to "/account/login"; neither the menu
            // nor the profile data is used in this branch.
            builder.AddAttribute(81, "NotAuthorized", (RenderFragment<AuthenticationState>)((context) => (contentBuilder) => {
                contentBuilder.AddMarkupContent(82, "<ul class=\"lpx-nav-menu\"><li class=\"outer-menu-item text-center\"><a class=\"btn\" href=\"/account/login\"><i class=\"bi bi-box-arrow-in-right\"></i></a></li></ul>");
            }
            ));
            builder.CloseComponent();
        }

        /// <summary>
        /// Navigates within the app to the logout route without forcing a full page reload; it is
        /// virtual so a derived component can replace the sign-out flow.
        /// </summary>
        protected virtual void BeginSignOut()
        {
            Navigation.NavigateTo("/account/logout", forceLoad: false,replace: false);
        }

        /// <summary>
        /// Builds the display name from given name and surname, falling back to the user name. For
        /// example, Name "N" with SurName "S" gives "N S", SurName "S" alone gives "S", and with
        /// both empty the result is UserName.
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
                // Adds the space only when a given name was already appended, so a surname on its
                // own has no leading space.
                if (sb.Length > 0)
                {
                    sb.Append(" ");
                }

                sb.Append(CurrentUser.SurName);
            }

            // An empty builder here means both name parts were null or empty.
            if (sb.Length == 0)
            {
                sb.Append(CurrentUser.UserName);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Removes both handlers, so the navigation manager and the configuration service stop
        /// calling into this component and no longer keep a reference to it after it is disposed.
        /// </summary>
        public void Dispose()
        {
            Navigation.LocationChanged -= OnLocationChanged;
            ApplicationConfigurationChangedService.Changed -= ApplicationConfigurationChanged;
        }
    }
}
