/*
 * Hosts the customer history view's XAML layout; the class adds no event handlers or state of its
 * own.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Valdarex.Ui.Core.Views.CostSheets;

namespace Valdarex.WinUI.Views;

/// <summary>XAML code-behind for the CustomerHistory view.</summary>
public sealed partial class CustomerHistoryView : UserControl
{
    public CustomerHistoryView()
    {
        // Builds the controls declared in the paired XAML; without this call nothing from the
        // markup is shown.
        this.InitializeComponent();
    }
}
