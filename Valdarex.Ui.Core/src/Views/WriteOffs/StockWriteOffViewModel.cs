/*
 * Drives the write-off screen by filling in the hooks of StockVoucherViewModel: texts, the flow
 * tab, the extra confirm condition, loading recent documents, saving, cancelling and printing. On
 * initialization the reason catalogue is loaded into _reasons and ReasonRows, and an active Reason
 * is kept chosen, since confirming requires one. Whom the losses went to is held twice: as the
 * Beneficiary text and as an optional linked user id, which a pick sets and retyping clears. Every
 * reason admin command runs through RunReasonAsync, which reloads the catalogue after a success
 * and reports an InvalidOperationException as a message.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Catalog.Abstractions;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>The write-off mode — a monitored stock exit: pick a reason from the catalogue,
/// pick whom the losses went to (the house or a user of the organization), and take products
/// out of the active place. The reason is mandatory. The whole exit is one document.</summary>
public partial class StockWriteOffViewModel : StockVoucherViewModel
{
    private readonly IWriteOffReasonRepository _reasonRepo;
    private readonly IStockWriteOffRepository _writeOffRepo;
    private readonly IUserRepository _userRepo;
    private readonly StockWriteOffService _service;
    private readonly WriteOffReasonService _reasonService;
    private readonly StockWriteOffPrinter _printer;

    /// <summary>
    /// The whole catalogue, inactive reasons included; the picker filters it to active ones, and
    /// each reload replaces it.
    /// </summary>
    private List<WriteOffReason> _reasons = [];

    public StockWriteOffViewModel(
        IProductRepository productRepo, ILocationRepository locationRepo,
        IWriteOffReasonRepository reasonRepo, IStockWriteOffRepository writeOffRepo,
        IUserRepository userRepo,
        ICurrentRegister currentRegister, StockWriteOffService service, WriteOffReasonService reasonService,
        StockWriteOffPrinter printer,
        IDialogService dialogService, ISessionService session, ILocalizationService loc, ViewingLocation? viewing = null,
        IInventoryFlow? flow = null)
        : base(productRepo, locationRepo, currentRegister, dialogService, session, loc, viewing, flow)
    {
        _reasonRepo = reasonRepo; _writeOffRepo = writeOffRepo; _userRepo = userRepo; _service = service; _reasonService = reasonService;
        _printer = printer;
        ReasonRows = [];
    }

    // ------------------------------------------------------------ reasons

    /// <summary>Every reason of the catalogue, active or not, for the editor.</summary>
    public ObservableCollection<ReasonRow> ReasonRows { get; }

    /// <summary>The chosen catalogue reason. Mandatory to confirm.</summary>
    public ChoiceOption? Reason { get; private set; }

    /// <summary>Whether the reasons may be managed in this mode — the mode's own permission.</summary>
    public bool CanWriteOff => CanUse;

    /// <summary>The shown name of the chosen reason; empty when none is chosen.</summary>
    public string ReasonName => Reason?.Label ?? string.Empty;

    /// <summary>A reason's shown name: a stocked one in the language, any other its own name.</summary>
    public string ReasonLabel(WriteOffReason r) =>
        r.SystemKey is { } key ? Loc.Get("Str_WriteOff_Reason_" + key) : r.Name;

    /// <summary>The mode's permission and its own tab on the flow board.</summary>
    public override bool CanUse => Session.Can("inventory.writeoff");

    protected override string FlowTab => "salidas";

    // ------------------------------------------------------------ texts

    public override string Title => Loc.Get("Str_WriteOff_Title");
    public override string EmptyText => Loc.Get("Str_WriteOff_Empty");
    public override string ConfirmLabel => Loc.Get("Str_WriteOff_Confirm");
    public override string RecentTitle => Loc.Get("Str_WriteOff_Recent");
    public override string RecentEmptyText => Loc.Get("Str_WriteOff_RecentEmpty");
    protected override string PickPlaceText => Loc.Get("Str_WriteOff_PickPlace");
    protected override string DiscardAskText => Loc.Get("Str_WriteOff_DiscardAsk");
    /// <summary>
    /// These two return resource keys, not looked-up text as the lines around them do.
    /// </summary>
    protected override string CancelAskKey => "Str_WriteOff_CancelAsk";
    protected override string CancelledKey => "Str_WriteOff_Cancelled";
    protected override string? PrintAskText => Loc.Get("Str_WriteOff_PrintAsk");

    public override bool ShowsReason => true;

    /// <summary>
    /// Reason is null whenever the catalogue has no active reason, so confirming stays blocked
    /// until one exists.
    /// </summary>
    protected override bool CanConfirmMore => Reason is not null;

    // ------------------------------------------------------------ initializing / reset

    protected override Task OnInitializingAsync() => ReloadReasonsAsync();

    /// <summary>
    /// Only the beneficiary is reset; the chosen reason carries over to the next document.
    /// </summary>
    protected override void OnReset()
    {
        Beneficiary = string.Empty;
        // Cleared explicitly because the generated Beneficiary setter raises no change when the
        // value is already empty, so OnBeneficiaryChanged would not drop the link.
        _beneficiaryUserId = null;
    }

    /// <summary>
    /// Rebuilds the list and the editor rows, then keeps the chosen reason only while it is still
    /// active; otherwise it falls to the first active reason, or to null when none is active. For
    /// example, deactivating the chosen reason switches the choice to the first remaining active
    /// one.
    /// </summary>
    private async Task ReloadReasonsAsync()
    {
        _reasons = [.. await _reasonRepo.GetAllAsync(Session.OrganizationId)];
        ReasonRows.Clear();
        foreach (var r in _reasons)
            ReasonRows.Add(new ReasonRow(r.Id, ReasonLabel(r), r.IsSystem, r.Active));
        var active = _reasons.Where(r => r.Active).ToList();
        var pick = active.FirstOrDefault(r => r.Id == Reason?.Id) ?? active.FirstOrDefault();
        Reason = pick is null ? null : new ChoiceOption(pick.Id, ReasonLabel(pick));
        // Reason has a plain private setter, so the notifications are raised here by hand, and
        // ConfirmCommand is re-evaluated because CanConfirmMore depends on Reason.
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(ReasonName));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    // ------------------------------------------------------------ recent / save / cancel / print

    protected override async Task<IReadOnlyList<WriteOffRow>> LoadRecentAsync()
    {
        var orgId = Session.OrganizationId;
        // Asks the repository for recent documents with a limit of 15.
        var docs = await _writeOffRepo.GetRecentAsync(orgId, 15);
        // Deleted reasons are included so older documents still show their reason; an id missing
        // even here shows as "?", as does an unknown place.
        var reasons = (await _reasonRepo.GetAllIncludingDeletedAsync(orgId)).ToDictionary(r => r.Id);
        var places = (await Locations.GetAllAsync(orgId)).ToDictionary(l => l.Id, l => l.Name);
        var culture = CultureInfo.CurrentCulture;
        // Each row shows the creation time converted to local time in the culture's short "g"
        // pattern, the quantity summed over all lines and the total cost with two decimals.
        return [.. docs.Select(d => new WriteOffRow(
            d.Id, d.Code, LocalDay.ToLocal(d.CreatedAt).ToString("g", culture),
            reasons.TryGetValue(d.ReasonId, out var r) ? ReasonLabel(r) : "?",
            places.GetValueOrDefault(d.LocationId, "?"),
            d.Beneficiary ?? string.Empty,
            CatalogTextFormat.Quantity(d.Lines.Sum(l => l.Quantity), culture),
            d.TotalCost.ToString("N2", culture),
            d.IsCancelled))];
    }

    /// <summary>
    /// The ! assumes a chosen reason, which CanConfirmMore makes a condition of confirming. Both
    /// the linked user id (null for the house or a typed name) and the Beneficiary text are sent,
    /// and the done message is formatted with the new document's code and total cost.
    /// </summary>
    protected override async Task<VoucherSaved?> SaveAsync(Guid placeId)
    {
        var doc = await _service.WriteOffAsync(Session.OrganizationId, placeId,
            Reason!.Id,
            [.. Lines.Select(l => new WriteOffRequestLine(l.Product.Id, l.Quantity))],
            Session.UserId, _beneficiaryUserId, Beneficiary, Note);
        return new VoucherSaved(doc.Id,
            string.Format(CultureInfo.CurrentCulture, Loc.Get("Str_WriteOff_Done"), doc.Code,
                doc.TotalCost.ToString("N2", CultureInfo.CurrentCulture)),
            false);
    }

    protected override Task CancelCoreAsync(Guid id) =>
        _service.CancelAsync(Session.OrganizationId, id, Session.UserId);

    protected override Task PrintCoreAsync(Guid id) => _printer.PrintAsync(id);

    // ------------------------------------------------------------ reasons: pick + admin

    /// <summary>Picks the reason of the loss from the active ones, in a drawer; with fewer than
    /// two there is nothing to pick.</summary>
    [RelayCommand]
    private async Task PickReason()
    {
        var options = _reasons.Where(r => r.Active)
            .Select(r => new ChoiceOption(r.Id, ReasonLabel(r))).ToList();
        // With one active reason there is nothing to choose, since the reload has already selected
        // it; with none, Reason stays null.
        if (options.Count < 2) return;
        var vm = new ChoiceDialogViewModel(Loc.Get("Str_WriteOff_PickReason"), options, Reason?.Id);
        if (!await Dialogs.ShowCustomDrawerAsync(Loc.Get("Str_WriteOff_Reason"), vm, DrawerWidth.Standard)
            || vm.Result is not { } id) return;
        // The id came from this options list, so First always finds it.
        Reason = options.First(o => o.Id == id);
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(ReasonName));
    }

    /// <summary>Picks whom the losses went to — the house or a user of the organization;
    /// a pick fills the Beneficiary text and links the user, typing clears the link.</summary>
    [RelayCommand]
    private async Task PickPerson()
    {
        // Guid.Empty marks the house, which is stored as no linked user.
        var house = new ChoiceOption(Guid.Empty, Loc.Get("Str_WriteOff_TheHouse"));
        var users = (await _userRepo.GetAllAsync(Session.OrganizationId)).OrderBy(u => u.Name).ToList();
        var options = new List<ChoiceOption> { house };
        options.AddRange(users.Select(u => new ChoiceOption(u.Id, u.Name)));
        var vm = new ChoiceDialogViewModel(Loc.Get("Str_WriteOff_PickPerson"), options);
        if (!await Dialogs.ShowCustomDrawerAsync(Loc.Get("Str_WriteOff_Beneficiary"), vm, DrawerWidth.Standard)
            || vm.Result is not { } id) return;
        var chosen = options.First(o => o.Id == id);
        _beneficiaryUserId = id == Guid.Empty ? null : id;
        // _pickedName is set before Beneficiary so that OnBeneficiaryChanged sees the same name
        // and keeps the link just set.
        _pickedName = chosen.Label;
        Beneficiary = chosen.Label;
    }

    private Guid? _beneficiaryUserId;
    private string _pickedName = string.Empty;

    /// <summary>Retyping a picked name over it drops the link — the typed name is then the record.</summary>
    [ObservableProperty]
    private string _beneficiary = string.Empty;

    /// <summary>
    /// Runs on every change of Beneficiary. After a pick, the value equals _pickedName and the link
    /// stays; typing even one more character makes them differ, the link becomes null, and the
    /// typed text alone is recorded.
    /// </summary>
    partial void OnBeneficiaryChanged(string value)
    {
        if (_beneficiaryUserId is not null && _pickedName != value) _beneficiaryUserId = null;
        _pickedName = value;
    }

    /// <summary>Adds a reason to the catalogue.</summary>
    [RelayCommand]
    private async Task AddReason()
    {
        // Managing reasons needs the mode's own permission, and every admin command checks it
        // first.
        if (!CanWriteOff) return;
        var answer = await Dialogs.ShowSimpleNameDialogAsync(
            Loc.Get("Str_WriteOff_ReasonAdd"), Loc.Get("Str_WriteOff_ReasonName"));
        // A null answer means the dialog was dismissed.
        if (answer is null) return;
        await RunReasonAsync(() => _reasonService.AddAsync(Session.OrganizationId, answer.Name));
    }

    /// <summary>Renames a reason.</summary>
    [RelayCommand]
    private async Task RenameReason(ReasonRow? row)
    {
        // Rows that cannot be edited are ignored here, and in the toggle and delete commands too.
        if (row is null || !row.CanEdit || !CanWriteOff) return;
        var answer = await Dialogs.ShowSimpleNameDialogAsync(
            Loc.Get("Str_WriteOff_ReasonRename"), Loc.Get("Str_WriteOff_ReasonName"), row.Label);
        if (answer is null) return;
        await RunReasonAsync(() => _reasonService.RenameAsync(row.Id, answer.Name));
    }

    [RelayCommand]
    private async Task ToggleReason(ReasonRow? row)
    {
        if (row is null || !row.CanEdit || !CanWriteOff) return;
        // Flips the row's current state: an active reason becomes inactive and the reverse.
        await RunReasonAsync(() => _reasonService.SetActiveAsync(row.Id, !row.Active));
    }

    [RelayCommand]
    private async Task DeleteReason(ReasonRow? row)
    {
        if (row is null || !row.CanEdit || !CanWriteOff) return;
        // The delete needs an extra confirmation, shown as a danger action with the reason's label
        // in the question.
        if (!await Dialogs.ConfirmAsync(Title, string.Format(CultureInfo.CurrentCulture,
                Loc.Get("Str_WriteOff_ReasonDeleteAsk"), row.Label),
            Loc.Get("Str_Common_Delete"), destructive: true)) return;
        await RunReasonAsync(() => _reasonService.DeleteAsync(row.Id));
    }

    /// <summary>
    /// Only InvalidOperationException is caught and shown with its message; any other exception
    /// propagates to the caller. On success the message line is cleared and the reasons are
    /// reloaded, so the rows reflect the change and a deleted or deactivated chosen reason is
    /// replaced.
    /// </summary>
    private async Task RunReasonAsync(Func<Task> action)
    {
        try
        {
            await action();
            Say(null);
            await ReloadReasonsAsync();
        }
        catch (InvalidOperationException ex)
        {
            Say("Str_WriteOff_Failed", ex.Message);
        }
    }
}
