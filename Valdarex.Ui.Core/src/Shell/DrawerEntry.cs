/*
 * Holds one open drawer: its title, content, width, view model and whether it blocks navigation,
 * all fixed at construction, plus an IsTop flag that raises change notifications and a
 * RequestClose callback assigned after construction.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Shell;

public sealed partial class DrawerEntry : ObservableObject
{
    public DrawerEntry(string title, object view, DrawerWidth width, IDialogViewModel viewModel, bool blocksNavigation = false)
    {
        Title = title;
        View = view;
        Width = width;
        BlocksNavigation = blocksNavigation;
        ViewModel = viewModel;
    }

    public string Title { get; }

    /// <summary>Content instance, or a Type.</summary>
    public object View { get; }

    /// <summary>
    /// The navigation identity of the content: the Type itself when supplied, otherwise the runtime type
    /// of the instance.
    /// </summary>
    public Type ViewKind => View as Type ?? View.GetType();
    public DrawerWidth Width { get; }
    public bool BlocksNavigation { get; }
    public IDialogViewModel ViewModel { get; }

    /// <summary>
    /// Null until a caller assigns it, and settable, unlike the other members.
    /// </summary>
    public Action<bool>? RequestClose { get; set; }

    [ObservableProperty] private bool _isTop;
}
