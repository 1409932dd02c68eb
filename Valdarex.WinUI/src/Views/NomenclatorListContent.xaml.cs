using System.Collections;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Valdarex.Ui.Core.Controls;

namespace Valdarex.WinUI.Views;

/// <summary>
/// One nomenclator tab of NomencladoresPage: search, sort and add over the list of its view model (brands,
/// categories, currencies...), each row with its name, the page's optional leading, detail and badge templates,
/// and edit / activate-deactivate / delete buttons.
/// </summary>
/// <remarks>
/// The tab view models share no base type: the list is the view model's collection that is not its
/// <c>SortOptions</c>, and each action is the command whose name starts with the verb (<c>AddCommand</c> or
/// <c>AddCurrencyCommand</c>, <c>ToggleActiveCommand</c> or <c>ToggleCurrencyActiveCommand</c>...). A view model
/// without one (currencies are never deleted) leaves that button without a command.
/// </remarks>
public sealed partial class NomenclatorListContent : UserControl
{
    public NomenclatorListContent()
    {
        InitializeComponent();
        DataContextChanged += (_, _) => Attach();
        AddButton.Click += (_, _) => Run("Add", null);
    }

    public DataTemplate? LeadingTemplate
    {
        get => (DataTemplate?)GetValue(LeadingTemplateProperty);
        set => SetValue(LeadingTemplateProperty, value);
    }

    public static readonly DependencyProperty LeadingTemplateProperty =
        DependencyProperty.Register(nameof(LeadingTemplate), typeof(DataTemplate), typeof(NomenclatorListContent), new PropertyMetadata(null));

    public DataTemplate? DetailTemplate
    {
        get => (DataTemplate?)GetValue(DetailTemplateProperty);
        set => SetValue(DetailTemplateProperty, value);
    }

    public static readonly DependencyProperty DetailTemplateProperty =
        DependencyProperty.Register(nameof(DetailTemplate), typeof(DataTemplate), typeof(NomenclatorListContent), new PropertyMetadata(null));

    public DataTemplate? BadgeTemplate
    {
        get => (DataTemplate?)GetValue(BadgeTemplateProperty);
        set => SetValue(BadgeTemplateProperty, value);
    }

    public static readonly DependencyProperty BadgeTemplateProperty =
        DependencyProperty.Register(nameof(BadgeTemplate), typeof(DataTemplate), typeof(NomenclatorListContent), new PropertyMetadata(null));

    /// <summary>How many rows the list shows.</summary>
    public int ItemCount => ItemsList.Items.Count;

    private void Attach()
    {
        ItemsList.ItemsSource = DataContext?.GetType().GetProperties()
            .Where(p => typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
            .Where(p => p.PropertyType.GetGenericArguments().FirstOrDefault() is { } item && item != typeof(SortOption))
            .Select(p => p.GetValue(DataContext))
            .FirstOrDefault();
        AddButton.Visibility = CommandFor("Add") is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void RowAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string verb, DataContext: { } item }) Run(verb, item);
    }

    private void Run(string verb, object? parameter)
    {
        if (CommandFor(verb) is { } command && command.CanExecute(parameter)) command.Execute(parameter);
    }

    private ICommand? CommandFor(string verb) =>
        DataContext?.GetType().GetProperties()
            .Where(p => p.Name.StartsWith(verb, StringComparison.Ordinal) && p.Name.EndsWith("Command", StringComparison.Ordinal))
            .Select(p => p.GetValue(DataContext))
            .OfType<ICommand>()
            .FirstOrDefault();
}
