/*
 * Binds one section tab: a fixed key, label and select command, and an IsActive flag whose
 * generated property notifies bindings when it changes.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Shell;

/// <summary>
/// One tab of a section tab bar.
/// </summary>
public sealed partial class SectionTabItem : ObservableObject
{
    public SectionTabItem(string key, string label, ICommand select)
    {
        Key = key;
        Label = label;
        Select = select;
    }

    public string Key { get; }
    public string Label { get; }
    public ICommand Select { get; }

    [ObservableProperty] private bool _isActive;
}
