using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Shell;

/// <summary>One drawer layer — view instance, width, and viewmodel.</summary>
public sealed partial class DrawerEntry : ObservableObject
{
    public DrawerEntry(string title, object view, DrawerWidth width, IDialogViewModel? viewModel, bool blocksNavigation = false)
    {
        Title = title;
        View = view;
        Width = width;
        BlocksNavigation = blocksNavigation;
        ViewModel = viewModel;
    }

    public string Title { get; }
    public object View { get; }

    // A view given as a Type is its own kind; an instance resolves to its type.
    public Type ViewKind => View as Type ?? View.GetType();
    public DrawerWidth Width { get; }

    /// <summary>Whether this drawer blocks navigation.</summary>
    public bool BlocksNavigation { get; }
    public IDialogViewModel? ViewModel { get; }

    /// <summary>Close callback supplied by the host; null until set.</summary>
    public System.Action<bool>? RequestClose { get; set; }

    [ObservableProperty] private bool _isTop;
}
