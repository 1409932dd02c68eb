/*
 * The sign-in screen inside LoginWindow: the device's accounts (password or PIN), the email and
 * password form, the language switch, the business switch and the way to licence activation and
 * the operator console. The view model arrives as the navigation parameter and loads the accounts
 * once it is shown. Passwords are never bound: each box pushes its text into the model as it
 * changes. LoginLayout decides, for the page's size, whether the identity (the business name and
 * the clock) sits beside the card or above it, and how much of the clock fits.
 */
using System.ComponentModel;
using System.Globalization;
using Valdarex.Ui.Core.Views.Instances;
using Valdarex.Ui.Core.Views.Login;
using Valdarex.WinUI.Controls;
using Valdarex.WinUI.Localization;
using Valdarex.WinUI.Responsive;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Valdarex.WinUI.Views;

public sealed partial class LoginPage : Page
{
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(15) };
    private BusinessSwitcherViewModel? _businesses;

    public LoginPage()
    {
        InitializeComponent();
        _clockTimer.Tick += (_, _) => UpdateClock();
        Loaded += (_, _) => { UpdateClock(); _clockTimer.Start(); };
        Unloaded += (_, _) => _clockTimer.Stop();

        // The recovery boxes are never bound either: each pushes its text into the model.
        RecoveryPasswordBox.RegisterPropertyChangedCallback(FormPasswordBox.PasswordProperty, (_, _) =>
        {
            if (ViewModel is { } viewModel) viewModel.RecoveryPassword = RecoveryPasswordBox.Password;
        });
        RecoveryConfirmBox.RegisterPropertyChangedCallback(FormPasswordBox.PasswordProperty, (_, _) =>
        {
            if (ViewModel is { } viewModel) viewModel.RecoveryConfirmation = RecoveryConfirmBox.Password;
        });
    }

    public LoginViewModel? ViewModel { get; private set; }

    /// <summary>The strip along the top of the page, which lies under the window's caption band.</summary>
    internal FrameworkElement TopBarElement => TopBar;

    /// <summary>The controls in the caption band that must stay clickable.</summary>
    internal FrameworkElement[] TopInteractive => [BusinessButton, SpanishButton, EnglishButton];

    /// <summary>Whether the identity sits beside the card (wide surfaces) rather than above it.</summary>
    internal bool IsTwoColumns { get; private set; }

    /// <summary>How much of the clock the height left beside the card has room for.</summary>
    internal LoginClockMode ClockMode { get; private set; }

    /// <summary>The scroller the page's body lives in.</summary>
    internal ScrollViewer PageScrollHost => PageScroll;

    /// <summary>The title the page shows (the business name).</summary>
    internal string TitleTextValue => TitleText.Text;

    /// <summary>What the business button reads: the business this login belongs to.</summary>
    internal string BusinessButtonCaption => BusinessButton.Content as string ?? string.Empty;

    /// <summary>The businesses the switch lists, in its order.</summary>
    internal IReadOnlyList<string> BusinessNames => _businesses?.Businesses.Select(b => b.Name).ToList() ?? [];

    /// <summary>The businesses the switch lets the user open: every one but the current.</summary>
    internal IReadOnlyList<string> EnabledBusinessNames =>
        _businesses?.Businesses.Where(IsOther).Select(b => b.Name).ToList() ?? [];

    /// <summary>Whether the new-business form shows an error.</summary>
    internal bool NewBusinessErrorVisible => NewBusinessError.Visibility == Visibility.Visible;

    /// <summary>For x:Bind: a business row is enabled unless it is the one already open.</summary>
    public static bool IsOther(bool isCurrent) => !isCurrent;

    private static bool IsOther(BusinessOption option) => !option.IsCurrent;

    /// <summary>For x:Bind: the automation id of an account's tile.</summary>
    public static string TileId(Guid userId) => "TileAccount-" + userId.ToString("N");

    /// <summary>Chooses a business of the list by name, as its row's click does.</summary>
    internal void ChooseBusinessForTest(string name)
    {
        if (_businesses?.Businesses.FirstOrDefault(b => b.Name == name) is { } option)
        {
            _businesses.SwitchCommand.Execute(option);
        }
    }

    /// <summary>Types a name in the new-business box and presses its button.</summary>
    internal void CreateBusinessForTest(string name)
    {
        NewBusinessBox.Text = name;
        OnCreateBusinessClick(CreateBusinessButton, new RoutedEventArgs());
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => ApplyLayoutNow();

    /// <summary>Places the identity and the card, and picks the clock face, for the page's current size.</summary>
    internal void ApplyLayoutNow()
    {
        IsTwoColumns = LoginLayout.UseTwoColumns(ActualWidth, IsTwoColumns);
        Grid.SetRow(Card, IsTwoColumns ? 0 : 1);
        Grid.SetColumn(Card, IsTwoColumns ? 1 : 0);
        Body.ColumnSpacing = IsTwoColumns ? 48 : 0;

        // Beside the card the clock has the card's height; above it, what the card leaves of the scroller.
        Card.Measure(new Windows.Foundation.Size(Card.Width, double.PositiveInfinity));
        var available = IsTwoColumns
            ? Math.Max(Card.DesiredSize.Height, PageScroll.ActualHeight - Body.Margin.Top - Body.Margin.Bottom)
                - TitleText.ActualHeight
            : PageScroll.ActualHeight - Body.Margin.Top - Body.Margin.Bottom - Body.RowSpacing
                - Card.DesiredSize.Height - TitleText.ActualHeight;
        ClockMode = LoginLayout.ClockModeFor(available, ClockHeight);
        ApplyClockMode();
    }

    /// <summary>The height each clock face takes.</summary>
    private static double ClockHeight(LoginClockMode mode) => mode switch
    {
        LoginClockMode.Full => 96,
        LoginClockMode.Compact => 68,
        LoginClockMode.NoDate => 44,
        _ => 0,
    };

    private void ApplyClockMode()
    {
        Clock.Visibility = ClockMode == LoginClockMode.Hidden ? Visibility.Collapsed : Visibility.Visible;
        ClockDate.Visibility = ClockMode is LoginClockMode.Full or LoginClockMode.Compact ? Visibility.Visible : Visibility.Collapsed;
        ClockTime.FontSize = ClockMode == LoginClockMode.Full ? 56 : 34;
    }

    private void UpdateClock()
    {
        var now = DateTime.Now;
        ClockTime.Text = now.ToString("t", CultureInfo.CurrentCulture);
        ClockDate.Text = now.ToString("D", CultureInfo.CurrentCulture);
    }

    /// <summary>Keeps the top strip clear of the window's caption buttons.</summary>
    internal void ReserveTopRight(double inset)
    {
        TopBar.Margin = new Thickness(0, 0, inset, 0);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (e.Parameter is not LoginViewModel viewModel)
        {
            return;
        }

        if (ViewModel is { } previous) previous.PropertyChanged -= OnViewModelPropertyChanged;
        ViewModel = viewModel;
        DataContext = viewModel;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Bindings.Update();
        AttachBusinesses(viewModel.Businesses);
        await viewModel.InitializeAsync();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        AttachBusinesses(null);
        if (ViewModel is { } viewModel) viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }

    /// <summary>The model drops the recovery secrets with each change of step; the boxes drop their copies too.</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LoginViewModel.RecoveryStep))
        {
            RecoveryPasswordBox.Password = string.Empty;
            RecoveryConfirmBox.Password = string.Empty;
        }
    }

    /// <summary>Shows the business switch when the view model has one, and keeps its caption on the current business.</summary>
    private void AttachBusinesses(BusinessSwitcherViewModel? businesses)
    {
        if (_businesses is not null)
        {
            _businesses.PropertyChanged -= OnBusinessesChanged;
        }

        _businesses = businesses;
        BusinessButton.Visibility = businesses is null ? Visibility.Collapsed : Visibility.Visible;
        BusinessList.ItemsSource = businesses?.Businesses;
        if (businesses is not null)
        {
            businesses.PropertyChanged += OnBusinessesChanged;
            businesses.Refresh();
        }
        UpdateBusinessCaption();
    }

    private void OnBusinessesChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(BusinessSwitcherViewModel.CurrentName) or null or "")
        {
            UpdateBusinessCaption();
        }
    }

    private void UpdateBusinessCaption()
    {
        BusinessButton.Content = _businesses is null
            ? null
            : string.Format(CultureInfo.CurrentCulture,
                StrExtension.Localization?.Get("Str_Business_Current") ?? "{0}", _businesses.CurrentName);
    }

    private void OnBusinessClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: BusinessOption option } && _businesses is not null)
        {
            BusinessFlyout.Hide();
            _businesses.SwitchCommand.Execute(option);
        }
    }

    private void OnCreateBusinessClick(object sender, RoutedEventArgs e)
    {
        if (_businesses is null)
        {
            return;
        }

        _businesses.NewBusinessName = NewBusinessBox.Text;
        _businesses.CreateBusinessCommand.Execute(null);
        NewBusinessError.Text = _businesses.ErrorMessage;
        NewBusinessError.Visibility = _businesses.HasError ? Visibility.Visible : Visibility.Collapsed;
        if (!_businesses.HasError)
        {
            NewBusinessBox.Text = string.Empty;
            BusinessFlyout.Hide();
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel is { } viewModel)
        {
            viewModel.Password = PasswordInput.Password;
        }
    }

    private void OnAccountClick(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: LoginAccountOption account })
        {
            TilePasswordBox.Password = string.Empty;
            ViewModel?.SelectAccountCommand.Execute(account);
        }
    }

    private void OnAccountPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedAccount is { } account)
        {
            account.Password = TilePasswordBox.Password;
        }
    }

    private void OnAccountSignInClick(object sender, RoutedEventArgs e)
    {
        if (ViewModel?.SelectedAccount is { } account)
        {
            ViewModel.SignInWithAccountCommand.Execute(account);
        }
    }
}
