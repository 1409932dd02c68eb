/*
 * Supplies the page's x:Bind function bindings with converters that turn flags and counts into
 * Visibility values.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Valdarex.Ui.Core.Views.Settings;
using Valdarex.WinUI.Controls;

namespace Valdarex.WinUI.Views;

public sealed partial class SettingsPage : ViewModelPage
{
    /// <summary>
    /// If either flag is true, the shared scroller collapses, because those two tabs sit outside it
    /// and scroll on their own.
    /// </summary>
    public Visibility VisibleUnlessOwnScroll(bool isAuditoria, bool isUsers)
    {
        return isAuditoria || isUsers ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Only a count of exactly 0 shows the empty-list message.
    /// </summary>
    public Visibility IsEmpty(int count)
    {
        return count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    public Visibility VisibleUnless(bool condition)
    {
        return condition ? Visibility.Collapsed : Visibility.Visible;
    }
}
