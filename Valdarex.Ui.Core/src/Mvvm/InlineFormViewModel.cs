/*
 * A small create form that opens inside a dialog (a new brand, category, customer, supplier ...):
 * a name and an optional second field. Confirming hands the form to the submit callback and closes
 * it when the callback succeeds; a failure stays open with its message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Mvvm;

/// <summary>An inline "create" card: <see cref="Name"/>, <see cref="Secondary"/>, open/confirm/cancel.</summary>
public sealed partial class InlineFormViewModel : ObservableObject
{
    private readonly Func<InlineFormViewModel, Task> _submit;

    public InlineFormViewModel(Func<InlineFormViewModel, Task> submit)
    {
        _submit = submit;
    }

    /// <summary>Raised when the form opens (an <see cref="InlineFormGroup"/> closes the others).</summary>
    public event Action<InlineFormViewModel>? Opened;

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanConfirm))] private string _name = string.Empty;
    [ObservableProperty] private string _secondary = string.Empty;
    [ObservableProperty] private string _errorMessage = string.Empty;

    public bool CanConfirm => !string.IsNullOrWhiteSpace(Name);

    [RelayCommand]
    private void Open(string? prefill)
    {
        Name = prefill ?? string.Empty;
        Secondary = string.Empty;
        ErrorMessage = string.Empty;
        IsOpen = true;
        Opened?.Invoke(this);
    }

    [RelayCommand]
    private void Cancel() => Close();

    [RelayCommand]
    private async Task Confirm()
    {
        if (!CanConfirm || IsBusy) return;
        ErrorMessage = string.Empty;
        IsBusy = true;
        try
        {
            await _submit(this);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            return;
        }
        finally
        {
            IsBusy = false;
        }
        Close();
    }

    /// <summary>Closes the card and clears it.</summary>
    public void Close()
    {
        IsOpen = false;
        Name = string.Empty;
        Secondary = string.Empty;
        ErrorMessage = string.Empty;
    }
}
