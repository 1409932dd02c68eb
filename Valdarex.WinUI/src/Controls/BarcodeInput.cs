/*
 * Builds a barcode field in code: a caption above a text box, with a camera button beside the box.
 * The Text property and the inner box mirror each other, and each side writes only when the other
 * differs, so a change crosses once and stops. Label and ScanCommand are pushed straight into
 * their child controls by property callbacks. IsScanEnabled, ScanTooltip and ScanDisabledReason
 * all lead to UpdateScanButton, which recomputes the button's enabled state and tooltip from all
 * three at once.
 */
using System.Windows.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Valdarex.WinUI.Controls;

/// <summary>
/// A barcode field: a caption, the code's text (two-way) and a scan button that runs
/// <see cref="ScanCommand"/>. While scanning is not available the button is disabled and its
/// tooltip gives <see cref="ScanDisabledReason"/>.
/// </summary>
public sealed partial class BarcodeInput : UserControl
{
    /// <summary>
    /// The callback shows a null label as empty text in the caption.
    /// </summary>
    public static readonly DependencyProperty LabelProperty = DependencyProperty.Register(
        nameof(Label), typeof(string), typeof(BarcodeInput),
        new PropertyMetadata(string.Empty, (d, e) => ((BarcodeInput)d)._label.Text = (string?)e.NewValue ?? string.Empty));

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(BarcodeInput),
        new PropertyMetadata(string.Empty, (d, e) => ((BarcodeInput)d).OnTextChanged((string?)e.NewValue)));

    /// <summary>
    /// The command is handed to the inner button as it is, null included.
    /// </summary>
    public static readonly DependencyProperty ScanCommandProperty = DependencyProperty.Register(
        nameof(ScanCommand), typeof(ICommand), typeof(BarcodeInput),
        new PropertyMetadata(null, (d, e) => ((BarcodeInput)d)._scan.Command = (ICommand?)e.NewValue));

    /// <summary>
    /// A change to any of these three scan properties re-runs UpdateScanButton, so the order in
    /// which they are set does not matter.
    /// </summary>
    public static readonly DependencyProperty ScanTooltipProperty = DependencyProperty.Register(
        nameof(ScanTooltip), typeof(string), typeof(BarcodeInput),
        new PropertyMetadata(string.Empty, (d, _) => ((BarcodeInput)d).UpdateScanButton()));

    public static readonly DependencyProperty IsScanEnabledProperty = DependencyProperty.Register(
        nameof(IsScanEnabled), typeof(bool), typeof(BarcodeInput),
        new PropertyMetadata(true, (d, _) => ((BarcodeInput)d).UpdateScanButton()));

    public static readonly DependencyProperty ScanDisabledReasonProperty = DependencyProperty.Register(
        nameof(ScanDisabledReason), typeof(string), typeof(BarcodeInput),
        new PropertyMetadata(string.Empty, (d, _) => ((BarcodeInput)d).UpdateScanButton()));

    private readonly TextBlock _label = new();
    private readonly TextBox _box = new();
    private readonly Button _scan = new() { Content = new SymbolIcon(Symbol.Camera) };

    public BarcodeInput()
    {
        // Column 0 takes all spare width for the box, and column 1 sizes to the camera button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(_scan, 1);
        row.Children.Add(_box);
        row.Children.Add(_scan);
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(_label);
        panel.Children.Add(row);
        Content = panel;
        // Box edits flow back to Text only when they differ, with a null Text counted as empty.
        // Without this check, every text set by OnTextChanged would be written back to Text again.
        _box.TextChanged += (_, _) =>
        {
            if (_box.Text != (Text ?? string.Empty))
                Text = _box.Text;
        };
        // Applies the defaults once here, because the property callbacks run only when a value
        // changes; at first the button is enabled with an empty tooltip.
        UpdateScanButton();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    /// <summary>The code; typed, pasted or set by a scan.</summary>
    public string? Text
    {
        get => (string?)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ICommand? ScanCommand
    {
        get => (ICommand?)GetValue(ScanCommandProperty);
        set => SetValue(ScanCommandProperty, value);
    }

    public string ScanTooltip
    {
        get => (string)GetValue(ScanTooltipProperty);
        set => SetValue(ScanTooltipProperty, value);
    }

    public bool IsScanEnabled
    {
        get => (bool)GetValue(IsScanEnabledProperty);
        set => SetValue(IsScanEnabledProperty, value);
    }

    public string ScanDisabledReason
    {
        get => (string)GetValue(ScanDisabledReasonProperty);
        set => SetValue(ScanDisabledReasonProperty, value);
    }

    private void OnTextChanged(string? text)
    {
        // Only a different text reaches the box, so the box's echo does not come back here.
        if (_box.Text != (text ?? string.Empty))
            _box.Text = text ?? string.Empty;
    }

    private void UpdateScanButton()
    {
        _scan.IsEnabled = IsScanEnabled;
        // For example, with IsScanEnabled false the tooltip shows ScanDisabledReason; with it true
        // the tooltip shows ScanTooltip.
        ToolTipService.SetToolTip(_scan, IsScanEnabled ? ScanTooltip : ScanDisabledReason);
    }
}
