using Microsoft.UI.Xaml.Markup;

using Valdarex.Ui.Core.Localization;

namespace Valdarex.WinUI.Localization;

/// <summary>
/// <c>{Str Settings_Title}</c> resolves through the active localization service; without one the
/// key itself is shown.
/// </summary>
[MarkupExtensionReturnType(ReturnType = typeof(string))]
public sealed class StrExtension : MarkupExtension
{
    /// <summary>
    /// The process-wide service, assigned once at startup. XAML markup extensions must be
    /// parameterless, so the service is shared this way rather than injected.
    /// </summary>
    public static ILocalizationService? Localization { get; set; }

    public string Key { get; set; } = string.Empty;

    protected override object ProvideValue()
        => Localization is null ? Key : Localization.Get(Key);
}
