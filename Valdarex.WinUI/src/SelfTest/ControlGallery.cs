/*
 * Checks the command line for a gallery switch and, when it is present, builds a GalleryWindow
 * from four services resolved from the container and shows it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Services;
using Valdarex.WinUI.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

/// <summary>
/// An opt-in command-line entry into <see cref="GalleryWindow"/>. The switch is compared
/// case-insensitively.
/// </summary>
public static class ControlGallery
{
    public const string Switch = "--gallery";

    /// <summary>
    /// A null argument list gives false, and any one argument that matches the switch in any
    /// casing, such as "--GALLERY", gives true.
    /// </summary>
    public static bool IsRequested(IEnumerable<string>? commandLine)
        => commandLine is not null &&
           commandLine.Any(a => string.Equals(a, Switch, StringComparison.OrdinalIgnoreCase));

    public static void Run(IServiceProvider services)
    {
        // If any of the four services is not registered, GetRequiredService throws before the
        // window is constructed.
        new GalleryWindow(
            services.GetRequiredService<WinUiThemeService>(),
            services.GetRequiredService<WinUiDensityService>(),
            services.GetRequiredService<IQrCodeService>(),
            services.GetRequiredService<IEnumerable<IPaymentQrPayloadBuilder>>())
            .Activate();
    }
}
