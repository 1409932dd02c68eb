namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>
/// Resolves the icon images the app shows.
/// </summary>
public interface IAppIconProvider
{
    /// <summary>Where the icon in use is read from, or null when there is none.</summary>
    string? CurrentIconPath { get; }

    /// <summary>
    /// Where the business's own icon is read from, or null when it has none.
    /// </summary>
    string? BusinessIconPath { get; }

    /// <summary>Raised after the icon in use has changed.</summary>
    event EventHandler IconChanged;
}
