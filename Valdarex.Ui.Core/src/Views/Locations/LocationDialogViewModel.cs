using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Inventory.Enums;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Locations;

/// <summary>
/// A Name + Kind picker for creating or renaming a location.
///
/// <para>
/// <b>Kind rules.</b> Kept as-is and hidden when editing an existing
/// location; forced to warehouse when only a warehouse still fits; a free
/// choice only when both a store and a warehouse can still be added.
/// </para>
/// </summary>
public partial class LocationDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    /// <summary>
    /// The normalised (trimmed) name and final kind — null when the dialog
    /// was cancelled.
    /// </summary>
    public (string Name, LocationKind Kind)? Result { get; private set; }

    /// <summary>
    /// Whether the Store/Warehouse toggle is shown at all. See the class
    /// docs for the forcing rules.
    /// </summary>
    public bool CanChooseKind { get; private set; }

    [ObservableProperty] private string _name;

    /// <summary>Bound two-way to the dialog's warehouse toggle.</summary>
    [ObservableProperty] private bool _isWarehouse;

    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private bool _hasError;

    /// <summary>Captured by <see cref="Initialize"/>; see <see cref="HasUnsavedChanges"/>.</summary>
    private (string Name, bool IsWarehouse)? _snapshot;

    public LocationDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _name = string.Empty;
        _errorMessage = string.Empty;
    }

    /// <summary>
    /// Seeds the dialog and resolves <see cref="CanChooseKind"/> from the
    /// caller's inputs (see the class docs). Call once before the dialog
    /// is shown.
    /// </summary>
    /// <param name="existingName">
    /// Forwarded to the Name field. Pass null for a new location, the
    /// current name for Rename.
    /// </param>
    /// <param name="existingKind">
    /// The kind of an existing row being edited, or null for a brand-new
    /// row. When non-null the toggle stays hidden and the existing kind
    /// is kept.
    /// </param>
    /// <param name="storeFits">Whether a new store could be added right now.</param>
    /// <param name="warehouseFits">Whether a new warehouse could be added right now.</param>
    public void Initialize(string? existingName, LocationKind? existingKind, bool storeFits, bool warehouseFits)
    {
        Name = existingName ?? string.Empty;
        if (existingKind.HasValue)
        {
            IsWarehouse = existingKind.Value == LocationKind.Warehouse;
            CanChooseKind = false;
        }
        else
        {
            CanChooseKind = storeFits && warehouseFits;
            IsWarehouse = !storeFits; // Forced warehouse when only that fits; ignored when CanChooseKind.
        }

        OnPropertyChanged(nameof(CanChooseKind));
        _snapshot = (Name, IsWarehouse);
    }

    public bool HasUnsavedChanges =>
        _snapshot.HasValue && _snapshot.Value != (Name, IsWarehouse);

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_Common_NameRequired");
            HasError = true;
            return;
        }

        Result = (Name.Trim(), IsWarehouse ? LocationKind.Warehouse : LocationKind.Store);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>
    /// Allows the dialog to close itself (<c>true</c> on confirm, <c>false</c>
    /// on cancel), so launching code can read <see cref="Result"/> once it
    /// completes.
    /// </summary>
    public event Action<bool>? RequestClose;
}
