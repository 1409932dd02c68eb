/*
 * Discards the open draft after a destructive confirmation and writes an audit entry. It then
 * either returns to the previously published version, reloading versions, system data and totals
 * in that order, or closes the editor when there is none. CanDiscardDraft allows the command only
 * for an editable draft that is not a complement. HasSavedDraft uses the same draft test but skips
 * the editable check.
 */
using System.ComponentModel;
using System.Globalization;
using Valdarex.Audit;
using Valdarex.Recipes;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Recipes.ValueObjects;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Finance.Abstractions;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Services.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.CostSheets;

public partial class CostSheetEditorViewModel : ObservableObject, ICostSheetRowHost, IDisposable, ICostSheetLineEditorSource
{

    [RelayCommand(CanExecute = nameof(CanDiscardDraft))]
    private async Task DiscardDraft()
    {
        // The draft is kept in a local first, so the discard and the audit entry use the same
        // sheet even if _current changes during the awaits.
        var draft = _current;
        if (draft is null || !draft.IsDraft) return;
        if (!await _dialogs.ConfirmAsync(_loc.Get("Str_CostSheet_DiscardDraftTitle"),
                _loc.Get("Str_CostSheet_DiscardDraftMessage"), _loc.Get("Str_CostSheet_DiscardDraft"), destructive: true)) return;
        // IsLoading stays set for the whole discard and is cleared in finally, even if a step
        // throws.
        IsLoading = true;
        try
        {
            await _costSheets.DiscardDraftAsync(draft);
            await _audit.LogAsync("cost_sheet.draft_discarded", AuditCategory.Data,
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_Audit_CostSheetDraftDiscarded"), draft.Name), "CostSheet", draft.Id);
            if (_published is { } previousPublished)
            {
                await LoadVersionAsync(previousPublished);
                await ReloadVersionsAsync();
                await OpenSystemAsync();
                await RecalculateAsync();
                StatusMessage = _loc.Get("Str_CostSheet_DraftDiscarded");
            }
            else Closed?.Invoke();
        }
        finally { IsLoading = false; }
    }

    private bool CanDiscardDraft() => _current is { } draft && draft.IsDraft && IsEditable && !IsComplement;
    public bool HasSavedDraft => _current is { } draft && draft.IsDraft && !IsComplement;

}
