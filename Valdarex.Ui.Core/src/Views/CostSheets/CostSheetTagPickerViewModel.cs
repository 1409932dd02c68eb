using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Views.CostSheets;

/// <summary>How one chip in the picker renders: a color dot plus the tag name.</summary>
public sealed partial class CostSheetTagChip : ObservableObject
{
    public CostSheetTagChip(Guid id, string name, string color)
    {
        Id = id;
        Name = name;
        Color = color;
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Color { get; }

    [ObservableProperty] private bool _isSelected;
}

/// <summary>
/// Tag picker for cost sheets: existing tags are suggested as the user types, and an
/// unknown term is created on the spot. Changes are persisted straight away, onto every
/// sheet in <see cref="SheetIds"/> at once.
/// </summary>
/// <remarks>
/// Tags are optional decoration: when the tag repository is not wired the control is inert.
/// </remarks>
public sealed partial class CostSheetTagPickerViewModel : ObservableObject
{
    private readonly ICostSheetTagRepository? _tags;
    private readonly Valdarex.Ui.Core.Services.ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly Valdarex.Ui.Core.Services.IDialogService? _dialogs;

    private List<CostSheetTag> _all = [];
    private readonly HashSet<Guid> _selectedIds = [];
    private readonly HashSet<Guid> _persistedIds = [];

    public CostSheetTagPickerViewModel(
        ICostSheetTagRepository? tags,
        Valdarex.Ui.Core.Services.ISessionService session,
        ILocalizationService loc,
        Valdarex.Ui.Core.Services.IDialogService? dialogs = null)
    {
        _tags = tags;
        _session = session;
        _loc = loc;
        _dialogs = dialogs;
        Selected = [];
        Suggestions = [];
        SheetIds = Array.Empty<Guid>();
        _query = string.Empty;
        _errorMessage = string.Empty;
        _createText = string.Empty;
    }

    /// <summary>The sheets every action applies to — one or several.</summary>
    public IReadOnlyList<Guid> SheetIds { get; set; }

    public ObservableCollection<CostSheetTagChip> Selected { get; }
    public ObservableCollection<CostSheetTagChip> Suggestions { get; }

    /// <summary>Fires after every change that is committed to the repository.</summary>
    public event Action? Changed;

    /// <summary>False when tags are not wired at all.</summary>
    public bool IsAvailable => _tags is not null;

    /// <summary>Picking and creating tags is gated by the same permission as editing them.</summary>
    public bool CanEdit => _tags is not null && _session.Can("costsheets.manage");

    public bool HasSelected => Selected.Count > 0;
    public bool HasSuggestions => Suggestions.Count > 0;

    /// <summary>The ids of the tags currently selected.</summary>
    public IReadOnlyCollection<Guid> SelectedIds => _selectedIds;

    /// <summary>Reloads the tag list and the selection of <see cref="SheetIds"/>.</summary>
    public async Task LoadAsync(IReadOnlyList<Guid> sheetIds)
    {
        SheetIds = sheetIds;
        if (_tags is null) return;

        var all = await _tags.GetAllAsync(_session.OrganizationId);
        _all = all.ToList();

        _selectedIds.Clear();
        if (sheetIds.Count > 0)
        {
            var links = await _tags.GetLinksAsync([sheetIds[0]]);
            foreach (var link in links) _selectedIds.Add(link.TagId);
        }
        _selectedIds.IntersectWith(_all.Select(t => t.Id));
        _persistedIds.Clear();
        _persistedIds.UnionWith(_selectedIds);
        Refresh();
    }

    /// <summary>Writes the current selection onto one sheet; does nothing when nothing is selected.</summary>
    public async Task ApplyToAsync(Guid sheetId)
    {
        if (_tags is null || _selectedIds.Count == 0) return;
        await _tags.SetLinksAsync(_session.OrganizationId, sheetId, _selectedIds);
    }

    [RelayCommand]
    private async Task Add(CostSheetTagChip? chip)
    {
        if (!CanEdit || chip is null || !_selectedIds.Add(chip.Id)) return;
        Query = string.Empty;
        Refresh();
        await PersistAsync();
    }

    [RelayCommand]
    private async Task Remove(CostSheetTagChip? chip)
    {
        if (!CanEdit || chip is null || !_selectedIds.Remove(chip.Id)) return;
        Refresh();
        await PersistAsync();
    }

    /// <summary>Creates the typed term on the spot, or re-selects it when it already exists.</summary>
    [RelayCommand]
    private async Task Create()
    {
        if (!CanEdit || _tags is null) return;
        var name = string.Join(' ', Query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (name.Length == 0) return;

        // Typing an existing term re-selects it instead of creating a duplicate.
        var existing = _all.FirstOrDefault(t =>
            CostSheetTagRules.Normalize(t.Name) == CostSheetTagRules.Normalize(name));
        if (existing is not null)
        {
            if (_selectedIds.Contains(existing.Id))
                ErrorMessage = _loc.Get("Str_CostSheet_TagDuplicate");
            else
                await Add(new CostSheetTagChip(existing.Id, existing.Name, existing.Color));
            return;
        }

        var tag = new CostSheetTag
        {
            OrganizationId = _session.OrganizationId,
            Name = name,
            SortOrder = _all.Count
        };
        await _tags.SaveAsync(tag);
        _all.Add(tag);

        _selectedIds.Add(tag.Id);
        Query = string.Empty;
        Refresh();
        await PersistAsync();
    }

    /// <summary>Opens the org-wide tag management drawer and reloads afterwards.</summary>
    [RelayCommand]
    private async Task Manage()
    {
        if (_tags is null || _dialogs is null || !CanEdit) return;
        var vm = new CostSheetTagsManageViewModel(_tags, _session, _loc, _dialogs);
        await vm.LoadAsync();
        await _dialogs.ShowCustomDrawerAsync(_loc.Get("Str_CostSheet_TagsManage"), vm,
            Valdarex.Ui.Core.Services.DrawerWidth.Standard);
        await LoadAsync(SheetIds);
        Changed?.Invoke();
    }

    /// <summary>Applies the added and removed tags onto every sheet and tells listeners.</summary>
    private async Task PersistAsync()
    {
        if (_tags is null) return;
        var added = _selectedIds.Except(_persistedIds).ToList();
        var removed = _persistedIds.Except(_selectedIds).ToList();
        var links = await _tags.GetLinksAsync(SheetIds);
        foreach (var id in SheetIds)
        {
            var current = links.Where(l => l.CostSheetId == id).Select(l => l.TagId).ToHashSet();
            current.ExceptWith(removed);
            current.UnionWith(added);
            await _tags.SetLinksAsync(_session.OrganizationId, id, current);
        }
        _persistedIds.Clear();
        _persistedIds.UnionWith(_selectedIds);
        Changed?.Invoke();
    }

    /// <summary>Derives the chips from the selection, then refreshes the suggestions.</summary>
    private void Refresh()
    {
        Selected.Clear();
        foreach (var tag in _all.Where(t => _selectedIds.Contains(t.Id)))
            Selected.Add(new CostSheetTagChip(tag.Id, tag.Name, tag.Color));

        OnPropertyChanged(nameof(HasSelected));
        OnPropertyChanged(nameof(CanEdit));
        RefreshSuggestions();
    }

    /// <summary>
    /// Lists the tags whose names contain the typed text and that are not yet selected,
    /// and offers creating the typed term when it matches nothing.
    /// </summary>
    private void RefreshSuggestions()
    {
        Suggestions.Clear();

        var key = CostSheetTagRules.Normalize(Query);
        if (key.Length > 0)
            foreach (var tag in _all.Where(t =>
                         !_selectedIds.Contains(t.Id) &&
                         CostSheetTagRules.Normalize(t.Name).Contains(key, StringComparison.Ordinal)))
                Suggestions.Add(new CostSheetTagChip(tag.Id, tag.Name, tag.Color));

        var exists = key.Length > 0 && _all.Any(t =>
            CostSheetTagRules.Normalize(t.Name) == key);
        CanCreate = CanEdit && key.Length > 0 && !exists;
        CreateText = CanCreate
            ? string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_TagCreate"), Query.Trim())
            : string.Empty;

        OnPropertyChanged(nameof(HasSuggestions));
    }

    [ObservableProperty] private string _query;
    [ObservableProperty] private string _errorMessage;
    [ObservableProperty] private string _createText;
    [ObservableProperty] private bool _canCreate;

    partial void OnQueryChanged(string value)
    {
        ErrorMessage = string.Empty;
        RefreshSuggestions();
    }
}

/// <summary>One tag row in the management drawer.</summary>
public sealed partial class CostSheetTagManageRow : ObservableObject
{
    public CostSheetTagManageRow(CostSheetTag tag, int sheetCount, string countText)
    {
        Tag = tag;
        SheetCount = sheetCount;
        CountText = countText;
        _name = tag.Name;
        _color = tag.Color ?? string.Empty;
    }

    /// <summary>The live entity the name and color edits are written onto.</summary>
    public CostSheetTag Tag { get; }

    public int SheetCount { get; }
    public string CountText { get; }

    [ObservableProperty] private string _name;
    [ObservableProperty] private string _color;

    /// <summary>Set by the owner; invoked whenever <see cref="Color"/> changes.</summary>
    public Action<CostSheetTagManageRow>? ColorChanged { get; set; }

    partial void OnColorChanged(string value) => ColorChanged?.Invoke(this);
}

/// <summary>A color offered for a tag: its key and the label shown for it.</summary>
public sealed record CostSheetTagColorOption(string Key, string Label);
