/*
 * Renders the side-menu and top-menu user menus under bUnit, with each service registered as a
 * singleton over a mutable field, so a test can change the user, tenant, menu items or
 * remote-service address before or after rendering and check the markup. Most cases are theories
 * that run the same check against both menu types. Tests about reloading change those shared
 * objects, then call NotifyChanged or navigate, and wait for the re-render. The nested subclasses
 * at the end expose the protected NavigateToAsync or count calls to overridden hooks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Bunit;
using Bunit.Rendering;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.AspNetCore.Components.Web.Security;
using Volo.Abp.Http.Client;
using Volo.Abp.MultiTenancy;
using Volo.Abp.UI.Navigation;
using Volo.Abp.Users;
using Xunit;
using Side = Volo.Abp.AspNetCore.Components.MauiBlazor.LeptonXTheme.Components.ApplicationLayout.SideMenu.MainHeader.MainHeaderToolbarUserMenu;
using Top = Volo.Abp.AspNetCore.Components.MauiBlazor.LeptonXTheme.Components.ApplicationLayout.TopMenu.MainHeader.MainHeaderToolbarUserMenu;

namespace Tests;

/// <summary>
/// Renders both user menus with the stand-ins from stubs/, registered as a host registers them.
/// </summary>
public class UserMenuTests : BunitContext
{
    /// <summary>
    /// Expected avatar prefix: the account service's base address plus the profile-picture path;
    /// the user's Id is appended to it in every avatar assertion.
    /// </summary>
    private const string Avatar = "https://accounts.test/api/account/profile-picture-file/";
    private static readonly Guid AnnId = Guid.Parse("6f1c2f4e-7b1a-4d5e-9c3b-2a1d0e9f8a7b");

    /// <summary>
    /// These fields are the same objects handed to the container, so changing one after rendering
    /// changes what the menus read on their next load.
    /// </summary>
    private readonly CurrentUser _user = new() { Id = AnnId, UserName = "ann", Name = "Ann", SurName = "Lee", Email = "ann@example.com" };
    private readonly CurrentTenant _tenant = new() { Name = "Contoso" };
    private readonly ApplicationMenu _userMenu = new(StandardMenus.User);
    /// <summary>
    /// Only this key is present; the provider falls back to "Default" for other names, and with no
    /// "Default" entry it answers null.
    /// </summary>
    private readonly Dictionary<string, RemoteServiceConfiguration> _remoteServices = new()
    {
        ["AbpAccountPublic"] = new() { BaseUrl = "https://accounts.test" }
    };
    private readonly ApplicationConfigurationChangedService _configurationChanged = new();

    /// <summary>
    /// Signed in as "ann" by default; a test that needs an anonymous visitor replaces the
    /// authorization state before rendering.
    /// </summary>
    public UserMenuTests()
    {
        Services.AddSingleton<ICurrentUser>(_user);
        Services.AddSingleton<ICurrentTenant>(_tenant);
        // The manager holds _userMenu itself, so items added to it later are returned by the next
        // GetAsync for the user menu.
        Services.AddSingleton<IMenuManager>(new MenuManager(_userMenu));
        Services.AddSingleton<IRemoteServiceConfigurationProvider>(new RemoteServiceConfigurationProvider(_remoteServices));
        Services.AddSingleton(_configurationChanged);
        Services.AddLocalization();
        AddAuthorization().SetAuthorized("ann");
    }

    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// The menu type is only known at run time, so it is rendered through a fragment rather than
    /// the generic Render.
    /// </summary>
    private IRenderedComponent<ContainerFragment> RenderMenu(Type menu)
    {
        return Render(builder =>
        {
            builder.OpenComponent(0, menu);
            builder.CloseComponent();
        });
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void SignedInUserSeesProfileMenuItemsAndLogout(Type menu)
    {
        // Three items: a full link, one whose ComponentType is a component, and one whose
        // ComponentType is not a component.
        _userMenu.Items.Add(new ApplicationMenuItem { DisplayName = "My account", Url = "~/account/manage", Target = "_self", Icon = "fa fa-cog", ElementId = "MenuItem_Account", CssClass = "account" });
        _userMenu.Items.Add(new ApplicationMenuItem { DisplayName = "Hidden", Url = "/hidden", ComponentType = typeof(MenuBadge) });
        _userMenu.Items.Add(new ApplicationMenuItem { DisplayName = "Plain", Url = "/plain", ElementId = "MenuItem_Plain", ComponentType = typeof(string) });

        var cut = RenderMenu(menu);

        var toggle = cut.Find("[data-lpx-ctx-toggle=user-context-menu]");
        Assert.Equal(Avatar + AnnId, toggle.QuerySelector("img")!.GetAttribute("src"));
        // Only the side menu shows the user name in the toggle, so the top menu skips this check.
        if (menu == typeof(Side))
        {
            Assert.Equal("ann", toggle.QuerySelector(".lpx-menu-item-text")!.TextContent);
        }
        Assert.Equal(Avatar + AnnId, cut.Find(".lpx-user-ctx-img img").GetAttribute("src"));
        Assert.Equal("Ann Lee", cut.Find(".lpx-context-menu-user-name").TextContent);
        Assert.Equal("Contoso", cut.Find(".lpx-context-menu-user-tenant").TextContent);
        Assert.Equal("ann@example.com", cut.Find(".lpx-context-menu-user-email").TextContent);

        var link = cut.Find("#MenuItem_Account a.account");
        // The "~/" prefix of the item's Url is expected to become a root-relative href.
        Assert.Equal("/account/manage", link.GetAttribute("href"));
        Assert.Equal("_self", link.GetAttribute("target"));
        Assert.NotNull(link.QuerySelector("i.lpx-icon.fa.fa-cog"));
        Assert.Equal("My account", link.QuerySelector(".lpx-menu-item-text")!.TextContent);
        // The badge component is rendered in place of its item, so the item's display name
        // "Hidden" never appears.
        Assert.Equal("badge", cut.Find("b.menu-badge").TextContent);
        Assert.DoesNotContain("Hidden", cut.Markup);
        // A ComponentType that is not a component still gives an ordinary link.
        Assert.Equal("/plain", cut.Find("#MenuItem_Plain a").GetAttribute("href"));
        // LeptonXResource has no resource file, so the "Logout" key is shown as itself.
        Assert.Equal("Logout", cut.Find("#MenuItem_Logout").TextContent.Trim());
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void AnonymousVisitorSeesOnlyTheLoginLink(Type menu)
    {
        AddAuthorization().SetNotAuthorized();

        var cut = RenderMenu(menu);

        // Exactly one anchor is expected: the login link, with no avatar images.
        var link = Assert.Single(cut.FindAll("a"));
        Assert.Equal("/account/login", link.GetAttribute("href"));
        Assert.Empty(cut.FindAll("img"));
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void LogoutNavigatesInTheAppToTheLogoutRoute(Type menu)
    {
        var cut = RenderMenu(menu);

        cut.Find("#MenuItem_Logout").Click();

        // Logout is expected to move the in-app navigation manager, not open a window.
        Assert.Equal("http://localhost/account/logout", Navigation.Uri);
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void ConfigurationChangeReloadsAndNavigationRendersWhatIsHeld(Type menu)
    {
        var cut = RenderMenu(menu);
        var beaId = Guid.NewGuid();
        // The shared user is changed without a reload; only NotifyChanged below makes the menu
        // read it again.
        _user.Id = beaId;
        _user.UserName = "bea";
        _user.Name = "Bea";
        _user.Email = "bea@example.com";
        _userMenu.Items.Add(new ApplicationMenuItem { DisplayName = "New", Url = "/new", ElementId = "MenuItem_New" });

        _configurationChanged.NotifyChanged();

        // The reload runs asynchronously, so the assertions are retried until the re-render lands.
        cut.WaitForAssertion(() =>
        {
            Assert.Equal("Bea Lee", cut.Find(".lpx-context-menu-user-name").TextContent);
            Assert.Equal("bea@example.com", cut.Find(".lpx-context-menu-user-email").TextContent);
            Assert.Equal(Avatar + beaId, cut.Find(".lpx-user-ctx-img img").GetAttribute("src"));
            Assert.NotNull(cut.Find("#MenuItem_New a"));
        });

        // The tenant is read at render time, the user's name only on a reload.
        _tenant.Name = "Fabrikam";
        // Changed without NotifyChanged, so the shown full name must stay "Bea Lee".
        _user.Name = "Cid";
        // Navigation re-renders the menu, which reads the tenant afresh but not the cached full
        // name.
        Navigation.NavigateTo("/elsewhere");

        cut.WaitForAssertion(() => Assert.Equal("Fabrikam", cut.Find(".lpx-context-menu-user-tenant").TextContent));
        Assert.Equal("Bea Lee", cut.Find(".lpx-context-menu-user-name").TextContent);
    }

    [Fact]
    public async Task NavigateToAsyncOpensBlankTargetsThroughJsAndOthersInTheApp()
    {
        // bUnit's JS interop is set up for window.open with exactly these arguments.
        var open = JSInterop.SetupVoid("open", "/help", "_blank");
        open.SetVoidResult();
        var cut = Render<NavigatingTopMenu>();

        await cut.InvokeAsync(() => cut.Instance.NavigateTo("/help", "_blank"));

        open.VerifyInvoke("open");
        // A "_blank" target goes through JS only, so the in-app address stays at the base.
        Assert.Equal("http://localhost/", Navigation.Uri);

        await cut.InvokeAsync(() => cut.Instance.NavigateTo("/account/manage", "_self"));

        Assert.Equal("http://localhost/account/manage", Navigation.Uri);
        // The "_self" call must not reach JS: the count stays at one.
        open.VerifyInvoke("open", calledTimes: 1);
    }

    /// <summary>
    /// Name and surname are joined from whichever is set; when both are empty the user name is
    /// shown.
    /// </summary>
    [Theory]
    [InlineData(typeof(Side), "Ann", null, "Ann")]
    [InlineData(typeof(Side), null, "Lee", "Lee")]
    [InlineData(typeof(Side), "", "", "ann")]
    [InlineData(typeof(Top), "Ann", null, "Ann")]
    [InlineData(typeof(Top), null, "Lee", "Lee")]
    [InlineData(typeof(Top), "", "", "ann")]
    public void FullNameUsesTheSetPartsElseTheUserName(Type menu, string? name, string? surName, string expected)
    {
        _user.Name = name;
        _user.SurName = surName;

        var cut = RenderMenu(menu);

        Assert.Equal(expected, cut.Find(".lpx-context-menu-user-name").TextContent);
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void BaseUrlWithTrailingSlashGivesTheSameAvatarAddress(Type menu)
    {
        // The base address gets a trailing slash before rendering; the avatar address must not
        // change.
        _remoteServices["AbpAccountPublic"].BaseUrl = "https://accounts.test/";

        var cut = RenderMenu(menu);

        Assert.Equal(Avatar + AnnId, cut.Find(".lpx-user-ctx-img img").GetAttribute("src"));
    }

    [Theory]
    [InlineData(typeof(Side))]
    [InlineData(typeof(Top))]
    public void NoTenantLineWithoutATenant(Type menu)
    {
        // A null name makes IsAvailable false, so the tenant line is left out.
        _tenant.Name = null;

        var cut = RenderMenu(menu);

        Assert.Empty(cut.FindAll(".lpx-context-menu-user-tenant"));
        Assert.Equal("Ann Lee", cut.Find(".lpx-context-menu-user-name").TextContent);
    }

    [Fact]
    public async Task DisposedMenusNoLongerHearConfigurationChangesOrNavigation()
    {
        await AssertDisposedMenuHearsNothing<CountingSideMenu>();
        await AssertDisposedMenuHearsNothing<CountingTopMenu>();
    }

    /// <summary>
    /// Renders one menu, fires one change and one navigation, disposes it, then fires both again
    /// and expects the counts unchanged.
    /// </summary>
    private async Task AssertDisposedMenuHearsNothing<TMenu>() where TMenu : IComponent, ICountingMenu
    {
        var menu = Render<TMenu>().Instance;
        _configurationChanged.NotifyChanged();
        Navigation.NavigateTo("/before");
        // Two reloads: one from the first load and one from NotifyChanged; one navigation event.
        Assert.Equal((2, 1), (menu.Reloads, menu.Navigations));

        // After disposal the menu must have left both the change event and the location event.
        await DisposeComponentsAsync();
        _configurationChanged.NotifyChanged();
        Navigation.NavigateTo("/after");

        Assert.Equal((2, 1), (menu.Reloads, menu.Navigations));
    }

    /// <summary>
    /// Renders fixed markup so a test can find the component in place of a menu item.
    /// </summary>
    private class MenuBadge : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, "<b class=\"menu-badge\">badge</b>");
        }
    }

    /// <summary>
    /// Makes the protected NavigateToAsync callable from a test.
    /// </summary>
    public class NavigatingTopMenu : Top
    {
        public Task NavigateTo(string uri, string? target) => NavigateToAsync(uri, target);
    }

    public interface ICountingMenu
    {
        int Reloads { get; }

        int Navigations { get; }
    }

    /// <summary>Counts profile reloads (each computes the full name) and navigation events.</summary>
    public class CountingSideMenu : Side, ICountingMenu
    {
        public int Reloads { get; private set; }

        public int Navigations { get; private set; }

        /// <summary>
        /// Each reload computes the full name once, so counting here counts reloads.
        /// </summary>
        protected override string CalculateUserFullName()
        {
            Reloads++;
            return base.CalculateUserFullName();
        }

        /// <summary>
        /// Counts location events before passing them on, so the menu's own handling still runs.
        /// </summary>
        protected override void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            Navigations++;
            base.OnLocationChanged(sender, e);
        }
    }

    public class CountingTopMenu : Top, ICountingMenu
    {
        public int Reloads { get; private set; }

        public int Navigations { get; private set; }

        /// <summary>
        /// Same reload counting as the side menu, for the top menu.
        /// </summary>
        protected override string CalculateUserFullName()
        {
            Reloads++;
            return base.CalculateUserFullName();
        }

        /// <summary>
        /// Same navigation counting as the side menu, for the top menu.
        /// </summary>
        protected override void OnLocationChanged(object? sender, LocationChangedEventArgs e)
        {
            Navigations++;
            base.OnLocationChanged(sender, e);
        }
    }
}
