namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>
/// Ui.Core implementation: holds the generic icon path and derives the running
/// process's effective one. With no business icon the generic icon is used;
/// with one, the business icon is used everywhere.
/// </summary>
public sealed class AppIconProvider(string genericIconPath = "") : IAppIconProvider
{
    private readonly string genericIconPath = genericIconPath;
    private string? _businessIconPath;

    public string CurrentIconPath => _businessIconPath ?? genericIconPath;

    public string? BusinessIconPath => _businessIconPath;

    public event EventHandler? IconChanged;

    public void SetBusinessIcon(string? path)
    {
        var normalized = string.IsNullOrEmpty(path) ? null : path;

        // No-op when unchanged — the caller then performs no UI reset.
        if (string.Equals(_businessIconPath, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _businessIconPath = normalized;
        IconChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raises <see cref="IconChanged"/> without a path change: an image written
    /// inside the current file is announced explicitly, so consumers re-read it
    /// from disk.
    /// </summary>
    public void NotifyContentChanged() => IconChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// Renderer for hosts and tests that resolve <see cref="IBusinessIconRenderer"/>
/// without a platform one — it declines everything, which the service translates
/// into "no business icon can be materialized".
/// </summary>
public sealed class NullBusinessIconRenderer : IBusinessIconRenderer
{
    public byte[]? RenderSquarePng(Stream source, int size) => null;
}
