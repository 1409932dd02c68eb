/*
 * Manages plan templates. LoadAsync fetches the plan list and then the issuing status, and Edit
 * copies one plan into the form fields and the grant editor. SaveFromFormAsync turns the form into
 * a PlanInput through Input and hands it to SaveAsync. After a successful save or delete, the list
 * is reloaded. EditingId travels as the plan id, which separates an update from a new plan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.License;

namespace Valdarex.Ui.Core.Operator
{
    /// <summary>Plan templates and whether a license could be issued at all right now.</summary>
    public sealed partial class OperatorPlansViewModel : OperatorViewModelBase
    {
        [ObservableProperty] private IReadOnlyList<PlanDto> _plans = Array.Empty<PlanDto>();
        [ObservableProperty] private IssuingStatusDto? _status;
        [ObservableProperty] private string _formName = string.Empty;
        [ObservableProperty] private string _formDays = string.Empty;
        [ObservableProperty] private string? _savedText;
        [ObservableProperty] private Guid? _editingId;

        public OperatorPlansViewModel(IOperatorApi api, ILocalizationService loc) : base(api, loc) { }

        public GrantEditorViewModel Grants => _grantEditor ??= new GrantEditorViewModel(Loc);
        private GrantEditorViewModel? _grantEditor;

        /// <summary>Saves the form: an update of the edited row, else a new one.</summary>
        public Task<bool> SaveFromFormAsync(CancellationToken ct = default)
            => SaveAsync(Input(EditingId, FormName, Grants.ToGrants(), FormDays), ct);

        /// <summary>Puts a row in the form for editing.</summary>
        public void Edit(PlanDto? plan)
        {
            // A null plan clears the form and EditingId, so the next save sends no id.
            EditingId = plan?.Id;
            FormName = plan?.Name ?? string.Empty;
            Grants.Load(plan?.Grants);
            // A duration is written as invariant digits (30 becomes "30"), which Positive parses
            // back on save. A missing duration becomes empty text.
            FormDays = plan?.DurationDays?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public async Task LoadAsync(CancellationToken ct = default)
        {
            Clear();
            IsBusy = true;
            try
            {
                var plans = await Api.PlansAsync(ct);
                // On failure, Status is left as it was and the status call is not made.
                if (!plans.Succeeded) { Fail(plans.Error, plans.RetryAfterSeconds); return; }
                Plans = plans.Value!;

                var status = await Api.IssuingStatusAsync(ct);
                if (status.Succeeded) Status = status.Value;
            }
            finally { IsBusy = false; }
        }

        public async Task<bool> SaveAsync(PlanInput plan, CancellationToken ct = default)
        {
            Clear();
            // Cleared first, so a failed save does not go on showing the previous confirmation.
            SavedText = null;
            IsBusy = true;
            try
            {
                var saved = await Api.SavePlanAsync(plan, ct);
                if (!saved.Succeeded) { Fail(saved.Error, saved.RetryAfterSeconds); return false; }
                SavedText = Loc.Get("Str_Operator_Plans_Saved");
            }
            finally { IsBusy = false; }
            // Runs after finally has reset IsBusy, since LoadAsync sets it on its own. If this
            // reload fails, its error is shown but the save still returns true.
            await LoadAsync(ct);
            return true;
        }

        public async Task DeleteAsync(Guid id, CancellationToken ct = default)
        {
            Clear();
            IsBusy = true;
            try
            {
                var gone = await Api.DeletePlanAsync(id, ct);
                // NotFound counts as success because the plan is already gone, so the list is
                // reloaded to drop it.
                if (!gone.Succeeded && gone.Error != OperatorError.NotFound)
                {
                    Fail(gone.Error, gone.RetryAfterSeconds);
                    return;
                }
            }
            finally { IsBusy = false; }
            await LoadAsync(ct);
        }

        /// <summary>The form to a plan, trimmed.</summary>
        public static PlanInput Input(Guid? id, string? name, IReadOnlyDictionary<string, int?> grants, string? days)
            => new(id, (name ?? string.Empty).Trim(), grants, OperatorLicenseInput.Positive(days));
    }
}
