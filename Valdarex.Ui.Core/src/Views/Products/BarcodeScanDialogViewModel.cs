using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>
/// Opens the camera and returns the barcode detected — read by
/// the caller once the dialog closes with <see cref="Result"/> set.
/// </summary>
public partial class BarcodeScanDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private readonly IBarcodeScannerService _scanner;

    public BarcodeScanDialogViewModel(
        ILocalizationService loc,
        IBarcodeScannerService scanner)
    {
        _loc = loc;
        _scanner = scanner;
        _errorMessage = string.Empty;
    }

    public event Action<bool>? RequestClose;

    /// <summary>The detected barcode string, once <see cref="RequestClose"/> fires with true.</summary>
    public string? Result { get; private set; }

    [ObservableProperty]
    private object? _previewFrame;

    [ObservableProperty] private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>
    /// Wires the scanner's events before starting it — a detection can
    /// fire the instant the camera opens, and subscribing after
    /// <c>StartAsync</c> would miss it.
    /// </summary>
    [SuppressMessage("Design", "VSTHRD100:Avoid async void methods", Justification = "Event handler entry point; must not throw.")]
    public async void Initialize()
    {
        _scanner.FrameReady += OnFrameReady;
        _scanner.BarcodeDetected += OnBarcodeDetected;

        if (!await _scanner.StartAsync())
        {
            ErrorMessage = _loc.Get("Str_Products_NoCameraFound");
            HasError = true;
        }
    }

    private void OnFrameReady(object frame) => PreviewFrame = frame;

    private void OnBarcodeDetected(string code)
    {
        Result = code;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Detaches the scanner's events and disposes it — must run before the dialog is torn down, or the camera stays held.</summary>
    public async Task CleanupAsync()
    {
        _scanner.FrameReady -= OnFrameReady;
        _scanner.BarcodeDetected -= OnBarcodeDetected;
        await _scanner.DisposeAsync();
    }
}
