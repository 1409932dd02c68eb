/*
 * Stands in for 008's WinUiLocalizationService (ILocalizationService): the string tables live in
 * 008 and are not on this machine, so every text is its key. The language and decimal separator
 * are kept as chosen, and LanguageChanged fires as it would.
 */
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.HeadlessShell;

public sealed class KeyLocalizationService : ILocalizationService
{
    public string CurrentLanguage { get; private set; } = "es";

    public DecimalSeparatorChoice DecimalSeparator { get; private set; }

    public event Action? LanguageChanged;

    public string Get(string key) => key;

    public void SetLanguage(string languageCode)
    {
        CurrentLanguage = languageCode;
        LanguageChanged?.Invoke();
    }

    public void SetDecimalSeparator(DecimalSeparatorChoice choice) => DecimalSeparator = choice;
}
