using System.Globalization;
using Valdarex.Ui.Core.Views.CostSheets;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Lista plana de hojas de costeo (una fila por versión) con los botones de
/// acción Editar/Eliminar por fila. Las versiones archivadas comparten la
/// tabla y su estado se refleja con la opacidad de la fila.
/// </summary>
public sealed partial class CostSheetsPage : ViewModelPage
{
    /// <summary>ViewModel concreto accesible desde el XAML compilado.</summary>
    public CostSheetsViewModel? ViewModel => DataContext as CostSheetsViewModel;

    /// <summary>
    /// Editor cuyo <c>FocusRequested</c> está suscrito. Se re-suscribe cuando
    /// cambia el ViewModel del editor.
    /// </summary>
    private CostSheetEditorViewModel? _observedEditorViewModel;

    public CostSheetsPage()
    {
        InitializeComponent();
        Table.RowElementPrepared += Table_RowElementPrepared;
        Editor.DataContextChanged += Editor_DataContextChanged;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        Bindings.Update();
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        if (ViewModel is null) return;
        await ViewModel.InitializeAsync();
        Bindings.Update();
    }

    /// <summary>
    /// Conecta cada fila montada con el ViewModel para los comandos de la fila.
    /// </summary>
    private void Table_RowElementPrepared(ItemsRepeater sender, ItemsRepeaterElementPreparedEventArgs args)
    {
        if (args.Element is not Border { Child: Grid rowGrid }) return;
        // Las acciones de archivadas (Restaurar) no usan el layout
        // Editar/Eliminar; solo hace falta pasarles la página.
        foreach (var child in rowGrid.Children)
        {
            if (child is RowActionButtons r && r.Name == "ArchivedActions")
            {
                r.Page = ViewModel;
            }
        }

        var actionButtons = FindRowActionButtons(rowGrid);
        if (actionButtons is null) return;
        actionButtons.Page = ViewModel;
        actionButtons.EditCommand = ViewModel?.EditSheetCommand;
    }

    /// <summary>
    /// Botones de acción de la fila activa: el primer
    /// <see cref="RowActionButtons"/> hijo directo del <see cref="Grid"/> de la
    /// fila que no sea <c>ArchivedActions</c>.
    /// </summary>
    private static RowActionButtons? FindRowActionButtons(Grid rowGrid)
    {
        foreach (var child in rowGrid.Children)
        {
            if (child is RowActionButtons { Name: not "ArchivedActions" } actionButtons)
            {
                return actionButtons;
            }
        }

        return null;
    }

    private void Editor_DataContextChanged(FrameworkElement sender, DataContextChangedEventArgs args)
    {
        if (_observedEditorViewModel is not null)
        {
            _observedEditorViewModel.FocusRequested -= OnFocusRequested;
        }

        _observedEditorViewModel = args.NewValue as CostSheetEditorViewModel;
        if (_observedEditorViewModel is not null)
        {
            _observedEditorViewModel.FocusRequested += OnFocusRequested;
        }
    }

    /// <summary>
    /// Difiere el foco mediante el <see cref="DispatcherQueue"/> de la página,
    /// así el control ya está creado cuando se intenta localizarlo por
    /// <c>AutomationId</c>. Si no se puede encolar, enfoca de inmediato.
    /// </summary>
    private void OnFocusRequested(string key)
    {
        if (DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => FocusByKey(key))) return;

        FocusByKey(key);
    }

    private void FocusByKey(string key)
    {
        var target = FindByAutomationId(Editor, key);
        if (target is null) return;

        target.StartBringIntoView();
        // Si el target no es un Control, se busca el primer control enfocable dentro.
        (target as Control ?? FindFirstFocusable(target) as Control)?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Búsqueda en profundidad de un <see cref="FrameworkElement"/> por
    /// <c>AutomationId</c>. Devuelve <c>null</c> si no existe.
    /// </summary>
    private static FrameworkElement? FindByAutomationId(DependencyObject root, string key)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement fe
                && Microsoft.UI.Xaml.Automation.AutomationProperties.GetAutomationId(fe) == key)
            {
                return fe;
            }

            var nested = FindByAutomationId(child, key);
            if (nested is not null) return nested;
        }

        return null;
    }

    /// <summary>
    /// Busca el primer control enfocable (<see cref="TextBox"/>,
    /// <see cref="ComboBox"/> o <see cref="Button"/>) dentro de un subárbol.
    /// </summary>
    private static DependencyObject? FindFirstFocusable(DependencyObject root)
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox or ComboBox or Button)
            {
                return child;
            }

            var nested = FindFirstFocusable(child);
            if (nested is not null) return nested;
        }

        return null;
    }

    // Helpers usados desde el XAML compilado (DataTemplate de la tabla), por
    // eso son públicos: convertidores de presentación sin estado.

    /// <summary>Etiqueta visible de una versión, ej. "V1".</summary>
    public static string FormatVersion(int versionNumber) => $"V{versionNumber}";

    /// <summary>
    /// Convierte un bool en <c>Visibility</c> para los chips y acciones de la
    /// fila. Evita la coerción implícita de <c>Visibility</c> en el binding
    /// compilado.
    /// </summary>
    public static Visibility ChipVisibility(bool show)
        => show ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Click de un chip de tag en la barra de filtro por tag.</summary>
    private void OnTagToggleClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CostSheetTagChip chip)
        {
            ViewModel?.ToggleTagCommand.Execute(chip);
        }
    }

    /// <summary>Click de un chip de tag de una fila: filtra o limpia (ida y vuelta).</summary>
    private void OnRowTagTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Guid tagId)
        {
            ViewModel?.ToggleTagFilterCommand.Execute(tagId);
        }
    }

    /// <summary>Click de "Todos": selecciona o limpia en bloque.</summary>
    private void OnTagAllClick(object sender, RoutedEventArgs e)
    {
        ViewModel?.ToggleTagCommand.Execute(null);

        if (ViewModel is not null)
        {
            TagAllButton.IsChecked = ViewModel.AllTagsSelected;
        }
    }

    /// <summary>
    /// Formato moneda con separador de miles y 2 decimales en la cultura actual.
    /// </summary>
    public static string FormatMoney(decimal amount)
        => amount.ToString("N2", CultureInfo.CurrentCulture);

    /// <summary>
    /// Porcentaje con un decimal en la cultura actual; guion largo <c>—</c>
    /// cuando no hay valor.
    /// </summary>
    public static string FormatPercent(decimal? value)
    {
        if (value is not { } percent) return "—";
        return $"{percent.ToString("N1", CultureInfo.CurrentCulture)}%";
    }

    public static string FormatNullableMoney(decimal? amount)
        => amount is { } value ? value.ToString("N2", CultureInfo.CurrentCulture) : "—";

    /// <summary>Fecha corta "dd/MM/yy" en la cultura actual.</summary>
    public static string FormatDate(DateTime value)
        => value.ToString("dd/MM/yy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Texto del chip de producto: el nombre del producto si está asignado,
    /// si no, el texto localizado "Sin asignar".
    /// </summary>
    public static string ProductChipText(bool isAssigned, string productName)
        => isAssigned ? productName : Loc("Str_CostSheets_Unassigned");

    /// <summary>
    /// Brush de texto del chip de producto: primario cuando hay producto
    /// asignado, atenuado cuando no.
    /// </summary>
    public static Brush ProductChipForeground(bool isAssigned) =>
        (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
            isAssigned ? "PrimaryBrush" : "TextMutedBrush"];

    /// <summary>
    /// Texto localizado de una clave; si no hay localización, devuelve la clave.
    /// </summary>
    private static string Loc(string key) => StrExtension.Localization?.Get(key) ?? key;

    /// <summary>Visible mientras se muestra la lista (no se edita una hoja).</summary>
    public Visibility ShowWhenListing(bool isEditingSheet)
        => isEditingSheet ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>Visible cuando el valor no es <c>null</c>.</summary>
    public Visibility ShowWhenPresent(object? value)
        => value is not null ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Visible mientras se edita una hoja.</summary>
    public Visibility ShowWhenEditing(bool isEditingSheet)
        => isEditingSheet ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Total de hojas para la cabecera, en la cultura actual.</summary>
    public string FormatCount(int count) => count.ToString(CultureInfo.CurrentCulture);
}
