/*
 * Gives the gallery window a nested dialog view model, which meets IDialogViewModel by declaring a
 * RequestClose event that carries a bool.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Catalog.Domain;
using Valdarex.Inventory.Domain;
using Valdarex.POS.Domain;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Navigation;
using System;

namespace Valdarex.WinUI.SelfTest;

public sealed partial class GalleryWindow : Window
{
    private sealed class GalleryDrawerViewModel : IDialogViewModel
    {
        public event Action<bool>? RequestClose;
    }
}
