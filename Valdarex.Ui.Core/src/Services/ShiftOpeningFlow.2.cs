using Valdarex.Catalog.Abstractions;
using Valdarex.POS.Abstractions;
using Valdarex.Ui.Core.Localization;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// The outcome of opening a shift, and what the shell should say when no
/// shift was opened.
/// </summary>
/// <param name="Opened">A shift was opened.</param>
/// <param name="Error">
/// Empty when <paramref name="Opened"/>; otherwise why no register could be
/// attached, or the domain's own refusal.
/// </param>
public sealed record ShiftOpeningResult(bool Opened, string Error)
{
    /// <summary>Nothing was opened and there is nothing wrong, either — the user walked away.</summary>
    public static ShiftOpeningResult Cancelled { get; } = new(false, string.Empty);
}

/// <summary>
/// Opening a shift, as the till owner asks — and the only thing allowed to
/// pick WHICH register that concerns.
///
/// <para>
/// A host with a register assigned opens its shift on it. Only when the host
/// has NONE is there a choice to make, and only then does
/// <see cref="ICurrentRegister.GetChoicesAsync"/> get asked.
/// </para>
/// </summary>
/// <remarks>
/// The currency list is read once: a host with no register gets the register
/// picker and the drawer count as ONE sheet
/// (<see cref="IDialogService.ShowOpenShiftWithRegisterDialogAsync"/>).
/// </remarks>
public sealed class ShiftOpeningFlow
{
    private readonly ICurrencyRepository _currencyRepo;
    private readonly ICurrentRegister _currentRegister;
    private readonly IDialogService _dialogService;
    private readonly IShiftService _shiftService;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;

    /// <summary>Wires the flow to its collaborators.</summary>
    public ShiftOpeningFlow(
        ICurrencyRepository currencyRepo,
        ICurrentRegister currentRegister,
        IDialogService dialogService,
        IShiftService shiftService,
        ISessionService session,
        ILocalizationService loc)
    {
        _currencyRepo    = currencyRepo;
        _currentRegister = currentRegister;
        _dialogService   = dialogService;
        _shiftService    = shiftService;
        _session         = session;
        _loc             = loc;
    }

    /// <summary>
    /// Asks for the opening count and opens — against the host's assigned
    /// register, otherwise against the one chosen in the picker — or returns
    /// at once when no register is available. A
    /// <c>InvalidOperationException</c> from <see cref="IShiftService.OpenAsync"/>
    /// comes back as <see cref="ShiftOpeningResult.Error"/>, not as a throw.
    /// </summary>
    public async Task<ShiftOpeningResult> RunAsync()
    {
        var orgId   = _session.OrganizationId;
        var cts     = await _currencyRepo.GetAllAsync(orgId);
        var current = await _currentRegister.GetAsync(orgId);

        // Only a host with nothing assigned gets anywhere near the list.
        var choices = current is null
            ? await _currentRegister.GetChoicesAsync(orgId)
            : Array.Empty<Valdarex.POS.Entities.CashRegister>();

        if (current is null && choices.Count == 0)
            return new ShiftOpeningResult(false, _loc.Get("Str_Shift_NoRegister"));

        IReadOnlyList<Valdarex.POS.Entities.ShiftCashCount>? counts;
        Guid registerId;

        if (current is not null)
        {
            var openCounts = await _dialogService.ShowOpenShiftDialogAsync(cts);
            if (openCounts is null) return ShiftOpeningResult.Cancelled;
            counts = openCounts;
            registerId = current.Id;
        }
        else
        {
            var opening = await _dialogService.ShowOpenShiftWithRegisterDialogAsync(cts, choices);
            if (opening is null) return ShiftOpeningResult.Cancelled;
            counts = opening.Counts;

            var chosen = opening.RegisterId is { } id
                ? choices.FirstOrDefault(c => c.Id == id)
                : null;

            // Nothing picked: fall back to the free choice, else the first.
            chosen ??= await _currentRegister.GetFreeChoiceAsync(orgId) ?? choices[0];
            registerId = chosen.Id;
        }

        try
        {
            await _shiftService.OpenAsync(orgId, registerId, _session.UserId, counts);

            // Only on success: a failed attempt must not change anything.
            if (current is null) _currentRegister.Assign(registerId);

            return new ShiftOpeningResult(true, string.Empty);
        }
        catch (InvalidOperationException ex)
        {
            return new ShiftOpeningResult(false, ex.Message);
        }
    }
}
