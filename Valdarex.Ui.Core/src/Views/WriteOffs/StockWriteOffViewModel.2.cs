/*
 * Drives the stock write-off screen: the user builds a cart of stock-tracked products, chooses a
 * place, a reason and optionally who received the goods, then confirms, which sends the lines to
 * StockWriteOffService. InitializeAsync must run before anything else: it loads active places,
 * reasons and recent documents, then sets _initialized, which search-as-you-type waits for. Every
 * cart change goes through NotifyCart, which refreshes the derived totals and re-evaluates whether
 * Confirm can run. Reason add, rename, toggle and delete all pass through RunReasonAsync, which
 * reloads the reason list afterwards. Status text comes from Say and Info, both of which end in
 * Report.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Auth.Abstractions;
using Valdarex.Auth.Entities;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.Inventory.Enums;
using Valdarex.POS.Abstractions;
using Valdarex.Sync;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using Valdarex.Ui.Core.Views.Common;
using Valdarex.Ui.Core.Views.Locations;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.WriteOffs;

/// <summary>Tira ustom aktera: nima chiqib ketdi va u <i>nega</i>.</summary>
/// <remarks>
/// Bu oqim hisobni o'zgartiradi, shuning uchun bunga <c>inventory.counts</c> emas,
/// <c>inventory.writeoff</c> ruxsati kerak.
/// </remarks>
public partial class StockWriteOffViewModel : ObservableObject
{
    private readonly IProductRepository _productRepo;
    private readonly ILocationRepository _locationRepo;
    private readonly IWriteOffReasonRepository _reasonRepo;
    private readonly IStockWriteOffRepository _writeOffRepo;
    private readonly IUserRepository _userRepo;
    private readonly ICurrentRegister _currentRegister;
    private readonly StockWriteOffService _service;
    private readonly WriteOffReasonService _reasonService;
    private readonly StockWriteOffPrinter _printer;
    private readonly IDialogService _dialogService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    /// <summary>
    /// When set, its LocationId is tried first when InitializeAsync chooses the default place.
    /// </summary>
    private readonly ViewingLocation? _viewing;
    /// <summary>
    /// Holds only active locations, so HasSeveralPlaces, Find and PickPlace never see inactive
    /// ones.
    /// </summary>
    private List<Location> _places = new();
    /// <summary>
    /// Holds inactive reasons as well; callers filter on Active wherever a reason can be chosen.
    /// </summary>
    private List<WriteOffReason> _reasons = new();
    /// <summary>
    /// Stays false until InitializeAsync finishes, and OnSearchTextChanged ignores typing until
    /// then.
    /// </summary>
    private bool _initialized;

    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _beneficiary = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private string _statusMessage = string.Empty;
    [ObservableProperty] private bool _statusIsError;
    [ObservableProperty] private bool _isBusy;

    /// <summary>
    /// Null means the beneficiary is free text or the house option. PickPerson sets it, and
    /// OnBeneficiaryChanged clears it when the text is edited afterwards.
    /// </summary>
    private Guid? _beneficiaryUserId;
    /// <summary>
    /// Last beneficiary text seen. OnBeneficiaryChanged compares against it to tell a pick apart
    /// from a manual edit.
    /// </summary>
    private string _pickedName = string.Empty;

    public ObservableCollection<WriteOffLineItem> Lines { get; }

    public ObservableCollection<Product> Matches { get; }

    public ObservableCollection<WriteOffRow> Recent { get; }

    /// <summary>Sozlamadagi sabablarning hammasi, tugatilganlari ham — tanlaganda ko'rinadi.</summary>
    public ObservableCollection<ReasonRow> ReasonRows { get; }

    /// <summary>Qayerdan ketdi (omborxona yoki do'kon). Qurilmaga biriktirilgani odatda.</summary>
    public ChoiceOption? Place { get; private set; }

    /// <summary>Nega ketdi.</summary>
    public ChoiceOption? Reason { get; private set; }

    /// <summary>
    /// Session permission check that gates Confirm, voucher cancelling and every reason edit.
    /// </summary>
    public bool CanWriteOff => _session.Can("inventory.writeoff");

    public bool HasSeveralPlaces => _places.Count > 1;

    public bool HasLines => Lines.Count > 0;

    public bool HasRecent => Recent.Count > 0;

    public string PlaceName => Place?.Label ?? string.Empty;

    public string ReasonName => Reason?.Label ?? string.Empty;

    /// <summary>
    /// Can be fractional, for example lines of 2 and 0.5 give 2.5.
    /// </summary>
    public decimal UnitCount => Lines.Sum(l => l.Quantity);

    /// <summary>
    /// Uses the singular format key when the cart has exactly one line. Placeholder 0 is the line
    /// count and placeholder 1 is the formatted unit total.
    /// </summary>
    public string SummaryText => string.Format(
        CultureInfo.CurrentCulture, _loc.Get(Lines.Count == 1 ? "Str_WriteOff_SummaryOne" : "Str_WriteOff_Summary"),
        Lines.Count, CatalogTextFormat.Quantity(UnitCount, CultureInfo.CurrentCulture));

    /// <summary>Standart sabab uchun tarjima; ustomning o'zi qo'shganiga — o'zi yozgan matn.</summary>
    public string ReasonLabel(WriteOffReason r)
        => r.SystemKey is null ? r.Name : _loc.Get("Str_WriteOff_Reason_" + r.SystemKey);

    /// <summary>
    /// Only stores the dependencies and creates empty collections; nothing is loaded until
    /// InitializeAsync.
    /// </summary>
    public StockWriteOffViewModel(
        IProductRepository productRepo,
        ILocationRepository locationRepo,
        IWriteOffReasonRepository reasonRepo,
        IStockWriteOffRepository writeOffRepo,
        IUserRepository userRepo,
        ICurrentRegister currentRegister,
        StockWriteOffService service,
        WriteOffReasonService reasonService,
        StockWriteOffPrinter printer,
        IDialogService dialogService,
        ISessionService session,
        ILocalizationService loc,
        ViewingLocation? viewing = null)
    {
        _productRepo = productRepo; _locationRepo = locationRepo; _reasonRepo = reasonRepo; _writeOffRepo = writeOffRepo; _userRepo = userRepo;
        _currentRegister = currentRegister; _service = service; _reasonService = reasonService; _printer = printer;
        _dialogService = dialogService; _session = session; _loc = loc; _viewing = viewing;
        Lines = new ObservableCollection<WriteOffLineItem>();
        Matches = new ObservableCollection<Product>();
        Recent = new ObservableCollection<WriteOffRow>();
        ReasonRows = new ObservableCollection<ReasonRow>();
    }

    // ── Yuklash ───────────────────────────────────────────────────

    public async Task InitializeAsync()
    {
        var orgId = _session.OrganizationId;
        var all = await _locationRepo.GetAllAsync(orgId);
        // Inactive locations are dropped here, so they can never become the chosen place.
        _places = all.Where(l => l.Active).ToList();

        // Qurilma raxsiz omborxonaga yoki olib tashlangan do'konga biriktirilgan bo'lsa, tilda ketmaydi.
        if (Place is null || _places.All(l => l.Id != Place.Id))
        {
            var register = await _currentRegister.GetAsync(orgId);
            // Uses the register's location unless it is missing or Guid.Empty, in which case the
            // organisation's default location id is used.
            var locationId = register?.LocationId is { } l && l != Guid.Empty ? l : DefaultLocation.IdFor(orgId);
            // Candidates are tried in order: the viewing location, the register or default
            // location, the first warehouse, then any active place. Find only matches active
            // places, so an inactive candidate falls through. The result is null when there are no
            // active places.
            var pick = Find(_viewing?.LocationId) ?? Find(locationId) ?? _places.FirstOrDefault(l => l.Kind == LocationKind.Warehouse) ?? _places.FirstOrDefault();
            Place = pick is null ? null : new ChoiceOption(pick.Id, pick.Name);
        }

        await ReloadReasonsAsync();
        await ReloadRecentAsync();
        // Place has a private setter with no notification of its own, so changes to it are
        // announced by hand.
        OnPropertyChanged(nameof(Place));
        OnPropertyChanged(nameof(PlaceName));
        OnPropertyChanged(nameof(HasSeveralPlaces));
        // Re-evaluates Confirm now that Place and Reason may have been set.
        NotifyCart();
        _initialized = true;
    }

    /// <summary>
    /// Returns null both for a null id and for an id that is not among the active places.
    /// </summary>
    private Location? Find(Guid? id)
    {
        if (id is null) return null;
        var wanted = id.GetValueOrDefault();
        return _places.FirstOrDefault(l => l.Id == wanted);
    }

    /// <summary>Ham sozlama oynasi uchun (tugatilganlari ham), ham tanlash uchun (faqat faol).</summary>
    private async Task ReloadReasonsAsync()
    {
        var all = await _reasonRepo.GetAllAsync(_session.OrganizationId);
        _reasons = all.ToList();

        // The list is rebuilt from scratch on each reload and includes inactive reasons with their
        // Active flag, for the settings view.
        ReasonRows.Clear();
        foreach (var r in _reasons)
            ReasonRows.Add(new ReasonRow(r.Id, ReasonLabel(r), r.IsSystem, r.Active));

        var active = _reasons.Where(r => r.Active).ToList();
        // Keeps the current reason if it is still active, otherwise takes the first active one.
        // With no active reasons, Reason becomes null and Confirm stays disabled.
        var pick = active.FirstOrDefault(r => r.Id == Reason?.Id) ?? active.FirstOrDefault();
        Reason = pick is null ? null : new ChoiceOption(pick.Id, ReasonLabel(pick));
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(ReasonName));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private async Task ReloadRecentAsync()
    {
        var orgId = _session.OrganizationId;
        // Asks the repository for the 15 most recent documents.
        var docs = await _writeOffRepo.GetRecentAsync(orgId, 15);
        // Deleted reasons are included so older documents still show their reason. A reason that
        // cannot be found at all is shown as "?".
        var reasons = (await _reasonRepo.GetAllIncludingDeletedAsync(orgId)).ToDictionary(r => r.Id);
        // All locations are used here, not just _places, so documents from deactivated places
        // still resolve to a name.
        var locations = (await _locationRepo.GetAllAsync(orgId)).ToDictionary(l => l.Id, l => l.Name);
        var culture = CultureInfo.CurrentCulture;

        Recent.Clear();
        // Each row shows the local creation time in the culture's short "g" format, the summed
        // line quantity, the total cost with two decimals and the cancelled flag.
        foreach (var d in docs)
            Recent.Add(new WriteOffRow(d.Id, d.Code, LocalDay.ToLocal(d.CreatedAt).ToString("g", culture),
                reasons.TryGetValue(d.ReasonId, out var r) ? ReasonLabel(r) : "?",
                locations.GetValueOrDefault(d.LocationId, "?"),
                d.Beneficiary ?? string.Empty,
                CatalogTextFormat.Quantity(d.Lines.Sum(l => l.Quantity), culture),
                d.TotalCost.ToString("N2", culture), d.IsCancelled));
        OnPropertyChanged(nameof(HasRecent));
    }

    // ── Bir qarorga tanlash ───────────────────────────────────────

    [RelayCommand]
    private async Task PickPlace()
    {
        // With fewer than two active places there is nothing to choose, so the place set by
        // InitializeAsync stays.
        if (_places.Count < 2)
        {
            return;
        }

        var options = _places.Select(l => new ChoiceOption(l.Id, l.Name)).ToList();
        var vm = new ChoiceDialogViewModel(_loc.Get("Str_WriteOff_PickPlace"), options, Place?.Id);
        // Nothing changes if the drawer is dismissed, returns no result, or returns the place
        // already chosen.
        if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_WriteOff_Place"), vm)
            || vm.Result is not { } id || id == Place?.Id)
        {
            return;
        }

        // The result is one of the offered ids, so First finds it.
        Place = options.First(o => o.Id == id);
        OnPropertyChanged(nameof(Place));
        OnPropertyChanged(nameof(PlaceName));
    }

    [RelayCommand]
    private async Task PickReason()
    {
        // Only active reasons are offered. With fewer than two there is no choice to make.
        var options = _reasons.Where(r => r.Active).Select(r => new ChoiceOption(r.Id, ReasonLabel(r))).ToList();
        if (options.Count < 2)
        {
            return;
        }

        var vm = new ChoiceDialogViewModel(_loc.Get("Str_WriteOff_PickReason"), options, Reason?.Id);
        if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_WriteOff_Reason"), vm)
            || vm.Result is not { } id)
        {
            return;
        }

        Reason = options.First(o => o.Id == id);
        OnPropertyChanged(nameof(Reason));
        OnPropertyChanged(nameof(ReasonName));
    }

    /// <summary>
    /// Do'kon xodimining o'zi emas, <em>kim oldi</em> — ro'yxatdan tanlanadi.
    /// <para><see cref="Guid.Empty"/> — tanlov <i>«Uyga»</i>.</para>
    /// </summary>
    [RelayCommand]
    private async Task PickPerson()
    {
        // The house entry uses Guid.Empty and is listed first, followed by active users sorted by
        // name.
        var house = new ChoiceOption(Guid.Empty, _loc.Get("Str_WriteOff_TheHouse"));
        var users = (await _userRepo.GetAllAsync(_session.OrganizationId, incInactive: false)).OrderBy(u => u.Name).ToList();
        var options = new List<ChoiceOption> { house };
        options.AddRange(users.Select(u => new ChoiceOption(u.Id, u.Name)));

        var vm = new ChoiceDialogViewModel(_loc.Get("Str_WriteOff_PickPerson"), options, null);
        if (!await _dialogService.ShowCustomDrawerAsync(_loc.Get("Str_WriteOff_Beneficiary"), vm)
            || vm.Result is not { } id)
        {
            return;
        }

        var option = options.First(o => o.Id == id);
        // Choosing the house stores no user id, but its label is still kept as the beneficiary
        // text.
        _beneficiaryUserId = id == Guid.Empty ? null : id;
        // _pickedName is set before Beneficiary so that OnBeneficiaryChanged sees matching text
        // and keeps the user id.
        _pickedName = option.Label;
        Beneficiary = option.Label;
    }

    /// <summary>
    /// Editing the text after a pick drops the user link, for example picking a user and then
    /// adding a letter leaves only free text. In every case the new text becomes the value to
    /// compare against next time.
    /// </summary>
    partial void OnBeneficiaryChanged(string value)
    {
        if (_beneficiaryUserId is not null && _pickedName != value)
        {
            _beneficiaryUserId = null;
        }
        _pickedName = value;
    }

    // ── Savat ─────────────────────────────────────────────────────

    partial void OnSearchTextChanged(string value)
    {
        if (_initialized)
        {
            // Runs without awaiting. Stale results are thrown away inside LoadMatchesAsync.
            _ = LoadMatchesAsync(value);
        }
    }

    private async Task LoadMatchesAsync(string query)
    {
        var text = query.Trim();
        // A query shorter than two characters after trimming clears the suggestions instead of
        // searching.
        if (text.Length < 2)
        {
            Matches.Clear();
            return;
        }

        // At most eight suggestions are returned, and only for products that track stock.
        var found = (await _productRepo.SearchAsync(_session.OrganizationId, text)).Where(p => p.TracksStock).Take(8).ToList();
        // If the search box changed during the await, this result belongs to an older query and is
        // dropped, so a slow reply cannot overwrite newer suggestions.
        if (!string.Equals(text, SearchText.Trim(), StringComparison.Ordinal))
        {
            return;
        }

        Matches.Clear();
        foreach (var p in found)
            Matches.Add(p);
    }

    [RelayCommand]
    private async Task SubmitSearch()
    {
        // Submitting treats the trimmed search text as a code. Empty text does nothing.
        var code = SearchText.Trim();
        if (code.Length > 0)
        {
            await AddByCodeAsync(code);
        }
    }

    [RelayCommand]
    private async Task Scan()
    {
        var code = await _dialogService.ShowBarcodeScanDialogAsync();
        if (!string.IsNullOrWhiteSpace(code))
        {
            await AddByCodeAsync(code.Trim());
        }
    }

    private async Task AddByCodeAsync(string code)
    {
        var orgId = _session.OrganizationId;
        // An exact barcode match is tried first. A text search is accepted only when it gives
        // exactly one stock-tracked hit; Take(2) is enough to tell one hit from several.
        var product = await _productRepo.GetByBarcodeAsync(orgId, code);
        if (product is null)
        {
            var hits = (await _productRepo.SearchAsync(orgId, code)).Where(p => p.TracksStock).Take(2).ToList();
            if (hits.Count == 1)
            {
                product = hits[0];
            }
        }

        // Also rejects a product found by barcode when it does not track stock.
        if (product is not { TracksStock: true })
        {
            Say("Str_WriteOff_CodeNotFound", code);
            return;
        }

        AddOne(product);
        // Clearing the text also starts LoadMatchesAsync with an empty query once initialised,
        // which clears the suggestions.
        SearchText = string.Empty;
        Matches.Clear();
    }

    [RelayCommand]
    private void Add(Product? product)
    {
        if (product is null)
        {
            return;
        }
        AddOne(product);
        SearchText = string.Empty;
        Matches.Clear();
    }

    private void AddOne(Product product)
    {
        // Clears any earlier status message before the cart changes.
        Say(null);
        // Adding a product already in the cart raises its quantity by one instead of adding a
        // second line. New lines go to the top.
        var existing = Lines.FirstOrDefault(l => l.Product.Id == product.Id);
        if (existing is null)
        {
            Lines.Insert(0, new WriteOffLineItem(product, 1));
        }
        else
        {
            existing.Quantity += 1;
        }
        NotifyCart();
    }

    [RelayCommand]
    private void Increase(WriteOffLineItem? line)
    {
        if (line is null)
        {
            return;
        }

        line.Quantity += 1;
        NotifyCart();
    }

    [RelayCommand]
    private void Decrease(WriteOffLineItem? line)
    {
        if (line is null)
        {
            return;
        }

        // A quantity of 1 or less leads to removal rather than going down to zero or below. For
        // example 1.5 becomes 0.5, and 0.5 is then removed.
        if (line.Quantity > 1)
        {
            line.Quantity -= 1;
        }
        else
        {
            Lines.Remove(line);
        }
        NotifyCart();
    }

    [RelayCommand]
    private void SetQuantity(QuantityChange? change)
    {
        // Ignores changes aimed at a line that is no longer in the cart.
        if (change?.Target is not WriteOffLineItem line || !Lines.Contains(line))
        {
            return;
        }

        Say(null);
        // Entering zero or a negative number removes the line.
        if (change.Quantity <= 0)
        {
            Lines.Remove(line);
            NotifyCart();
            return;
        }

        // QuantityRules.Check tests the number against the product's unit of measure. NotWhole
        // gets its own message; every other failure is reported as too precise.
        var check = Valdarex.Catalog.QuantityRules.Check(change.Quantity, line.Product.UnitOfMeasure);
        if (check != Valdarex.Catalog.QuantityCheck.Ok)
        {
            Say(check == Valdarex.Catalog.QuantityCheck.NotWhole
                ? "Str_Common_QuantityMustBeWhole" : "Str_Common_QuantityTooPrecise");
            line.Refresh(); // matn avvalgi songa qaytadi
            return;
        }

        line.Quantity = change.Quantity;
        NotifyCart();
    }

    [RelayCommand]
    private void Remove(WriteOffLineItem? line)
    {
        if (line is null)
        {
            return;
        }

        Lines.Remove(line);
        NotifyCart();
    }

    [RelayCommand]
    private async Task Discard()
    {
        // Asks for confirmation only when there is something to lose. An empty cart resets at
        // once.
        if (HasLines && !await _dialogService.ConfirmAsync(
                _loc.Get("Str_WriteOff_Title"), _loc.Get("Str_WriteOff_DiscardAsk"),
                _loc.Get("Str_WriteOff_Discard"), destructive: false))
        {
            return;
        }

        Reset();
    }

    /// <summary>
    /// Clears the cart, note, beneficiary and status, but keeps Place and Reason for the next
    /// write-off.
    /// </summary>
    private void Reset()
    {
        Lines.Clear();
        Note = string.Empty;
        Beneficiary = string.Empty;
        _beneficiaryUserId = null;
        Say(null);
        NotifyCart();
    }

    /// <summary>
    /// Lines changing does not raise these computed properties, so every cart change must call
    /// this.
    /// </summary>
    private void NotifyCart()
    {
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(UnitCount));
        OnPropertyChanged(nameof(SummaryText));
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// IsBusy is part of CanConfirm, so a change must re-check whether Confirm can run.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        ConfirmCommand.NotifyCanExecuteChanged();
    }

    private bool CanConfirm() => CanWriteOff && HasLines && Place is not null && Reason is not null && !IsBusy;

    [RelayCommand(CanExecute = nameof(CanConfirm))]
    private async Task Confirm()
    {
        // Checks for nulls again before the values are used in the call below.
        if (Place is null || Reason is null)
        {
            return;
        }

        // Disables Confirm while the call is running. The finally block always clears the flag.
        IsBusy = true;
        try
        {
            // Sends both the chosen user id, which may be null, and the beneficiary text, together
            // with the note and the acting user.
            var doc = await _service.WriteOffAsync(
                _session.OrganizationId, Place.Id, Reason.Id,
                Lines.Select(l => new WriteOffRequestLine(l.Product.Id, l.Quantity)).ToList(),
                _session.UserId, _beneficiaryUserId, Beneficiary, Note);

            // The cart is reset only after a successful write-off; after a failure it stays so the
            // user can try again.
            Reset();
            await ReloadRecentAsync();
            Info("Str_WriteOff_Done", doc.Code, doc.TotalCost.ToString("N2", CultureInfo.CurrentCulture));

            if (await _dialogService.ConfirmAsync(
                    _loc.Get("Str_WriteOff_Title"), _loc.Get("Str_WriteOff_PrintAsk"),
                    _loc.Get("Str_Common_Print"), destructive: false))
            {
                await _printer.PrintAsync(doc.Id);
            }
        }
        catch (InvalidOperationException ex)
        {
            // Only InvalidOperationException is shown as an alert. Other exceptions propagate
            // after IsBusy is cleared.
            await _dialogService.AlertAsync(_loc.Get("Str_WriteOff_Title"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_WriteOff_Failed"), ex.Message),
                _loc.Get("Str_Common_Understood"));
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ── So'nggi tirishlar ─────────────────────────────────────────

    [RelayCommand]
    private async Task CancelVoucher(WriteOffRow? row)
    {
        // Does nothing for rows already cancelled or when the user lacks write-off permission.
        if (row is null || !CanWriteOff || row.IsCancelled)
        {
            return;
        }

        var confirmed = await _dialogService.ConfirmAsync(
            _loc.Get("Str_WriteOff_Title"),
            string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_WriteOff_CancelAsk"), row.Code),
            _loc.Get("Str_WriteOff_CancelDo"), destructive: true);
        if (!confirmed)
        {
            return;
        }

        try
        {
            await _service.CancelAsync(_session.OrganizationId, row.Id, _session.UserId);
            // Reloads the list so the row shows as cancelled.
            await ReloadRecentAsync();
            Info("Str_WriteOff_Cancelled", row.Code);
        }
        catch (InvalidOperationException ex)
        {
            await _dialogService.AlertAsync(_loc.Get("Str_WriteOff_Title"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_WriteOff_Failed"), ex.Message),
                _loc.Get("Str_Common_Understood"));
        }
    }

    [RelayCommand]
    private async Task PrintVoucher(WriteOffRow? row)
    {
        if (row is not null)
        {
            await _printer.PrintAsync(row.Id);
        }
    }

    // ── Sabablar (qo'shish / tahrirlash) ──────────────────────────

    /// <summary>Sabab standart ro'yxatimizda yo'q bo'lsa — shu yerning o'zida.</summary>
    [RelayCommand]
    private async Task AddReason()
    {
        if (!CanWriteOff)
        {
            return;
        }
        // A null answer means the name dialog was dismissed.
        if (await _dialogService.ShowSimpleNameDialogAsync(_loc.Get("Str_WriteOff_ReasonAdd"), _loc.Get("Str_WriteOff_ReasonName")) is not { } answer)
        {
            return;
        }
        await RunReasonAsync(() => _reasonService.AddAsync(_session.OrganizationId, answer.Name));
    }

    [RelayCommand]
    private async Task RenameReason(ReasonRow? row)
    {
        // Rows whose CanEdit is false are left unchanged, as they are in ToggleReason and
        // DeleteReason.
        if (row is not { CanEdit: true } || !CanWriteOff)
        {
            return;
        }
        if (await _dialogService.ShowSimpleNameDialogAsync(
                _loc.Get("Str_WriteOff_ReasonRename"), _loc.Get("Str_WriteOff_ReasonName"), initial: row.Label) is not { } answer)
        {
            return;
        }
        await RunReasonAsync(() => _reasonService.RenameAsync(row.Id, answer.Name));
    }

    [RelayCommand]
    private async Task ToggleReason(ReasonRow? row)
    {
        if (row is not { CanEdit: true } || !CanWriteOff)
        {
            return;
        }
        // Flips the row's current Active flag.
        await RunReasonAsync(() => _reasonService.SetActiveAsync(row.Id, !row.Active));
    }

    [RelayCommand]
    private async Task DeleteReason(ReasonRow? row)
    {
        if (row is not { CanEdit: true } || !CanWriteOff)
        {
            return;
        }
        if (!await _dialogService.ConfirmAsync(
                _loc.Get("Str_WriteOff_Title"),
                string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_WriteOff_ReasonDeleteAsk"), row.Label),
                _loc.Get("Str_Common_Delete"), destructive: true))
        {
            return;
        }
        await RunReasonAsync(() => _reasonService.DeleteAsync(row.Id));
    }

    /// <summary>
    /// Errors go to the status line rather than an alert, unlike Confirm. On success the reasons
    /// are reloaded, so the selected Reason moves to the first active one if the current one was
    /// deactivated or deleted.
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

    // ── Xabar ─────────────────────────────────────────────────────

    private void Say(string? key, params string[] args) => Report(key, true, args);

    private void Info(string? key, params string[] args) => Report(key, false, args);

    /// <summary>
    /// StatusIsError is true only for Say with a key; Info and a null key both clear it. A null key
    /// also empties the message, and args are formatted with the current culture.
    /// </summary>
    private void Report(string? key, bool error, string[] args)
    {
        StatusIsError = key is not null && error;
        StatusMessage = key is null
            ? string.Empty
            : args.Length != 0
                ? string.Format(CultureInfo.CurrentCulture, _loc.Get(key), args)
                : _loc.Get(key);
    }
}
