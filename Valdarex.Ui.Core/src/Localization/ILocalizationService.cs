/*
 * Gives the app's texts by key and lets callers switch the language or the decimal separator.
 * LanguageChanged fires for listeners that must re-read their texts.
 */
using System;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Localization;

/// <summary>The app's texts in the chosen language, and the number format that goes with it.</summary>
public interface ILocalizationService
{
    string Get(string key);

    void SetLanguage(string languageCode);

    void SetDecimalSeparator(DecimalSeparatorChoice choice);

    string CurrentLanguage { get; }

    event Action LanguageChanged;
}
