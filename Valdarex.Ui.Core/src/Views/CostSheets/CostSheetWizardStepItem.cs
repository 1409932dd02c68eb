using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// One entry on the <see cref="CostSheetViewModel"/> step rail. The rail is
/// the whole navigation for the cost-sheet page; each item shows its step
/// number (prefixed in the UI), the section title, and whether it is the
/// current one. <see cref="GoCommand"/> jumps to the step.
/// </summary>
public sealed partial class CostSheetWizardStepItem : ObservableObject
{
    private readonly Action<CostSheetWizardStepItem> _go;
    private readonly int? _number;

    public CostSheetWizardStepItem(CostSheetWizardStep step, string title,
                                   Action<CostSheetWizardStepItem> go,
                                   int? number = null)
    {
        _go = go;
        _number = number;
        Step = step;
        Title = title;
    }

    [RelayCommand]
    private void Go() => _go(this);

    public CostSheetWizardStep Step { get; }

    /// <summary>The number shown on the rail — <c>1 · Sheet</c>, …</summary>
    public int Number => _number ?? (int)Step + 1;

    public string Title { get; }

    /// <summary>The full rail label shown in the sidebar.</summary>
    public string Label => Number.ToString(CultureInfo.InvariantCulture)
                           + " · " + Title;

    [ObservableProperty]
    private bool _isCurrent;

    /// <summary>
    /// Whether the step can currently be reached from the rail.
    /// </summary>
    [ObservableProperty]
    private bool _isReachable;
}
