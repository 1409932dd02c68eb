using System.Globalization;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Formatting;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// The modal form for creating or editing a job position, shown as an <c>IsOpen</c> card.
/// Name, monthly salary and monthly worked-hours. Confirming hands the form to the
/// save callback and closes the card when the save succeeds.
/// </summary>
public sealed partial class JobPositionFormViewModel : ObservableObject
{
    private readonly Func<JobPositionFormViewModel, Task<bool>> _saveAsync;
    private readonly ILocalizationService _loc;

    public JobPositionFormViewModel(
        Func<JobPositionFormViewModel, Task<bool>> saveAsync, ILocalizationService loc)
    {
        _saveAsync = saveAsync;
        _loc = loc;
        _name = string.Empty;
        _monthlySalaryInput = string.Empty;
        _monthlyHoursInput = 190.6m.ToString("0.####", CultureInfo.CurrentCulture);
        _errorMessage = string.Empty;
    }

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirm))] private string _name;
    [ObservableProperty] private string _monthlySalaryInput;
    [ObservableProperty] private string _monthlyHoursInput;
    [ObservableProperty] private string _errorMessage;

    /// <summary>The position being edited, or null when the open was an "Add position"
    /// (which carries its typed name straight into <see cref="Name"/>).</summary>
    public Guid? EditingId { get; private set; }

    public bool CanConfirm => !string.IsNullOrWhiteSpace(Name);

    public string Title => _loc.Get(EditingId == null
        ? "Str_CostSheet_PositionAdd"
        : "Str_CostSheet_PositionEdit");

    [RelayCommand]
    private void Open(string? prefill)
    {
        EditingId = null;
        Name = prefill ?? string.Empty;
        MonthlySalaryInput = string.Empty;
        MonthlyHoursInput = 190.6m.ToString("0.####", CultureInfo.CurrentCulture);
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(Title));
        IsOpen = true;
    }

    public void OpenForEdit(JobPosition position)
    {
        EditingId = position.Id;
        Name = position.Name;
        MonthlySalaryInput = position.MonthlySalary.ToString("0.####", CultureInfo.CurrentCulture);
        MonthlyHoursInput = position.MonthlyHours.ToString("0.####", CultureInfo.CurrentCulture);
        ErrorMessage = string.Empty;
        OnPropertyChanged(nameof(Title));
        IsOpen = true;
    }

    public decimal? Salary =>
        DecimalInput.TryParse(MonthlySalaryInput, out var s) ? s : (decimal?)null;

    public decimal? Hours =>
        DecimalInput.TryParse(MonthlyHoursInput, out var h) ? h : (decimal?)null;

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand]
    private async Task Confirm()
    {
        if (!CanConfirm) return;
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            if (!await _saveAsync(this)) return;
        }
        finally
        {
            IsBusy = false;
        }
        Close();
    }

    /// <summary>Closes the card and resets it.</summary>
    public void Close()
    {
        IsOpen = false;
        EditingId = null;
        Name = string.Empty;
        MonthlySalaryInput = string.Empty;
        ErrorMessage = string.Empty;
    }
}
