// Stand-in for the framework's menu system: the named menus that the host gives a MenuManager,
// and their items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Volo.Abp.UI.Navigation;

public static class StandardMenus
{
    public const string User = "User";
}

public interface IMenuManager
{
    Task<ApplicationMenu> GetAsync(string name);
}

public class ApplicationMenu
{
    public ApplicationMenu(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public IList<ApplicationMenuItem> Items { get; } = new List<ApplicationMenuItem>();
}

public class ApplicationMenuItem
{
    public string? DisplayName { get; set; }

    public string? Url { get; set; }

    public string? Icon { get; set; }

    public string? Target { get; set; }

    public string? CssClass { get; set; }

    public string? ElementId { get; set; }

    /// <summary>A component to render in place of the item's link.</summary>
    public Type? ComponentType { get; set; }

    public Type? GetComponentTypeOrDefault() => ComponentType;
}

/// <summary>
/// Answers from the menus that it holds, as a completed task: the menu of that name, or an empty
/// menu of that name.
/// </summary>
public class MenuManager : IMenuManager
{
    private readonly IReadOnlyList<ApplicationMenu> _menus;

    public MenuManager(params ApplicationMenu[] menus)
    {
        _menus = menus;
    }

    public Task<ApplicationMenu> GetAsync(string name)
    {
        return Task.FromResult(_menus.FirstOrDefault(m => m.Name == name) ?? new ApplicationMenu(name));
    }
}
