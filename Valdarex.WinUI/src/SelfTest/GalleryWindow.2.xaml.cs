/*
 * Builds an internal gallery window that shows each shared control in one or more sample states
 * for visual review. The constructor loads the XAML, registers the root with the theme service,
 * fills the theme and density pickers, then calls BuildSections, which appends one card per
 * control to SectionsPanel. Each builder creates fresh controls with fixed sample data and hands
 * them to Section, which puts them under a bold title inside a card. Only the PaymentComposer,
 * PaymentSummary and PaymentMethodLine builders are instance methods, because they need the
 * injected QR services. Interactive demos wire their commands to closures that update the sample
 * controls directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Services.Notifications;
using Valdarex.Ui.Core.Shell;
using Valdarex.Ui.Core.Views.Dashboard;
using Valdarex.Ui.Core.Views.License;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Services;
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// Ventana interna de galería de controles, para revisar visualmente cada control con
/// datos de ejemplo.
/// </summary>
public sealed partial class GalleryWindow : Window
{
    /// <summary>
    /// The theme and density services are kept for the picker handlers; the QR service and payload
    /// builders are used only by the three payment builders, which pass them to
    /// PaymentComposerViewModel.
    /// </summary>
    private readonly WinUiThemeService _theme;
    private readonly WinUiDensityService _density;
    private readonly Valdarex.Ui.Core.Services.IQrCodeService _qrCodeService;
    private readonly IEnumerable<IPaymentQrPayloadBuilder> _qrPayloadBuilders;

    public GalleryWindow(
        WinUiThemeService theme,
        WinUiDensityService density,
        Valdarex.Ui.Core.Services.IQrCodeService qrCodeService,
        IEnumerable<IPaymentQrPayloadBuilder> qrPayloadBuilders)
    {
        _theme = theme;
        _density = density;
        _qrCodeService = qrCodeService;
        _qrPayloadBuilders = qrPayloadBuilders;
        // InitializeComponent has to run first: it creates Content and the named ThemePicker,
        // DensityPicker and SectionsPanel that every following line uses.
        InitializeComponent();
        // The cast requires the window's XAML root to be a FrameworkElement; any other root type
        // makes this line throw InvalidCastException.
        _theme.RegisterRoot((FrameworkElement)Content);
        // ItemsSource is set before SelectedItem so the current theme is matched against items
        // that are already in the list.
        ThemePicker.ItemsSource = _theme.AvailableThemes;
        ThemePicker.SelectedItem = _theme.CurrentTheme;
        DensityPicker.ItemsSource = _density.AvailableDensities;
        DensityPicker.SelectedItem = _density.CurrentDensity;
        // The sections are built once, here in the constructor; a later theme or density choice
        // applies to the existing cards and does not rebuild them.
        BuildSections();
    }

    private void ThemePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The type pattern skips a null or non-string selection, so clearing the picker applies
        // nothing.
        if (ThemePicker.SelectedItem is string name) _theme.Apply(name);
    }

    private void DensityPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same guard as the theme picker: only a string selection reaches the density service.
        if (DensityPicker.SelectedItem is string density) _density.Apply(density);
    }

    /// <summary>
    /// The order of these calls is the order in which the cards are added to SectionsPanel's
    /// children; a new control needs its own builder plus one call added here.
    /// </summary>
    private void BuildSections()
    {
        SectionsPanel.Children.Add(BuildStatusPillSection());
        SectionsPanel.Children.Add(BuildSymbolBadgeSection());
        SectionsPanel.Children.Add(BuildAvatarCircleSection());
        SectionsPanel.Children.Add(BuildKeyValueRowSection());
        SectionsPanel.Children.Add(BuildEmptyStateSection());
        SectionsPanel.Children.Add(BuildSectionHeaderSection());
        SectionsPanel.Children.Add(BuildButtonsSection());
        SectionsPanel.Children.Add(BuildIconButtonSection());
        SectionsPanel.Children.Add(BuildDialogActionRowSection());
        SectionsPanel.Children.Add(BuildFloatingLabelSection());
        SectionsPanel.Children.Add(BuildFormTextBoxSection());
        SectionsPanel.Children.Add(BuildFormPasswordBoxSection());
        SectionsPanel.Children.Add(BuildSearchBarSection());
        SectionsPanel.Children.Add(BuildFormComboBoxSection());
        SectionsPanel.Children.Add(BuildPageHeaderSection());
        SectionsPanel.Children.Add(BuildDrawerHostSection());
        SectionsPanel.Children.Add(BuildPagerSection());
        SectionsPanel.Children.Add(BuildRowOverflowMenuSection());
        SectionsPanel.Children.Add(BuildRowActionButtonsSection());
        SectionsPanel.Children.Add(BuildDataTableShellSection());
        SectionsPanel.Children.Add(BuildCategoryChipBarSection());
        SectionsPanel.Children.Add(BuildFormErrorBannerSection());
        SectionsPanel.Children.Add(BuildFormToggleRowSection());
        SectionsPanel.Children.Add(BuildInfoIconSection());
        SectionsPanel.Children.Add(BuildNotificationMuteTogglesSection());
        SectionsPanel.Children.Add(BuildBarcodeInputSection());
        SectionsPanel.Children.Add(BuildProductImagePickerSection());
        SectionsPanel.Children.Add(BuildInlineFormPanelSection());
        SectionsPanel.Children.Add(BuildProductCardSection());
        SectionsPanel.Children.Add(BuildProductPhotoSection());
        SectionsPanel.Children.Add(BuildQuantityStepperSection());
        SectionsPanel.Children.Add(BuildStockShortageNoteSection());
        SectionsPanel.Children.Add(BuildPaymentMethodLineSection());
        SectionsPanel.Children.Add(BuildPaymentQrCardSection());
        SectionsPanel.Children.Add(BuildPaymentComposerSection());
        SectionsPanel.Children.Add(BuildPaymentSummarySection());
        SectionsPanel.Children.Add(BuildFormDatePickerSection());
        SectionsPanel.Children.Add(BuildDateRangeFilterBarSection());
        SectionsPanel.Children.Add(BuildSettingsTabButtonSection());
        SectionsPanel.Children.Add(BuildTabStripSection());
        SectionsPanel.Children.Add(BuildSegmentedSelectorSection());
        SectionsPanel.Children.Add(BuildRecoveryCodePanelSection());
        SectionsPanel.Children.Add(BuildCurrencyAmountInputSection());
        SectionsPanel.Children.Add(BuildSelectableFieldSection());
        SectionsPanel.Children.Add(BuildSaveStatusRowSection());
        SectionsPanel.Children.Add(BuildGrantEditorSection());
        SectionsPanel.Children.Add(BuildRateChipSection());
        SectionsPanel.Children.Add(BuildDismissibleChipSection());
        SectionsPanel.Children.Add(BuildCollapsibleCardSection());
        SectionsPanel.Children.Add(BuildConversionRateInputSection());
        SectionsPanel.Children.Add(BuildKpiCardSection());
        SectionsPanel.Children.Add(BuildPlusIconSection());
        SectionsPanel.Children.Add(BuildPrimaryActionTileSection());
        SectionsPanel.Children.Add(BuildShiftStatusPillSection());
        SectionsPanel.Children.Add(BuildCashRegisterTableSection());
        SectionsPanel.Children.Add(BuildWeekSalesChartSection());
        SectionsPanel.Children.Add(BuildLowStockCardSection());
    }

    /// <summary>
    /// Two tables at the same width: one with an open and a closed register row, and one bound to
    /// an empty collection so its no-rows state can be compared with the filled one.
    /// </summary>
    private static Border BuildCashRegisterTableSection() => Section(
        "CashRegisterTable",
        new CashRegisterTable
        {
            Title = "Cajas registradoras",
            ActionText = "Agregar caja",
            ShowActionIcon = true,
            Width = 720,
            ItemsSource = new ObservableCollection<RegisterRow>
            {
                new(Guid.NewGuid(), "Caja principal", "Ana Pérez", "12", "$3,450", "Abierto", true, Guid.NewGuid()),
                new(Guid.NewGuid(), "Caja 2", "N/D", "N/D", "N/D", "Cerrado", false, null),
            },
        },
        new CashRegisterTable
        {
            Title = "Sin cajas",
            Width = 720,
            ItemsSource = new ObservableCollection<RegisterRow>(),
        });

    /// <summary>
    /// Seven fixed bars, one per weekday; the last three carry a zero amount and only Thursday has
    /// its flag set, so empty days and a single marked bar appear in one chart.
    /// </summary>
    private static Border BuildWeekSalesChartSection() => Section(
        "WeekSalesChart",
        new WeekSalesChart
        {
            Width = 520,
            ItemsSource = new List<WeekBar>
            {
                new("Mon", 120m, 40d, false),
                new("Tue", 300m, 100d, false),
                new("Wed", 360m, 120d, false),
                new("Thu", 90m, 30d, true),
                new("Fri", 0m, 4d, false),
                new("Sat", 0m, 4d, false),
                new("Sun", 0m, 4d, false),
            },
        });

    /// <summary>
    /// One card with two low-stock rows, the second flagged, beside one bound to an empty
    /// collection with no link text, so both states sit side by side.
    /// </summary>
    private static Border BuildLowStockCardSection() => Section(
        "LowStockCard",
        new LowStockCard
        {
            Width = 340,
            LinkText = "Ver las 2 alertas →",
            ItemsSource = new ObservableCollection<LowStockRow>
            {
                new("Harina", "Mínimo: 20", "4", false),
                new("Aceite", "Mínimo: 10", "0", true),
            },
        },
        new LowStockCard
        {
            Width = 340,
            ItemsSource = new ObservableCollection<LowStockRow>(),
        });

    /// <summary>
    /// Three cards at the same 180 width, each changing one setting: the default layout, Centered
    /// turned off, and Tinted with its own background brush.
    /// </summary>
    private static Border BuildKpiCardSection() => Section(
        "KpiCard",
        new KpiCard { Value = "12", Caption = "CUP", Label = "Ventas de hoy", Accent = Brush("PrimaryBrush"), Width = 180 },
        new KpiCard { Value = "$1,250", Caption = "Hoy", Label = "Ticket promedio", Centered = false, Accent = Brush("TextMutedBrush"), Width = 180 },
        new KpiCard
        {
            Value = "Activa",
            Caption = string.Empty,
            Label = "Licencia",
            Tinted = true,
            TintBackground = Brush("PrimaryLightBrush"),
            Accent = Brush("PrimaryBrush"),
            Width = 180,
        });

    /// <summary>
    /// A default plus icon next to one with a larger size and heavier stroke, to compare how both
    /// settings scale the glyph.
    /// </summary>
    private static Border BuildPlusIconSection() => Section(
        "PlusIcon",
        new PlusIcon { Foreground = Brush("PrimaryBrush") },
        new PlusIcon { IconSize = 22d, StrokeWeight = 2.5, Foreground = Brush("TextPrimaryBrush") });

    /// <summary>
    /// The tile's Glyph is a new PlusIcon rather than one from the PlusIcon section, because a
    /// UIElement can have only one parent.
    /// </summary>
    private static Border BuildPrimaryActionTileSection() => Section(
        "PrimaryActionTile",
        new PrimaryActionTile
        {
            Title = "Nueva venta",
            Subtitle = "Presione F2",
            Width = 220,
            Height = 150,
            Glyph = new PlusIcon { IconSize = 22d, StrokeWeight = 2.5 },
        });

    /// <summary>
    /// Three pills: no active shift, an active shift, and an active shift with a smaller 10 font
    /// size.
    /// </summary>
    private static Border BuildShiftStatusPillSection() => Section(
        "ShiftStatusPill",
        new ShiftStatusPill { HasActiveShift = false },
        new ShiftStatusPill { HasActiveShift = true },
        new ShiftStatusPill { HasActiveShift = true, TextFontSize = 10d });

    private Border BuildPaymentComposerSection()
    {
        // The strings come from the shared localization instance, and a real view model is built
        // with the injected QR services, which is why this builder is not static.
        var strings = Localization.StrExtension.Localization;
        var viewModel = new PaymentComposerViewModel(_qrPayloadBuilders, _qrCodeService, strings);
        // CUP is the base currency with rate 1 and the one that allows transfers, and the only
        // payment account is the default one and is tied to CUP's Id.
        var cup = new Currency { Id = Guid.NewGuid(), Code = "CUP", Symbol = "$", IsBase = true, AllowsTransfer = true, Order = 1 };
        var usd = new Currency { Id = Guid.NewGuid(), Code = "USD", Symbol = "USD", Order = 2 };
        var account = new PaymentAccount { Id = Guid.NewGuid(), Alias = "BANDEC CUP", CurrencyId = cup.Id, IsDefault = true, AccountNumber = "9204 5678 1234", NotifyPhone = "5399 1234" };
        // Initialize has to run before AddLine; with a 250 total and 1 USD = 380, the same total
        // is about 0.66 USD.
        viewModel.Initialize(
            total: 250m,
            currencies: new[] { cup, usd },
            ratesToBase: new Dictionary<Guid, decimal> { [cup.Id] = 1m, [usd.Id] = 380m },
            paymentAccounts: new[] { account },
            targetCurrency: null);
        // A Transfer line is added after setup, so the composer opens with a transfer method among
        // its lines.
        viewModel.AddLine(PaymentLineMethod.Transfer);
        var gate = new PaymentComposer { DataContext = viewModel };
        return Section("PaymentComposer", gate);
    }

    private Border BuildPaymentSummarySection()
    {
        var strings = Localization.StrExtension.Localization;
        var viewModel = new PaymentComposerViewModel(_qrPayloadBuilders, _qrCodeService, strings);
        var cup = new Currency { Id = Guid.NewGuid(), Code = "CUP", Symbol = "$", IsBase = true, Order = 1 };
        var usd = new Currency { Id = Guid.NewGuid(), Code = "USD", Symbol = "USD", Order = 2 };
        // The total is 6208 in the base currency; at 240 per USD that is about 25.87 USD, and no
        // payment accounts are given.
        viewModel.Initialize(
            total: 6208m,
            currencies: new[] { cup, usd },
            ratesToBase: new Dictionary<Guid, decimal> { [cup.Id] = 1m, [usd.Id] = 240m },
            paymentAccounts: Array.Empty<PaymentAccount>(),
            targetCurrency: null);
        // This relies on Initialize having created a first line; First throws
        // InvalidOperationException if no option carries the USD Id. It switches that first line
        // to USD.
        viewModel.Lines[0].SelectedCurrency = viewModel.Lines[0].CurrencyOptions.First(o => o.CurrencyId == usd.Id);
        // AddLine returns the new line, so its Amount is set in the same statement: a second, cash
        // line of 20 beside the first, USD line.
        viewModel.AddLine(PaymentLineMethod.Cash).Amount = 20m;
        var summary = new PaymentSummary { Width = 420, DataContext = viewModel };
        return Section("PaymentSummary", summary);
    }

    private static Border BuildFormDatePickerSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 16 };
        // The date is relative to today, so the filled picker always shows one week after the day
        // the gallery opens; the second picker is left empty.
        stack.Children.Add(new FormDatePicker { Label = "Fecha de vencimiento", SelectedDate = DateTime.Today.AddDays(7) });
        stack.Children.Add(new FormDatePicker { Label = "Campo vacío" });
        return Section("FormDatePicker", stack);
    }

    private static Border BuildFormErrorBannerSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 12 };
        // One banner with a message and one with none, so the no-message state can be checked at
        // the same width.
        stack.Children.Add(new FormErrorBanner { ErrorMessage = "Ya existe un producto con ese código de barras." });
        stack.Children.Add(new FormErrorBanner());
        return Section("FormErrorBanner", stack);
    }

    private static Border BuildFormToggleRowSection()
    {
        var stack = new StackPanel { Width = 320 };
        // A row that is on and carries an info text, then a plain row with only a label and
        // default state.
        stack.Children.Add(new FormToggleRow { Label = "Es un insumo", Info = "No aparece en el punto de venta.", IsOn = true });
        stack.Children.Add(new FormToggleRow { Label = "Sin control de existencia" });
        return Section("FormToggleRow", stack);
    }

    private static Border BuildInfoIconSection()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        // An icon with a tooltip text next to one with no text.
        panel.Children.Add(new InfoIcon { Text = "El margen se calcula sobre el costo del último lote conocido." });
        panel.Children.Add(new InfoIcon());
        return Section("InfoIcon", panel);
    }

    private static Border BuildNotificationMuteTogglesSection()
    {
        // Each MuteToggle pairs a key with its label and initial state: the first starts on, the
        // second off.
        var toggles = new List<MuteToggle>
        {
            new("low_stock", "Avisar cuando quede poco", true),
            new("out_of_stock", "Avisar cuando se agote", false),
        };
        var mutes = new NotificationMuteToggles { Title = "Notificaciones", ItemsSource = toggles, Width = 320 };
        return Section("NotificationMuteToggles", mutes);
    }

    private static Border BuildBarcodeInputSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 16 };
        // The first input has a no-op scan command and a tooltip; the second disables scanning,
        // gives the reason and already holds a code, so both scan states sit together.
        stack.Children.Add(new BarcodeInput
        {
            Label = "Código de barras",
            ScanTooltip = "Escanear",
            ScanCommand = new RelayCommand(() => { }),
        });
        stack.Children.Add(new BarcodeInput
        {
            Label = "Código de barras",
            Text = "7501234567890",
            IsScanEnabled = false,
            ScanDisabledReason = "No disponible en este host todavía",
        });
        return Section("BarcodeInput", stack);
    }

    private static Border BuildRateChipSection() => Section(
        "RateChip",
        new RateChip { Text = "1 USD = 240 CUP" },
        new RateChip { Text = string.Empty });

    /// <summary>
    /// One card collapsed with a summary and no body, one expanded with a body and no summary.
    /// </summary>
    private static Border BuildCollapsibleCardSection() => Section(
        "CollapsibleCard",
        new CollapsibleCard
        {
            Title = "Datos generales",
            Summary = "Cafe, 900 al mes",
            ToggleName = "Plegar",
            IsExpanded = false,
            Width = 520,
        },
        new CollapsibleCard
        {
            Title = "Lo que falta",
            ToggleName = "Plegar",
            IsExpanded = true,
            Width = 520,
            Body = new TextBlock { Text = "Contenido" },
        });

    private static Border BuildDismissibleChipSection() => Section(
        "DismissibleChip",
        new DismissibleChip { Text = "No aplica: agua" });

    private static Border BuildConversionRateInputSection() => Section(
        "ConversionRateInput",
        new ConversionRateInput
        {
            CurrencyCode = "USD",
            BaseCurrencyCode = "CUP",
            Rate = "240",
            CurrentRateText = "Vigente: 240 CUP · 05/08/26",
            Width = 360,
        },
        new ConversionRateInput
        {
            CurrencyCode = "EUR",
            BaseCurrencyCode = "CUP",
            Rate = "260",
            IsReadOnly = true,
            CurrentRateText = "Vigente: 260 CUP · 05/08/26",
            Width = 360,
        });

    private static Border BuildCurrencyAmountInputSection()
    {
        var column = new StackPanel { Spacing = 10d, Width = 200 };
        // One field with an amount of 1250.5 and one with no amount set.
        column.Children.Add(new CurrencyAmountInput
        {
            CurrencyLabel = "CUP ($)",
            Amount = 1250.5m,
        });
        column.Children.Add(new CurrencyAmountInput
        {
            CurrencyLabel = "USD ($)",
        });
        return Section("CurrencyAmountInput", column);
    }

    // sólo un campo puede estar seleccionado a la vez.
    private static Border BuildSelectableFieldSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        var fields = new List<SelectableField>
        {
            new()
            {
                Width = 200,
                SelectorLabel = "Fijar",
                IsSelected = true,
                Field = new CurrencyAmountInput { CurrencyLabel = "Margen (%)", Amount = 30m },
            },
            new()
            {
                Width = 200,
                SelectorLabel = "Fijar",
                Field = new CurrencyAmountInput { CurrencyLabel = "CUP ($)", Amount = 130m },
            },
            new()
            {
                Width = 200,
                SelectorLabel = "Fijar",
                Field = new CurrencyAmountInput { CurrencyLabel = "USD (US$)", Amount = 0.33m },
            },
        };
        foreach (var field in fields)
        {
            // The callback is registered only after the list is complete, so it can reach every
            // field; the first field's IsSelected = true was set in its initializer before
            // registration and raises no callback.
            field.RegisterPropertyChangedCallback(SelectableField.IsSelectedProperty, (_, _) =>
            {
                // Clearing the others re-enters this callback for each of them, and this early
                // return for a deselected field stops the cascade. Example: selecting the third
                // field sets the first and second to false, and their callbacks return here.
                if (!field.IsSelected)
                {
                    return;
                }
                // field is the foreach variable, captured fresh for each iteration, so f != field
                // excludes the field whose callback is running.
                foreach (var other in fields.Where(f => f != field))
                {
                    other.IsSelected = false;
                }
            });
            row.Children.Add(field);
        }
        return Section("SelectableField", row);
    }

    private static Border BuildGrantEditorSection()
    {
        // The editor gets its own new WinUiLocalizationService instance, unlike the payment
        // sections, which use the shared StrExtension.Localization.
        var editor = new GrantEditorViewModel(new Localization.WinUiLocalizationService());
        return Section(
            "GrantEditor",
            new GrantEditor
            {
                Editor = editor,
            });
    }

    private static Border BuildSaveStatusRowSection()
    {
        var column = new StackPanel { Spacing = 12d };
        var idle = new SaveStatusRow { Label = "Guardar cambios" };
        // Command is assigned after construction because the lambda uses idle, which C# does not
        // allow in the variable's own initializer; a click puts this row in the state the second
        // row starts in.
        idle.Command = new RelayCommand(() => idle.Message = "Cambios guardados");
        column.Children.Add(idle);
        column.Children.Add(new SaveStatusRow
        {
            Label = "Guardar cambios",
            Message = "Cambios guardados",
            Command = new RelayCommand(() => { }),
        });
        return Section("SaveStatusRow", column);
    }

    private static Border BuildDateRangeFilterBarSection()
    {
        var column = new StackPanel { Width = 420, Spacing = 16d };
        // A bar with a seven-day range ending today, then one with no dates, so the filled and
        // empty states show together.
        column.Children.Add(new DateRangeFilterBar
        {
            FromLabel = "Desde",
            ToLabel = "Hasta",
            FromDate = DateTime.Today.AddDays(-7),
            ToDate = DateTime.Today,
        });
        column.Children.Add(new DateRangeFilterBar
        {
            FromLabel = "Desde",
            ToLabel = "Hasta",
        });

        return Section("DateRangeFilterBar", column);
    }

    private static Border BuildSettingsTabButtonSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        var tab1 = new SettingsTabButton { Label = "Productos", IsActive = true };
        var tab2 = new SettingsTabButton { Label = "Movimientos", IsActive = false };
        // Both commands are set after both tabs exist because each lambda touches both; a click
        // makes its own tab active and the other inactive.
        tab1.Command = new RelayCommand(() =>
        {
            tab1.IsActive = true;
            tab2.IsActive = false;
        });
        tab2.Command = new RelayCommand(() =>
        {
            tab1.IsActive = false;
            tab2.IsActive = true;
        });
        row.Children.Add(tab1);
        row.Children.Add(tab2);
        return Section("SettingsTabButton", row);
    }

    private static Border BuildTabStripSection()
    {
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        var tabs = new List<SettingsTabButton>();
        foreach (var label in new[] { "General", "Punto de venta", "Compras", "Fichas de costo", "Este dispositivo", "Licencia" })
        {
            // tabs is still empty only while the first label is handled, so only General starts
            // active.
            var tab = new SettingsTabButton { Label = label, IsActive = tabs.Count == 0 };
            // The lambda captures this iteration's tab and the shared list, which holds all six
            // tabs by the time a click can happen; ReferenceEquals leaves only the clicked tab
            // active, so clicking Compras turns the other five off.
            tab.Command = new RelayCommand(() =>
            {
                foreach (var other in tabs)
                {
                    other.IsActive = ReferenceEquals(other, tab);
                }
            });
            tabs.Add(tab);
            strip.Children.Add(tab);
        }

        // The horizontal panel of tabs goes in as the TabStrip's Strip at a fixed 380 width.
        var tabStrip = new TabStrip { Width = 380, Strip = strip };
        return Section("TabStrip", tabStrip);
    }

    private static Border BuildSegmentedSelectorSection()
    {
        var column = new StackPanel { Spacing = 12d, Width = 360 };
        // SelectedItem is one of the strings in ItemsSource, so each selector starts with that
        // segment chosen: a two-item and a three-item selector.
        column.Children.Add(new SegmentedSelector
        {
            ItemsSource = new List<string> { "Efectivo", "Transferencia / QR" },
            SelectedItem = "Efectivo",
        });
        column.Children.Add(new SegmentedSelector
        {
            ItemsSource = new List<string> { "Uno", "Dos", "Tres" },
            SelectedItem = "Dos",
        });
        return Section("SegmentedSelector", column);
    }

    private static Border BuildRecoveryCodePanelSection() => Section(
        "RecoveryCodePanel",
        new RecoveryCodePanel
        {
            Width = 420,
            Code = "ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2",
        });

    private static Border BuildProductCardSection()
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        row.Children.Add(new ProductCard
        {
            ProductName = "Refresco de cola 2L",
            CategoryName = "Bebidas",
            Price = 120m,
            CurrencyCode = "CUP",
        });
        row.Children.Add(new ProductCard
        {
            ProductName = "Detergente 1L",
            CategoryName = "Limpieza",
            Price = 85m,
            CurrencyCode = "CUP",
            IsOutOfStock = true,
            CanSell = false,
        });
        return Section("ProductCard", row);
    }

    private static Border BuildProductPhotoSection() => Section(
        "ProductPhoto",
        new ProductPhoto { Width = 120, Height = 80, CornerRadius = new CornerRadius(8) });

    private static Border BuildQuantityStepperSection()
    {
        // The commands read Quantity through a decimal cast, so they require it to hold a decimal
        // value at runtime.
        var stepper = new QuantityStepper { Quantity = 3m };
        stepper.IncreaseCommand = new RelayCommand(() => stepper.Quantity = (decimal)stepper.Quantity + 1m);
        // Decrease clamps at zero: from 0 it computes Max(0, -1) = 0. Increase has no upper bound.
        stepper.DecreaseCommand = new RelayCommand(() => stepper.Quantity = Math.Max(0m, (decimal)stepper.Quantity - 1m));
        // A committed value is taken only when it is positive; a commit of 0 or less leaves the
        // current quantity as it was.
        stepper.CommitCommand = new RelayCommand<QuantityChange>(c =>
        {
            if (c.Quantity > 0m)
            {
                stepper.Quantity = c.Quantity;
            }
        });
        return Section("QuantityStepper", stepper);
    }

    private static Border BuildStockShortageNoteSection()
    {
        var column = new StackPanel { Width = 280, Spacing = 12 };
        // The second note is empty, so the control's hidden-while-empty state appears under the
        // filled one.
        column.Children.Add(new StockShortageNote { Note = "Pediste 5, quedan 2" });
        column.Children.Add(new StockShortageNote());
        return Section("StockShortageNote", column);
    }

    private Border BuildPaymentMethodLineSection()
    {
        var strings = Localization.StrExtension.Localization;
        var viewModel = new PaymentComposerViewModel(_qrPayloadBuilders, _qrCodeService, strings);
        var cup = new Currency { Id = Guid.NewGuid(), Code = "CUP", Symbol = "$", IsBase = true, Order = 1 };
        var usd = new Currency { Id = Guid.NewGuid(), Code = "USD", Symbol = "USD", Order = 2 };
        // A 150 total with 1 USD = 380; only the base currency and no accounts are set up here.
        viewModel.Initialize(
            total: 150m,
            currencies: new[] { cup, usd },
            ratesToBase: new Dictionary<Guid, decimal> { [cup.Id] = 1m, [usd.Id] = 380m },
            paymentAccounts: Array.Empty<PaymentAccount>(),
            targetCurrency: null);
        // C# evaluates AddLine before the right-hand side, so when Lines[0] is read the list holds
        // the initial line and the new cash line; the USD option found in the first line's options
        // is assigned to the new line.
        viewModel.AddLine(PaymentLineMethod.Cash).SelectedCurrency =
            viewModel.Lines[0].CurrencyOptions.First(o => o.CurrencyId == usd.Id);
        // Lines[1] is the cash line just added; 2 USD at 380 is 760 in the base currency against
        // the 150 total.
        viewModel.Lines[1].Amount = 2m;
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16d };
        // One PaymentMethodLine per view-model line, each bound through its own DataContext.
        foreach (var line in viewModel.Lines)
        {
            row.Children.Add(new PaymentMethodLine { DataContext = line });
        }
        return Section("PaymentMethodLine", row);
    }

    private static Border BuildPaymentQrCardSection()
    {
        // The card gets only its account line and hint text here; no QR payload is built for it.
        var card = new PaymentQrCard
        {
            AccountLine = "Cuenta: 9204 5678 1234 · 250.00 CUP",
            Hint = "El cliente escanea el código con su app y confirma el pago.",
        };
        return Section("PaymentQrCard", card);
    }

    private static Border BuildProductImagePickerSection()
    {
        var column = new StackPanel { Width = 360, Spacing = 16 };
        // The first picker has no-op choose, capture and remove commands; the second disables
        // capture and gives the reason, with no commands set.
        column.Children.Add(new ProductImagePicker
        {
            ChooseCommand = new RelayCommand(() => { }),
            CaptureCommand = new RelayCommand(() => { }),
            RemoveCommand = new RelayCommand(() => { }),
        });
        column.Children.Add(new ProductImagePicker
        {
            IsCaptureEnabled = false,
            CaptureDisabledReason = "No disponible en este host todavía",
        });
        return Section("ProductImagePicker", column);
    }

    private static Border BuildInlineFormPanelSection()
    {
        // IsOpen is set so the panel shows its form straight away; confirm and cancel are no-ops.
        var panel = new InlineFormPanel
        {
            Width = 360,
            Title = "Nueva marca",
            IsOpen = true,
            ConfirmLabel = "Crear",
            CancelLabel = "Cancelar",
            FormContent = new FormTextBox { Label = "Nombre" },
            ConfirmCommand = new RelayCommand(() => { }),
            CancelCommand = new RelayCommand(() => { }),
        };
        return Section("InlineFormPanel", panel);
    }

    private static Border BuildCategoryChipBarSection()
    {
        string[] categoryNames = { "Bebidas", "Panadería", "Limpieza" };
        var chipBar = new CategoryChipBar
        {
            Categories = categoryNames.Select(name => new CategoryOption<string>(name)).ToList(),
            ShowAll = true,
            AllLabel = "Todos",
            SelectCommand = new RelayCommand<object>(_ => { }),
        };

        return Section("CategoryChipBar", chipBar);
    }

    private static Border BuildRowOverflowMenuSection()
    {
        var menu = new RowOverflowMenu
        {
            MenuContent = new TextBlock { Text = "Contenido de ejemplo del menú" },
        };

        return Section("RowOverflowMenu", menu);
    }

    private static Border BuildPagerSection()
    {
        var pager = new Pager
        {
            CurrentPage = 2,
            PageCount = 5,
            RangeText = "Mostrando 11–20 de 47",
        };
        // Assigned after construction because the lambda uses pager; paging only moves
        // CurrentPage, and RangeText keeps its fixed sample text whatever page is chosen.
        pager.GoToPageCommand = new RelayCommand<int>(page => pager.CurrentPage = page);

        return Section("Pager", pager);
    }

    private static Border BuildRowActionButtonsSection()
    {
        // One no-op command serves both edit and delete and receives the demo-row parameter; the
        // overflow shows a sample text.
        var noop = new RelayCommand<object>(_ => { });
        var actions = new RowActionButtons
        {
            CommandParameter = "demo-row",
            EditCommand = noop,
            DeleteCommand = noop,
            ShowOverflow = true,
            OverflowContent = new TextBlock { Text = "Acción extra de ejemplo" },
        };

        return Section("RowActionButtons + RowOverflowMenu", actions);
    }

    private static Border BuildDataTableShellSection()
    {
        var items = new ObservableCollection<string>
        {
            "Refresco de cola 2L",
            "Pan de flauta",
            "Detergente 1L",
        };
        // XamlReader.Load parses the template at runtime, and the default xmlns is required for
        // it; {Binding} binds the whole string item to the text. A malformed string fails here,
        // while the section is built.
        var itemTemplate = (DataTemplate)Microsoft.UI.Xaml.Markup.XamlReader.Load(
            "<DataTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'>" +
            "<Border Padding='0,10' BorderThickness='0,0,0,1' BorderBrush='{ThemeResource BorderBrush}'>" +
            "<TextBlock Text='{Binding}' FontSize='13'/>" +
            "</Border>" +
            "</DataTemplate>");
        // ItemCount follows the collection (3), while PageCount and RangeText are fixed sample
        // values that do not depend on it.
        var shell = new DataTableShell
        {
            InCard = true,
            ItemsSource = items,
            ItemTemplate = itemTemplate,
            ItemCount = items.Count,
            EmptyMessage = "No hay productos",
            CurrentPage = 1,
            PageCount = 3,
            RangeText = "Mostrando 1–3 de 7",
            FiltersContent = new SearchBar { Label = "Buscar" },
            Width = 480,
            Height = 360,
        };
        // Paging changes only CurrentPage; the same three items stay in the list.
        shell.GoToPageCommand = new RelayCommand<int>(page => shell.CurrentPage = page);

        return Section("DataTableShell", shell);
    }

    /// <summary>
    /// Two pills with a dot in success and danger colours, and a third without a dot carrying a
    /// long label to check how it is cut.
    /// </summary>
    private static Border BuildStatusPillSection() => Section(
        "StatusPill",
        new StatusPill { Text = "Activo", ShowDot = true, Background = Brush("SuccessLightBrush"), Foreground = Brush("SuccessDarkBrush"), DotBrush = Brush("SuccessBrush") },
        new StatusPill { Text = "Vencida", ShowDot = true, Background = Brush("DangerLightBrush"), Foreground = Brush("DangerDarkBrush"), DotBrush = Brush("DangerBrush") },
        new StatusPill { Text = "Un estado con un nombre bastante largo para probar el recorte", Background = Brush("WarningLightBrush"), Foreground = Brush("WarningDarkBrush") });

    /// <summary>
    /// A default badge next to a larger one with a two-letter text, a rounder corner and warning
    /// colours.
    /// </summary>
    private static Border BuildSymbolBadgeSection() => Section(
        "SymbolBadge",
        new SymbolBadge { Text = "$", BadgeBackground = Brush("PrimaryLightBrush"), BadgeForeground = Brush("PrimaryBrush") },
        new SymbolBadge { Text = "US", BadgeSize = 60d, CornerRadius = new CornerRadius(18), BadgeBackground = Brush("WarningLightBrush"), BadgeForeground = Brush("AccentOrangeBrush") });

    /// <summary>
    /// A two-word name, a one-word name at 48 by 48, and an empty name, for the no-name case.
    /// </summary>
    private static Border BuildAvatarCircleSection() => Section(
        "AvatarCircle",
        new AvatarCircle { FullName = "Juan Pérez" },
        new AvatarCircle { FullName = "Ana", Width = 48, Height = 48 },
        new AvatarCircle { FullName = string.Empty });

    private static Border BuildKeyValueRowSection()
    {
        var stack = new StackPanel { Width = 320 };
        stack.Children.Add(new KeyValueRow { Label = "Dispositivo", Value = "9F3C-11EA-B2A1", IsMono = true });
        stack.Children.Add(new KeyValueRow { Label = "Versión", Value = typeof(GalleryWindow).Assembly.GetName().Version!.ToString(3), ShowSeparator = false });
        return Section("KeyValueRow", stack);
    }

    private static Border BuildEmptyStateSection() => Section(
        "EmptyState",
        new EmptyState { Icon = "📦", Message = "No hay productos", SubMessage = "Prueba con otro filtro" },
        new EmptyState { Message = "Sin resultados" });

    private static Border BuildSectionHeaderSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 12 };
        // A header with an add action and icon, then one with only a title and no command.
        stack.Children.Add(new SectionHeader
        {
            Title = "Marcas",
            ActionText = "Nueva",
            ShowAddIcon = true,
            ActionCommand = new RelayCommand(() => { }),
        });
        stack.Children.Add(new SectionHeader { Title = "Solo título, sin acción" });
        return Section("SectionHeader", stack);
    }

    private static Border BuildButtonsSection()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        panel.Children.Add(new Button { Content = "Guardar", Style = StyleOf("PrimaryButtonStyle") });
        panel.Children.Add(new Button { Content = "Cancelar", Style = StyleOf("SecondaryButtonStyle") });
        panel.Children.Add(new Button { Content = "Ver las 5 alertas →", Style = StyleOf("GhostButtonStyle") });
        panel.Children.Add(new Button { Content = "Eliminar", Style = StyleOf("DangerButtonStyle") });
        panel.Children.Add(new Button { Content = "Deshabilitado", Style = StyleOf("PrimaryButtonStyle"), IsEnabled = false });
        // The section title lists the four style keys shown; the fifth button reuses the primary
        // style while disabled.
        return Section("AppButton (PrimaryButtonStyle / SecondaryButtonStyle / GhostButtonStyle / DangerButtonStyle)", panel);
    }

    private static Border BuildIconButtonSection()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // Icon buttons take IconButtonStyle with per-button brushes; the second one is disabled.
        panel.Children.Add(new Button
        {
            Content = "+",
            Style = StyleOf("IconButtonStyle"),
            Background = Brush("PrimaryLightBrush"),
            Foreground = Brush("PrimaryBrush"),
            FontWeight = FontWeights.Bold,
        });
        panel.Children.Add(new Button
        {
            Content = "✕",
            Style = StyleOf("IconButtonStyle"),
            IsEnabled = false,
            Background = Brush("DangerLightBrush"),
            Foreground = Brush("DangerBrush"),
            FontWeight = FontWeights.Bold,
        });
        return Section("IconActionButton (IconButtonStyle)", panel);
    }

    private static Border BuildDialogActionRowSection()
    {
        var stack = new StackPanel { Width = 360, Spacing = 12 };
        // A normal confirm row and one with IsDanger set, for the destructive variant.
        stack.Children.Add(new DialogActionRow { CancelLabel = "Cancelar", ConfirmLabel = "Guardar" });
        stack.Children.Add(new DialogActionRow { CancelLabel = "Cancelar", ConfirmLabel = "Eliminar", IsDanger = true });
        return Section("DialogActionRow", stack);
    }

    private static Border BuildFloatingLabelSection()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 24 };
        // The same label at rest and floating, side by side.
        panel.Children.Add(BuildFloatingLabelDemo("En reposo", isFloating: false));
        panel.Children.Add(BuildFloatingLabelDemo("Flotando", isFloating: true));
        return Section("FloatingLabel", panel);
    }

    private static Border BuildFloatingLabelDemo(string text, bool isFloating)
    {
        // el demo envuelve el FloatingLabel en un borde con CardStyle.
        var field = new Border { Width = 220, Height = 56, Style = (Style)Application.Current.Resources["CardStyle"] };
        var label = new FloatingLabel { Text = text, IsFloating = isFloating };
        field.Child = label;
        return field;
    }

    private static Border BuildFormTextBoxSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 16 };
        // Four states: filled, empty, multiline with wrapping text, and read-only and disabled
        // together.
        stack.Children.Add(new FormTextBox { Label = "Nombre del producto", Text = "Refresco de cola 2L" });
        stack.Children.Add(new FormTextBox { Label = "Campo vacío" });
        stack.Children.Add(new FormTextBox
        {
            Label = "Notas",
            IsMultiline = true,
            Text = "Una nota bastante larga para ver cómo envuelve el texto dentro del campo multilínea.",
        });
        stack.Children.Add(new FormTextBox { Label = "Solo lectura", Text = "No editable", IsReadOnly = true, IsEnabled = false });
        return Section("FormTextBox", stack);
    }

    private static Border BuildFormPasswordBoxSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 16 };
        // One box with a sample password and one left empty.
        stack.Children.Add(new FormPasswordBox { Label = "Contraseña", Password = "secreto" });
        stack.Children.Add(new FormPasswordBox { Label = "Campo vacío" });
        return Section("FormPasswordBox", stack);
    }

    private static Border BuildSearchBarSection()
    {
        var stack = new StackPanel { Width = 320, Spacing = 16 };
        // One bar with a label and one with text already typed.
        stack.Children.Add(new SearchBar { Label = "Buscar producto" });
        stack.Children.Add(new SearchBar { Text = "cola" });
        return Section("SearchBar", stack);
    }

    private static Border BuildFormComboBoxSection()
    {
        string[] currencyNames = { "CUP", "USD", "MLC" };
        string[] brandNames = { "Coca-Cola", "Pepsi", "Nestlé" };

        var stack = new StackPanel { Width = 320, Spacing = 16 };
        stack.Children.Add(new FormComboBox { Label = "Moneda", ItemsSource = currencyNames });
        // The second box turns on search and quick add; CreateOptionFormat is a composite format
        // string with one {0} slot.
        stack.Children.Add(new FormComboBox
        {
            Label = "Marca (buscable, con alta rápida)",
            ItemsSource = brandNames,
            IsSearchable = true,
            AddCommand = new RelayCommand<object>(_ => { }),
            AddTitle = "Nueva marca",
            CreateOptionFormat = "Crear \"{0}\"",
        });

        return Section("FormComboBox", stack);
    }

    private static Border BuildPageHeaderSection()
    {
        var stack = new StackPanel { Width = 520, Spacing = 16 };
        // A header with a subtitle, then one with a count passed as text along with a singular and
        // a plural suffix.
        stack.Children.Add(new PageHeader { Title = "Productos", Subtitle = "Catálogo del negocio" });
        stack.Children.Add(new PageHeader
        {
            Title = "Marcas",
            CountPrefix = "Mostrando",
            Count = "12",
            CountSuffix = "marcas",
            CountSuffixSingular = "marca",
        });

        return Section("PageHeader", stack);
    }

    /// <summary>
    /// Wraps the demos in a CardStyle border: the bold title on top, then a horizontal row holding
    /// the demos in argument order. A UIElement can have only one parent, so each demo passed here
    /// must be a new instance not placed elsewhere.
    /// </summary>
    private static Border Section(string title, params UIElement[] demos)
    {
        var border = new Border
        {
            Style = (Style)Application.Current.Resources["CardStyle"],
        };

        var outer = new StackPanel { Spacing = 12 };
        outer.Children.Add(new TextBlock
        {
            Text = title,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("TextPrimaryBrush"),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
        foreach (var demo in demos)
        {
            row.Children.Add(demo);
        }
        outer.Children.Add(row);

        border.Child = outer;
        return border;
    }

    // El host decide dónde vive el stack: aquí es un campo local.
    private static Border BuildDrawerHostSection()
    {
        // The entry stack lives only in this method's closures and is shared by the open handler
        // and the close command.
        var stack = new ObservableCollection<DrawerEntry>();
        var drawer = new DrawerHost
        {
            Stack = stack,
            Height = 320,
        };
        // Pops the top entry and derives the drawer state from what is left. Example: after two
        // opens, one close leaves one entry, IsOpen true and title Ejemplo; a second close empties
        // it, so IsOpen is false and the title empty; a third close returns early.
        drawer.CloseCommand = new RelayCommand(() =>
        {
            if (stack.Count == 0)
            {
                return;
            }

            stack.RemoveAt(stack.Count - 1);
            drawer.IsOpen = stack.Count > 0;
            drawer.ActiveTitle = stack.Count > 0 ? stack[^1].Title : string.Empty;
        });

        var openButton = new Button
        {
            Content = "Abrir drawer de ejemplo",
            Style = StyleOf("SecondaryButtonStyle"),
        };
        // Each click pushes a new entry with fresh content and a new view model, so repeated
        // clicks stack several entries.
        openButton.Click += (_, _) =>
        {
            var content = new TextBlock
            {
                Text = "Contenido de ejemplo — cualquier vista de host va aquí.",
                TextWrapping = TextWrapping.Wrap,
            };
            var entry = new DrawerEntry("Ejemplo", content, DrawerWidth.Standard, new GalleryDrawerViewModel())
            {
                IsTop = true,
            };
            stack.Add(entry);
            drawer.IsOpen = true;
            drawer.ActiveTitle = entry.Title;
        };

        // A fixed 420 by 320 bordered box: the star column gives the button host the leftover
        // width and the Auto column sizes to the drawer, keeping the demo within a bounded area.
        var overflowDemo = new Border
        {
            Width = 420,
            Height = 320,
            BorderBrush = Brush("BorderBrush"),
            BorderThickness = new Thickness(1),
        };
        var demoLayout = new Grid();
        demoLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        demoLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var openButtonHost = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(12),
        };
        openButtonHost.Children.Add(openButton);
        Grid.SetColumn(openButtonHost, 0);
        Grid.SetColumn(drawer, 1);
        demoLayout.Children.Add(openButtonHost);
        demoLayout.Children.Add(drawer);
        overflowDemo.Child = demoLayout;

        return Section("DrawerHost", overflowDemo);
    }

    /// <summary>
    /// These lookups run when each builder runs, so the keys must be in the application resources
    /// before the sections are built.
    /// </summary>
    private static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    private static Style StyleOf(string key) => (Style)Application.Current.Resources[key];
}
