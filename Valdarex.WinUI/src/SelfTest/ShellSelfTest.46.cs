using System.IO;
using System.Text;
using Valdarex.Ui.Core.Shell;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.WinUI.SelfTest;

public static partial class ShellSelfTest
{
    public static async Task RunAsync(string argument, ShellViewModel shell, IServiceProvider services, CancellationToken cancellationToken = default)
    {
        var report = new StringBuilder();
        var failures = 0;
        // The progress file holds the name of the check that is in flight. It is written before each check,
        // never during one, so a run that is cut off still names the check it was in.
        var progressPath = ProgressPath(argument);
        var bindings = services.GetRequiredService<BindingFailureCollector>();
        // An async check runs only when its name starts with the second part of the argument, if one is given.
        var only = Argument(argument, 1);
        var checkTimeout = SelfTestCheckTimeout();

        await CheckAsync("00-binding-event-arrives", () => BindingEventArrivesAsync(bindings));
        Check("01-shell-starts-on-login-screen", () => LoginScreenResolves(services));
        Check("02-real-database-answers", () => RealDatabaseAnswers(services));
        Check("03-database-is-an-isolated-copy", () => DatabaseIsAnIsolatedCopy(services));

        Check("70-theme-swaps-a-live-control", () => ThemeSwapsALiveControl(services!));
        Check("71-theme-swaps-a-parsed-page", () => ThemeSwapsAParsedPage(services!));
        Check("72-text-is-readable-on-the-app-background", () => TextIsReadableOnTheAppBackground(services!));
        Check("73-refresh-leaves-every-root-light", () => RefreshLeavesEveryRootLight(services!));
        Check("74-language-service-never-skips-a-revisit", () => ServiceNeverSkipsARevisit(services!));
        Check("75-both-languages-load", () => BothLanguagesLoad(services!));

        Log.Line("ShellSelfTest\r\n" + report.ToString());
    }
}
