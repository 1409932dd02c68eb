using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Purchasing.Entities;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Purchases;

/// <summary>
/// The values entered in the package dialog.
/// </summary>
public record PackageDraft(
    string Name,
    string? Description,
    DateOnly PurchaseDate,
    IReadOnlyDictionary<Guid, decimal>? Rates = null);

/// <summary>
/// Describes an existing rate to seed the dialog with on edit.
/// </summary>
public sealed record PackageRateInput(Guid CurrencyId, string Label, decimal Rate);

/// <summary>
/// A single editable currency-rate line.
/// </summary>
public partial class PackageRateField(Guid currencyId, string label) : ObservableObject
{
    public Guid CurrencyId { get; } = currencyId;
    public string Label { get; } = label;
    [ObservableProperty] private string _rateText = string.Empty;
}

/// <summary>
/// Backs the dialog used to create or edit a Package (named purchase group).
/// </summary>
public partial class PackageDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    public PackageDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _name = string.Empty;
        _description = string.Empty;
        _purchaseDate = LocalDay.Today;
        _errorMessage = string.Empty;
        Rates = [];
        _baseline = Snapshot(string.Empty, string.Empty, LocalDay.Today, Array.Empty<PackageRateField>());
    }

    /// <summary>The editable currency-rate lines.</summary>
    public ObservableCollection<PackageRateField> Rates { get; }

    /// <summary>Whether any currency-rate lines are shown.</summary>
    public bool HasRates => Rates.Count > 0;

    [ObservableProperty] private string? _name;
    [ObservableProperty] private string? _description;
    [ObservableProperty] private DateTime? _purchaseDate;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _hasError;

    /// <summary>The confirmed values, set when the dialog is confirmed.</summary>
    public PackageDraft? Result { get; private set; }

    /// <summary>Whether an existing package is being edited.</summary>
    public bool IsEditing { get; private set; }

    private string _baseline;

    /// <summary>Fills the dialog from an existing package and its rates.</summary>
    /// <param name="existing">The package to edit, or null to create one.</param>
    /// <param name="rates">The currency rates to show.</param>
    public void Initialize(Package? existing, IReadOnlyList<PackageRateInput>? rates = null)
    {
        IsEditing = existing != null;
        if (existing != null)
        {
            Name = existing.Name;
            Description = existing.Description ?? string.Empty;
            PurchaseDate = existing.PurchaseDate.ToDateTime(TimeOnly.MinValue);
        }
        Rates.Clear();
        foreach (var r in rates ?? Array.Empty<PackageRateInput>())
        {
            Rates.Add(new PackageRateField(r.CurrencyId, r.Label)
            {
                RateText = r.Rate > 0m ? r.Rate.ToString("0.####", CultureInfo.CurrentCulture) : string.Empty,
            });
        }
        OnPropertyChanged(nameof(HasRates));
        _baseline = Snapshot();
    }

    private string Snapshot() => Snapshot(Name, Description, PurchaseDate, Rates);

    private static string Snapshot(string? name, string? description, DateTime? date, IEnumerable<PackageRateField> rates)
        => string.Join('|', name, description, date?.Date, string.Join(';', System.Linq.Enumerable.Select(rates, r => r.RateText)));

    /// <summary>Whether the entered values differ from the initial ones.</summary>
    public bool HasUnsavedChanges => Snapshot() != _baseline;

    /// <summary>Validates the input and closes the dialog with a result.</summary>
    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_Common_NameRequired");
            HasError = true;
            return;
        }

        Dictionary<Guid, decimal>? rates = null;
        if (HasRates)
        {
            rates = new Dictionary<Guid, decimal>();
            foreach (var field in Rates)
            {
                if (string.IsNullOrWhiteSpace(field.RateText)) continue; // blank → skip
                if (!DecimalInput.TryParse(field.RateText, out var value) || value <= 0m)
                {
                    ErrorMessage = _loc.Get("Str_Purchases_RateInvalid");
                    HasError = true;
                    return;
                }
                rates[field.CurrencyId] = value;
            }
        }

        Result = new PackageDraft(
            Name!.Trim(),
            string.IsNullOrWhiteSpace(Description) ? null : Description!.Trim(),
            DateOnly.FromDateTime(PurchaseDate ?? LocalDay.Today),
            rates);
        RequestClose?.Invoke(true);
    }

    /// <summary>Closes the dialog without a result.</summary>
    [RelayCommand]
    private void Cancel()
    {
        RequestClose?.Invoke(false);
    }

    /// <summary>Raised when the dialog should close; the argument tells whether it was confirmed.</summary>
    public event Action<bool>? RequestClose;
}
