using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>
/// Shows the camera's live preview and grabs one still frame on demand
/// — the frame itself is returned opaquely for the View to encode, since
/// the ViewModel has no business touching image-encoding libraries
/// directly.
/// </summary>
public partial class PhotoCaptureDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private readonly IBarcodeScannerService _scanner;

    public PhotoCaptureDialogViewModel(
        ILocalizationService loc,
        IBarcodeScannerService scanner)
    {
        _loc = loc;
        _scanner = scanner;
        _errorMessage = string.Empty;
    }

    public event Action<bool>? RequestClose;

    /// <summary>The captured still frame (opaque here) once <see cref="RequestClose"/> fires with true.</summary>
    public object? Result { get; private set; }

    [ObservableProperty]
    private object? _previewFrame;

    [ObservableProperty] private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    /// <summary>Wires the preview subscription before starting the camera — a frame can arrive the instant it opens, and subscribing after <c>StartAsync</c> would miss it.</summary>
    [SuppressMessage("Design", "VSTHRD100:Avoid async void methods", Justification = "Event handler entry point; must not throw.")]
    public async void Initialize()
    {
        _scanner.FrameReady += OnFrameReady;

        if (!await _scanner.StartAsync())
        {
            ErrorMessage = _loc.Get("Str_Products_NoCameraFound");
            HasError = true;
        }
    }

    private void OnFrameReady(object frame) => PreviewFrame = frame;

    [RelayCommand]
    private void Capture()
    {
        if (PreviewFrame is null)
        {
            return;
        }

        Result = PreviewFrame;
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    /// <summary>Detaches the preview subscription and disposes the camera — must run before the dialog is torn down, or the camera stays held.</summary>
    public async Task CleanupAsync()
    {
        _scanner.FrameReady -= OnFrameReady;
        await _scanner.DisposeAsync();
    }
}
