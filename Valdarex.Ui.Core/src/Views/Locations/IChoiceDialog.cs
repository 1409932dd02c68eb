using System.Collections.ObjectModel;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Locations;

/// <summary>
/// A Label → Guid pair shown in a pick-from-list dialog.
/// </summary>
public sealed record ChoiceOption(Guid Id, string Label);

/// <summary>
/// A single-selection picker over a fixed list of <see cref="ChoiceOption"/>s.
/// Starts on the option matching the caller's selected id, or on the first
/// option when there is no match.
/// </summary>
public partial class ChoiceDialogViewModel : ObservableObject, IDialogViewModel
{
    /// <summary>The id selected when the dialog opened; see <see cref="HasUnsavedChanges"/>.</summary>
    private readonly Guid? _initial;

    [ObservableProperty] private ChoiceOption? _selected;

    public ChoiceDialogViewModel(string label, IReadOnlyList<ChoiceOption> options, Guid? selectedId = null)
    {
        Label = label;
        Options = new ObservableCollection<ChoiceOption>(options);
        _selected = options.FirstOrDefault(o => o.Id == selectedId) ?? options.FirstOrDefault();
        _initial = _selected?.Id;
    }

    public string Label { get; }

    public ObservableCollection<ChoiceOption> Options { get; }

    public bool HasUnsavedChanges => Selected?.Id != _initial;

    /// <summary>The chosen option's id — null when the dialog was cancelled.</summary>
    public Guid? Result { get; private set; }

    /// <summary>
    /// Raised with <c>true</c> on confirm and <c>false</c> on cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    [RelayCommand]
    private void Confirm()
    {
        if (Selected is null)
            return;

        Result = Selected.Id;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
