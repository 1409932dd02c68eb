using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>
/// The cost-sheet tag catalog: one screen, every tag of the session's
/// organisation, inline-editable. Renaming or recolouring a tag does it at
/// once on every sheet that carries it.
/// Deleting a tag detaches it from those sheets first; the screen says so
/// before it happens. Ui.Core ships no views, so it raises
/// <see cref="RequestClose"/> and the view closes the window.
/// </summary>
public sealed partial class CostSheetTagsManageViewModel : ObservableObject, IDialogViewModel
{
    private readonly ICostSheetTagRepository _tags;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly IDialogService _dialogs;

    public CostSheetTagsManageViewModel(
        ICostSheetTagRepository tags, ISessionService session,
        ILocalizationService loc, IDialogService dialogs)
    {
        _tags = tags;
        _session = session;
        _loc = loc;
        _dialogs = dialogs;
        Rows = [];
        List<CostSheetTagColorOption> options =
        [
            new(string.Empty, _loc.Get("Str_CostSheet_TagColorNone")),
        ];
        options.AddRange(CostSheetTagRules.ColorKeys.Select(
            k => ColorOption(k)));
        Colors = [.. options];
    }

    public event Action<bool>? RequestClose;

    public ObservableCollection<CostSheetTagManageRow> Rows { get; }

    public IReadOnlyList<CostSheetTagColorOption> Colors { get; }
    public bool HasRows => Rows.Count > 0;
    public bool CanEdit => _session.Can("costsheets.manage");

    [ObservableProperty] private string _errorMessage = string.Empty;

    public async Task LoadAsync()
    {
        var links = await _tags.GetAllLinksAsync(_session.OrganizationId);
        var counts = links.GroupBy(l => l.TagId)
                          .ToDictionary(g => g.Key, g => g.Count());
        Rows.Clear();
        foreach (var tag in await _tags.GetAllAsync(_session.OrganizationId))
        {
            int used = counts.GetValueOrDefault(tag.Id);
            Rows.Add(new CostSheetTagManageRow(tag, used,
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    _loc.Get("Str_CostSheet_TagUsedIn"), used)
            )
            {
                ColorChanged = r => CommitCommand.ExecuteAsync(r),
            });
        }
        OnPropertyChanged(nameof(HasRows));
    }

    /// <summary>Save a row's name and colour, validated like a fresh add.</summary>
    [RelayCommand]
    private async Task Commit(CostSheetTagManageRow? row)
    {
        if (!CanEdit || row is null)
            return;
        ErrorMessage = string.Empty;
        string name = string.Join(' ',
            row.Name.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        string color = CostSheetTagRules.CleanColor(row.Color);
        if (name.Length == 0)
        {
            ErrorMessage = _loc.Get("Str_CostSheet_TagNameRequired");
            row.Name = row.Tag.Name; // put the catalogue's name back in view
            return;
        }
        if (CostSheetTagRules.IsDuplicate(
                Rows.Select(r => r.Tag), name, row.Tag.Id))
        {
            ErrorMessage = _loc.Get("Str_CostSheet_TagDuplicate");
            row.Name = row.Tag.Name;
            return;
        }
        if (name == row.Tag.Name && color == row.Tag.Color)
            return; // nothing changed — no version, no sync payload
        row.Tag.Name = name;
        row.Tag.Color = color;
        await _tags.SaveAsync(row.Tag);
        row.Name = name;
    }

    /// <summary>
    /// Delete a tag from the catalogue. The confirmation names how many
    /// sheets will lose it — the sheets keep everything else.
    /// </summary>
    [RelayCommand]
    private async Task Delete(CostSheetTagManageRow? row)
    {
        if (!CanEdit || row is null)
            return;
        string body = string.Format(
            System.Globalization.CultureInfo.CurrentCulture,
            _loc.Get("Str_CostSheet_TagDeleteConfirm"), row.SheetCount);
        if (!await _dialogs.ConfirmAsync(
                _loc.Get("Str_CostSheet_TagDeleteTitle") + ": " + row.Tag.Name,
                body, _loc.Get("Str_Common_Delete"), destructive: true))
            return;
        await _tags.DeleteAsync(row.Tag);
        Rows.Remove(row);
        OnPropertyChanged(nameof(HasRows));
    }

    [RelayCommand]
    private void Close() => RequestClose?.Invoke(true);

    private CostSheetTagColorOption ColorOption(string key) =>
        new(key, _loc.Get("Str_CostSheet_TagColor_" + key));
}
