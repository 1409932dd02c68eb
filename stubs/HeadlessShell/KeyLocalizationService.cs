/*
 * Stands in for Valdarex.WinUI's WinUiLocalizationService (ILocalizationService). It reads Valdarex.WinUI's string tables,
 * Strings/<culture>/Resources.resw, from beside the executable (HeadlessShell.csproj copies them
 * there): es-ES by default, en-US after SetLanguage("en"). A key the table lacks, or a table that is
 * not there (the tests' output folder has none), answers the key itself, as the WinUI service does.
 * The language and decimal separator are kept as chosen, and LanguageChanged fires as it would.
 */
using System.Xml.Linq;

using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.HeadlessShell;

public sealed class KeyLocalizationService : ILocalizationService
{
    private static readonly Dictionary<string, string> Cultures = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = "es-ES",
        ["en"] = "en-US",
    };

    private Dictionary<string, string> _strings;

    public KeyLocalizationService()
    {
        _strings = Load(CurrentLanguage);
    }

    public string CurrentLanguage { get; private set; } = "es";

    public DecimalSeparatorChoice DecimalSeparator { get; private set; }

    public event Action? LanguageChanged;

    public string Get(string key) =>
        _strings.TryGetValue(key, out var value) && value.Length > 0 ? value : key;

    public void SetLanguage(string languageCode)
    {
        CurrentLanguage = languageCode;
        _strings = Load(languageCode);
        LanguageChanged?.Invoke();
    }

    public void SetDecimalSeparator(DecimalSeparatorChoice choice) => DecimalSeparator = choice;

    // The <data name="Key"><value>Text</value></data> entries of the language's table; none when
    // the language or its table is unknown here.
    private static Dictionary<string, string> Load(string? languageCode)
    {
        var strings = new Dictionary<string, string>(StringComparer.Ordinal);
        if (languageCode is null || !Cultures.TryGetValue(languageCode, out var culture))
        {
            return strings;
        }

        var path = Path.Combine(AppContext.BaseDirectory, "Strings", culture, "Resources.resw");
        if (!File.Exists(path))
        {
            return strings;
        }

        foreach (var data in XDocument.Load(path).Root!.Elements("data"))
        {
            if (data.Attribute("name")?.Value is { } name)
            {
                strings[name] = data.Element("value")?.Value ?? string.Empty;
            }
        }

        return strings;
    }
}
