namespace Volo.Abp.LeptonX.Shared.Localization;

/// <summary>
/// The components' localization resource type, the T of IStringLocalizer&lt;T&gt;. It has no
/// resource file, so a key such as "Logout" is answered with itself.
/// </summary>
public class LeptonXResource
{
}
