using System.Text.RegularExpressions;
using Xunit;

namespace Valdarex.Tests.WinUi;

/// <summary>
/// The WinUI shell resolves its brushes, styles, converters and sizes by key at run time, where a missing key
/// stops the page or dialog from opening. Valdarex.WinUI does not run here, so these read its files: every key its XAML or
/// code-behind looks up is defined in App.xaml, the theme palettes, the file itself or WinUI's own resources.
/// </summary>
public sealed class ResourceKeysTests
{
    private static readonly string Src = Path.Combine(RepoRoot(), "Valdarex.WinUI", "src");

    [Fact]
    public void Every_resource_key_the_xaml_and_code_behind_look_up_is_defined()
    {
        var app = Keys(File.ReadAllText(Path.Combine(Src, "App.xaml")))
            .Concat(Keys(File.ReadAllText(Path.Combine(Src, "Themes", "Theme.Violet.xaml"))))
            .Concat(Keys(File.ReadAllText(WinUiGenericXaml())))
            .ToHashSet(StringComparer.Ordinal);

        var missing = new List<string>();
        foreach (var file in Directory.EnumerateFiles(Src, "*.xaml", SearchOption.AllDirectories).Where(IsBaseFile))
        {
            var text = File.ReadAllText(file);
            var local = Keys(text).ToHashSet(StringComparer.Ordinal);
            foreach (Match m in Regex.Matches(text, @"\{(?:StaticResource|ThemeResource)\s+([^}\s]+)\s*\}"))
                if (!app.Contains(m.Groups[1].Value) && !local.Contains(m.Groups[1].Value))
                    missing.Add($"{Path.GetFileName(file)}: {m.Groups[1].Value}");
        }

        foreach (var file in Directory.EnumerateFiles(Src, "*.cs", SearchOption.AllDirectories).Where(IsBaseFile))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"Application\.Current\??\.Resources\??\[""([^""]+)""\]"))
                if (!app.Contains(m.Groups[1].Value))
                    missing.Add($"{Path.GetFileName(file)}: {m.Groups[1].Value}");

        Assert.Empty(missing);
    }

    [Fact]
    public void Both_palettes_hold_the_same_brushes_so_a_theme_switch_recolours_every_one()
    {
        var violet = Keys(File.ReadAllText(Path.Combine(Src, "Themes", "Theme.Violet.xaml"))).Order().ToList();
        var ocean = Keys(File.ReadAllText(Path.Combine(Src, "Themes", "Theme.Ocean.xaml"))).Order().ToList();

        Assert.NotEmpty(violet);
        Assert.Equal(violet, ocean);
    }

    private static IEnumerable<string> Keys(string xaml) =>
        Regex.Matches(xaml, @"x:Key=""([^""]+)""").Select(m => m.Groups[1].Value);

    /// <summary>The numbered pieces (X.2.xaml, X.3.xaml.cs) are repeats kept out of the build.</summary>
    private static bool IsBaseFile(string path) =>
        !Regex.IsMatch(Path.GetFileName(path), @"\.\d+\.(xaml|cs|xaml\.cs|g\.cs)$")
        && !path.Contains("XamlTypeInfo", StringComparison.Ordinal);

    private static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !Directory.Exists(Path.Combine(dir.FullName, "Valdarex.WinUI")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("Valdarex.WinUI is not above " + AppContext.BaseDirectory);
    }

    /// <summary>WinUI's own resources, from the package the Valdarex.WinUI type-check restores.</summary>
    private static string WinUiGenericXaml()
    {
        var packages = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".nuget", "packages");
        var path = Path.Combine(packages, "microsoft.windowsappsdk.winui", "1.8.260803003", "lib",
            "net6.0-windows10.0.17763.0", "Microsoft.WinUI", "Themes", "generic.xaml");
        Assert.True(File.Exists(path), "WinUI's generic.xaml is not at " + path + " (restore 008 first)");
        return path;
    }
}
