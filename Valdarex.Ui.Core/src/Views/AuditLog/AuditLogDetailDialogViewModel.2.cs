using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.AuditLog;

/// <summary>
/// Detail dialog for one audit record: the full metadata and the complete (untruncated) summary. The
/// metadata is the raw audit JSON, so it is shown pretty-printed to be readable.
/// </summary>
public partial class AuditLogDetailDialogViewModel : ObservableObject, Valdarex.Ui.Core.Services.IDialogViewModel
{
    [ObservableProperty]
    private DateTime _createdAt;

    [ObservableProperty]
    private string _userName = string.Empty;

    [ObservableProperty]
    private string _categoryLabel = string.Empty;

    [ObservableProperty]
    private string _summary = string.Empty;

    [ObservableProperty]
    private string? _entityLabel;

    [ObservableProperty]
    private string? _formattedMetadata;

    /// <summary>Raised to close the dialog; true = closed.</summary>
    public event Action<bool>? RequestClose;

    public void Initialize(AuditLogRow row)
    {
        CreatedAt = row.CreatedAt;
        UserName = row.UserName;
        CategoryLabel = row.CategoryLabel;
        Summary = row.Summary;
        EntityLabel = row.EntityType is null ? null : $"{row.EntityType} · {row.EntityId}";
        FormattedMetadata = row.Metadata is null ? null : TryPrettyPrint(row.Metadata);
    }

    /// <summary>Pretty-prints valid JSON; falls back to the raw string when it cannot be parsed.</summary>
    private static string TryPrettyPrint(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return JsonSerializer.Serialize(doc, IndentedJsonOptions);
        }
        catch (JsonException)
        {
            return json;
        }
    }

    private static readonly JsonSerializerOptions IndentedJsonOptions = new() { WriteIndented = true };

    [RelayCommand]
    private void Close()
    {
        RequestClose?.Invoke(true);
    }
}
