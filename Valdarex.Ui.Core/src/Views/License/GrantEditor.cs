using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Ui.Core.Localization;
using Valdarex.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Valdarex.Ui.Core.Views.License;

/// <summary>
/// One grant-catalogue row: identity/label fields are fixed per row;
/// only <see cref="Enabled"/>/<see cref="Unlimited"/>/<see cref="LimitText"/>
/// change as the user edits the form, each raising its own
/// <c>PropertyChanged</c>.
/// </summary>
public sealed partial class GrantRowViewModel : ObservableObject
{
    public GrantRowViewModel(GrantDefinition definition, string label, string description)
    {
        Definition = definition;
        Label = label;
        Description = description;
        _limitText = string.Empty;
    }

    public GrantDefinition Definition { get; }

    /// <summary>The catalogue's key — see <see cref="GrantDefinition.Key"/>.</summary>
    public string Key => Definition.Key;

    public string Label { get; }

    public string Description { get; }

    public bool IsFeature => Definition.Kind == GrantKind.Feature;
    public bool IsLimit => !IsFeature;

    [ObservableProperty]
    private bool _enabled;

    [ObservableProperty]
    private bool _unlimited;

    [ObservableProperty]
    private string _limitText;
}

/// <summary>
/// Backs the limit/feature grant editor: owns the form's
/// <see cref="Rows"/> collection (one per <see cref="GrantDefinition"/>
/// in <see cref="GrantCatalogue.All"/>, labels/descriptions resolved up
/// front via <see cref="ILocalizationService"/>), plus the
/// <see cref="Load"/>/<see cref="ToGrants"/> pair — <see cref="Load"/>
/// fills every row from a grants dictionary (applying the catalogue
/// default for a key the dictionary doesn't mention), <see cref="ToGrants"/>
/// reads them back out as a fresh dictionary.
///
/// <para>
/// UI-agnostic: the view reads/writes <see cref="Rows"/> via bindings,
/// and <see cref="ReadForm"/> fills the rows from a field reader.
/// </para>
/// </summary>
public sealed class GrantEditorViewModel
{
    /// <summary>
    /// One row per grant in <see cref="GrantCatalogue.All"/>, in catalogue
    /// order.
    /// </summary>
    public ObservableCollection<GrantRowViewModel> Rows { get; } = new();

    public GrantEditorViewModel(ILocalizationService loc)
    {
        foreach (GrantDefinition grant in GrantCatalogue.All)
            Rows.Add(new GrantRowViewModel(grant, loc.Get(grant.LabelKey), loc.Get(grant.DescriptionKey)));

        Load(null);
    }

    /// <summary>
    /// Refills every row from <paramref name="grants"/>: a feature key is
    /// enabled as reported by <see cref="GrantSet.IsEnabled"/>; a limit key
    /// reports "unlimited" only when present with a null value — an absent
    /// key falls back to the catalogue's <see cref="GrantDefinition.Default"/>.
    /// </summary>
    public void Load(IReadOnlyDictionary<string, int?>? grants)
    {
        GrantSet grantSet = GrantSet.From(grants);
        foreach (GrantRowViewModel row in Rows)
        {
            if (row.IsFeature)
            {
                row.Enabled = grantSet.IsEnabled(row.Key);
                continue;
            }

            if (grantSet.Map.TryGetValue(row.Key, out int? limit))
            {
                row.Unlimited = limit is null;
                row.LimitText = limit?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            }
            else
            {
                row.Unlimited = false;
                row.LimitText = row.Definition.Default?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
    }

    /// <summary>
    /// Reads every row back out as one grants dictionary: feature keys are
    /// included (as 1) only when enabled; limit keys are null when
    /// unlimited, otherwise their parsed value — a limit whose text does
    /// not parse as a non-negative integer is left out.
    /// </summary>
    public IReadOnlyDictionary<string, int?> ToGrants()
    {
        var map = new Dictionary<string, int?>(StringComparer.Ordinal);
        foreach (GrantRowViewModel row in Rows)
        {
            if (row.IsFeature)
            {
                if (row.Enabled)
                    map[row.Key] = 1;
                continue;
            }

            if (row.Unlimited)
            {
                map[row.Key] = null;
                continue;
            }

            if (int.TryParse(row.LimitText?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int parsed))
                map[row.Key] = parsed;
        }

        return map;
    }

    /// <summary>
    /// Null when no feature grant is enabled, otherwise
    /// <see cref="ToGrants"/>'s output.
    /// </summary>
    public IReadOnlyDictionary<string, int?>? ToGrantsOrNull()
    {
        if (!Rows.Any(r => r.IsFeature && r.Enabled))
            return null;
        return ToGrants();
    }

    /// <summary>
    /// Refills every row's form-bound properties from
    /// <paramref name="field"/> (a control name in, its current raw string
    /// back), using each row's conventional names — see
    /// <see cref="FieldName"/> and <see cref="UnlimitedFieldName"/>.
    /// </summary>
    public void ReadForm(Func<string, string?> field)
    {
        foreach (GrantRowViewModel row in Rows)
        {
            if (row.IsFeature)
            {
                row.Enabled = IsTicked(field(FieldName(row.Key)));
                continue;
            }

            row.Unlimited = IsTicked(field(UnlimitedFieldName(row.Key)));
            row.LimitText = field(FieldName(row.Key)) ?? string.Empty;
        }
    }

    /// <summary>
    /// The control name for a grant with catalogue key
    /// <paramref name="key"/>: its enabled checkbox or limit field.
    /// </summary>
    public static string FieldName(string key) => $"grant:{key}";

    /// <summary>
    /// The control name for a limit grant's paired "unlimited" checkbox.
    /// </summary>
    public static string UnlimitedFieldName(string key) => $"{FieldName(key)}:unlimited";

    /// <summary>
    /// True for any non-empty value other than "false" (case-insensitive).
    /// </summary>
    private static bool IsTicked(string? value)
        => value is { Length: > 0 } && !value.Equals("false", StringComparison.OrdinalIgnoreCase);
}
