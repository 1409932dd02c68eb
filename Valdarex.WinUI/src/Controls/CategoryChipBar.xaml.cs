/*
 * Renders a horizontal row of toggle chips from Categories, plus an optional leading "all" chip,
 * and keeps their checked state consistent with the single SelectedItem. Clicks on either kind of
 * chip go through Choose, which sets SelectedItem, re-syncs every chip and then runs SelectCommand
 * if it can execute. Generated chips add themselves to _chips when loaded and leave it when
 * unloaded, so RefreshChecks reaches every chip currently on screen. Wraps only switches the
 * ScrollViewer's horizontal scrolling on or off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;

namespace Valdarex.WinUI.Controls;

// Barra horizontal de "chips" para elegir un filtro por categoría. Los ítems llegan por
// *Categories*; el elegido queda en *SelectedItem* y, si el host lo enchufa, se avisa
// por *SelectCommand*; nada del dominio sale del host.
//
// Chips seleccionables: cada chip es un ToggleButton y solo uno queda marcado a la vez
// (tocar el ya elegido no lo deselecciona).
public sealed partial class CategoryChipBar : UserControl
{
    // El chip "Todos" arranca elegido; los generados se marcan al cargarse o en RefreshChecks.
    public CategoryChipBar()
    {
        InitializeComponent();
        // AllChip is checked even while ShowAll is false and the chip is collapsed, matching the
        // null default of SelectedItem.
        AllChip.IsChecked = true;
    }

    // Ítem elegido (null = "Todos").
    public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
        nameof(SelectedItem), typeof(object), typeof(CategoryChipBar), new PropertyMetadata(null, (d, _) => ((CategoryChipBar)d).RefreshChecks()));

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    // Al tocar "Todos": SelectedItem=null + re-check. Comparte helpers con los chips.
    private void OnAllClick(object sender, RoutedEventArgs e) => Choose(null);

    // Al tocar un chip: su DataContext (el ítem) pasa a ser el seleccionado.
    private void OnChipClick(object sender, RoutedEventArgs e)
    {
        // A chip whose DataContext is null is ignored, because null already means "all".
        if (sender is FrameworkElement fe && fe.DataContext is { } item) Choose(item);
    }

    // Pone el elegido (null = "Todos"), refleja el check, y propaga al host vía Command
    // (si el host no enchufó SelectCommand, no pasa nada — es evento opcional).
    private void Choose(object? item)
    {
        SelectedItem = item;
        // Needed because clicking the already selected chip toggles it off, and SelectedItem does
        // not change, so the property callback never fires to re-check it. When the value does
        // change, RefreshChecks also runs from the callback, which is harmless.
        RefreshChecks();
        // The command runs even when the same item is chosen again.
        if (SelectCommand is { } cmd && cmd.CanExecute(item)) cmd.Execute(item);
    }
    // Mantenemos la referencia de los chips vivos (los generados) para resetear su
    // IsChecked al cambiar la selección.
    private readonly List<ToggleButton> _chips = new();

    private void OnChipLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not ToggleButton tb) return;
        // Loaded can fire more than once for the same chip, so the Contains check keeps the list
        // free of duplicates.
        if (!_chips.Contains(tb)) _chips.Add(tb);
        // Chips created after the selection was set get their initial state here, since
        // RefreshChecks only reaches chips already in the list.
        tb.IsChecked = IsOn(((FrameworkElement)tb).DataContext);
    }

    private void OnChipUnloaded(object sender, RoutedEventArgs e)
    {
        // Unloaded chips drop out so RefreshChecks stops touching them.
        if (sender is ToggleButton tb) _chips.Remove(tb);
    }

    private void RefreshChecks()
    {
        // Only a null selection checks the "all" chip.
        AllChip.IsChecked = SelectedItem is null;
        foreach (var tb in _chips)
            tb.IsChecked = IsOn(((FrameworkElement)tb).DataContext);
    }

    /// <summary>
    /// Equality goes through object.Equals, so an item type that overrides Equals can match a
    /// different but equal instance. For example, with SelectedItem "Food", a chip whose
    /// DataContext is "Food" is on. A null item is never on.
    /// </summary>
    private bool IsOn(object? item) => item is not null && Equals(SelectedItem, item);

    // Ítems: cada uno es un chip.
    public static readonly DependencyProperty CategoriesProperty = DependencyProperty.Register(
        nameof(Categories), typeof(IEnumerable), typeof(CategoryChipBar), new PropertyMetadata(null));

    public IEnumerable? Categories
    {
        get => (IEnumerable?)GetValue(CategoriesProperty);
        set => SetValue(CategoriesProperty, value);
    }

    // Command opcional que se dispara al elegir (param = el ítem, o null si "Todos").
    // No reemplaza la API por SelectedItem: el host elige si observa por Command o por
    // binding de SelectedItem.
    public static readonly DependencyProperty SelectCommandProperty = DependencyProperty.Register(
        nameof(SelectCommand), typeof(ICommand), typeof(CategoryChipBar), new PropertyMetadata(null));

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public static readonly DependencyProperty ShowAllProperty = DependencyProperty.Register(
        nameof(ShowAll), typeof(bool), typeof(CategoryChipBar), new PropertyMetadata(false));

    // Chip "Todos" visible.
    public bool ShowAll
    {
        get => (bool)GetValue(ShowAllProperty);
        set => SetValue(ShowAllProperty, value);
    }

    public static readonly DependencyProperty AllLabelProperty = DependencyProperty.Register(
        nameof(AllLabel), typeof(string), typeof(CategoryChipBar), new PropertyMetadata("Todos"));

    public string AllLabel
    {
        get => (string)GetValue(AllLabelProperty);
        set => SetValue(AllLabelProperty, value);
    }

    public static readonly DependencyProperty WrapsProperty = DependencyProperty.Register(
        nameof(Wraps), typeof(bool), typeof(CategoryChipBar), new PropertyMetadata(false, OnWrapsChanged));

    public bool Wraps
    {
        get => (bool)GetValue(WrapsProperty);
        set => SetValue(WrapsProperty, value);
    }

    // Con Wraps=true se apaga el scroll horizontal; si no, se scrollea en horizontal
    // con la barra oculta.
    private static void OnWrapsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bar = (CategoryChipBar)d;
        var wraps = (bool)e.NewValue;
        // With wraps true, scrolling is disabled; the inner StackPanels stay horizontal, so chips
        // that do not fit are not scrollable.
        bar.Scroller.HorizontalScrollBarVisibility = wraps ? Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Disabled : Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Hidden;
        bar.Scroller.HorizontalScrollMode = wraps ? Microsoft.UI.Xaml.Controls.ScrollMode.Disabled : Microsoft.UI.Xaml.Controls.ScrollMode.Auto;
    }

    // Helper x:Bind (bool→Visibility).
    public Visibility ToVisibility(bool value) => value ? Visibility.Visible : Visibility.Collapsed;
}
