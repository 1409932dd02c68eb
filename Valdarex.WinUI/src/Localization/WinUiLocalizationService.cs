using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Windows.ApplicationModel.Resources;

using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.WinUI.Localization;

/// <summary>
/// The WinUI adapter for <see cref="ILocalizationService" />, backed by the Windows App SDK
/// resource manager. Resolving a key costs one resource-map lookup the first time and is cached
/// afterwards. <see cref="SetLanguage" /> rebuilds the resource context and clears the cache.
/// </summary>
public sealed class WinUiLocalizationService : ILocalizationService
{
    private const string DefaultLanguage = "es";
    private const string ResourceMapPath = "Resources";

    private static readonly Dictionary<string, string> Cultures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = "es-ES",
        ["en"] = "en-US",
    };

    private readonly ResourceManager _resources = new();
    private readonly ConcurrentDictionary<string, string> _cache = new(StringComparer.Ordinal);
    private ResourceContext _context;
    private DecimalSeparatorChoice _decimalSeparator;

    public string CurrentLanguage { get; private set; } = DefaultLanguage;

    public WinUiLocalizationService()
    {
        _context = CreateContext(Cultures[DefaultLanguage]);
    }

    public event Action? LanguageChanged;

    /// <summary>
    /// Applies the separator choice to the shared culture, so every culture-aware formatting call
    /// in the app picks it up.
    /// </summary>
    public void SetDecimalSeparator(DecimalSeparatorChoice choice)
    {
        _decimalSeparator = choice;
        ApplyCulture(Cultures[CurrentLanguage]);
        LanguageChanged?.Invoke();
    }

    private void ApplyCulture(string culture)
    {
        var info = NumberFormatPreference.Apply(CultureInfo.GetCultureInfo(culture), _decimalSeparator);
        CultureInfo.CurrentCulture = info;
        CultureInfo.CurrentUICulture = info;
        CultureInfo.DefaultThreadCurrentCulture = info;
        CultureInfo.DefaultThreadCurrentUICulture = info;
    }

    public void SetLanguage(string languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode) || !Cultures.ContainsKey(languageCode))
        {
            languageCode = DefaultLanguage;
        }

        if (string.Equals(languageCode, CurrentLanguage, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CurrentLanguage = languageCode.ToLowerInvariant();
        var culture = Cultures[CurrentLanguage];
        _context = CreateContext(culture);
        _cache.Clear();
        ApplyCulture(culture);
        LanguageChanged?.Invoke();
    }

    public string Get(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return string.Empty;
        }

        return _cache.GetOrAdd(key, k =>
        {
            try
            {
                var value = _resources
                    .MainResourceMap
                    .GetSubtree(ResourceMapPath)
                    .GetValue(k, _context)?.ValueAsString;

                return string.IsNullOrEmpty(value) ? k : value;
            }
            catch (Exception)
            {
                // A missing key surfaces as the key itself rather than crashing a view.
                return k;
            }
        });
    }

    private ResourceContext CreateContext(string culture)
    {
        var context = _resources.CreateResourceContext();
        context.QualifierValues["Language"] = culture;
        return context;
    }
}
