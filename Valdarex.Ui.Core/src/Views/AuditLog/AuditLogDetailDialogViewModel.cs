/*
 * Fills a read-only detail view from one audit row, copying its display fields and reformatting
 * its JSON metadata with indentation; Close asks the host to close with true.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>
/// Read-only dialog showing the full detail of a single audit log row: who did what,
/// when, plus the entity it concerns and the (pretty-printed) JSON metadata. All display
/// properties are pre-resolved by the caller — this VM is a formatter, not a data access layer.
/// </summary>
public partial class AuditLogDetailDialogViewModel : ObservableObject, IDialogViewModel
{
    /// <summary>
    /// Kept static so the serializer options are built once rather than once per dialog.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJsonOptions = new() { WriteIndented = true };

    [ObservableProperty] private DateTime _createdAt;
    [ObservableProperty] private string _userName = string.Empty;
    [ObservableProperty] private string _categoryLabel = string.Empty;
    [ObservableProperty] private string _summary = string.Empty;
    [ObservableProperty] private string? _entityLabel;
    [ObservableProperty] private string? _formattedMetadata;

    public event Action<bool>? RequestClose;

    /// <summary>
    /// Copy the displayed fields from the row the user clicked.
    /// </summary>
    public void Initialize(AuditLogRow row)
    {
        CreatedAt = row.CreatedAt;
        UserName = row.UserName;
        CategoryLabel = row.CategoryLabel;
        Summary = row.Summary;
        // Entity type and id are joined with a middle dot, for example "Order · 42"; when there is
        // no type, there is no entity line.
        EntityLabel = row.EntityType is null ? null : $"{row.EntityType} · {row.EntityId}";
        FormattedMetadata = row.Metadata is null ? null : TryPrettyPrint(row.Metadata);
    }

    private static string TryPrettyPrint(string json)
    {
        try
        {
            // Parsing into a JsonDocument and re-serializing it with WriteIndented reflows the
            // text without needing a matching type.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            return System.Text.Json.JsonSerializer.Serialize(doc, IndentedJsonOptions);
        }
        catch (JsonException)
        {
            // Text that isn't valid JSON is shown as it came rather than failing the dialog.
            return json;
        }
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);
}
