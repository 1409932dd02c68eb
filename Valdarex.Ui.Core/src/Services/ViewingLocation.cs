using System.Collections.ObjectModel;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Catalog.Enums;
using Valdarex.Inventory;
using Valdarex.Inventory.Abstractions;
using Valdarex.Inventory.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Entities;
using Valdarex.Ui.Core.Localization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;

namespace Valdarex.Ui.Core.Services;

/// <summary>One chain's reads and the write of the remembered place, each in a scope of
/// its own. Reads the own place via <see cref="ICurrentRegister"/>; a register placed on
/// no location still refers to the chain's default one.</summary>
public sealed class ScopedViewingLocationSource(
    Microsoft.Extensions.DependencyInjection.IServiceScopeFactory scopes,
    ISessionService session) : IViewingLocationSource
{
    // Named and not per screen: every screen of the chain remembers the same place.
    private const string Group = "app";
    private string Name => $"viewing_location_{session.UserId:N}";

    /// <inheritdoc />
    public async Task<ViewingPlaces> ReadAsync(CancellationToken ct = default)
    {
        using var scope = scopes.CreateScopeWithSession(session);
        IServiceProvider sp = scope.ServiceProvider;
        Guid orgId = session.OrganizationId;

        var locations = await sp.GetRequiredService<ILocationRepository>().GetAllAsync(orgId, ct);
        List<Location> places = locations.Where(l => l.Active).ToList();

        CashRegister? own = await sp.GetRequiredService<ICurrentRegister>().GetAsync(orgId, ct);
        Guid? ownLocation = own is null
            ? null
            : own.LocationId == Guid.Empty ? DefaultLocation.IdFor(orgId) : own.LocationId;

        // The remembered place is this USER's on this DEVICE — two users of one PC do not
        // share it. "Everywhere" is an empty payload, remembered like a place; the lookup
        // below tells a remembered answer from one that was never given.
        Setting? setting = await sp.GetRequiredService<ISettingsRepository>().GetAsync(
            orgId, Group, Name, SettingScope.Device, session.DeviceId, ct);
        Guid? saved = Guid.TryParse(setting?.Payload, out Guid value) ? value : null;
        return new ViewingPlaces(places, ownLocation, saved, setting is not null);
    }

    /// <inheritdoc />
    public async Task SaveAsync(Guid? locationId, CancellationToken ct = default)
    {
        using var scope = scopes.CreateScopeWithSession(session);
        await scope.ServiceProvider.GetRequiredService<ISettingsRepository>().SaveAsync(new Setting
        {
            OrganizationId = session.OrganizationId,
            Group = Group,
            Name = Name,
            Scope = SettingScope.Device,
            ScopeId = session.DeviceId,
            Payload = locationId?.ToString() ?? string.Empty,
        }, ct);
    }
}

/// <summary>
/// Which place a multi-location chain's screen is looking at.
///
/// The place is a FILTER over the chain, never its scope. Hence one snapshot of the
/// chain's places ([ILocationRepository.GetAllAsync]) and the filter applied by each
/// screen afterwards.
///
/// Every path remembers the same per-user setting (`viewing_location_<userId>`,
/// Terminal scope): two users of one PC do not share it. When nothing was
/// remembered, the device's own place wins where it exists.
/// </summary>
public sealed class ViewingLocation : ObservableObject
{
    private readonly IViewingLocationSource _source;
    private readonly ISessionService _session;
    private readonly ILocalizationService _loc;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly List<WeakReference<Action>> _listeners = [];

    private bool _loading;
    private bool _hasSeveral;
    private Guid? _forced;
    private string? _forcedLabel;
    // The name of this device's own place, independent of the filter.
    private string _ownLabel = string.Empty;
    private bool _onPos;
    private LocationFilterOption? _selected;

    public ViewingLocation(IViewingLocationSource source, ISessionService session, ILocalizationService loc)
    {
        _source = source;
        _session = session;
        _loc = loc;
        Options = [];
    }

    /// <summary>The chain's places plus "everywhere"; empty until the first load.</summary>
    public ObservableCollection<LocationFilterOption> Options { get; }

    /// <summary>Whether there is anywhere to pick. False for a ONE-place chain — and for
    /// any USER who is not allowed to watch beyond their own place: neither has a choice
    /// to make or to waste a row on.</summary>
    public bool IsVisible { get; private set; }

    /// <summary>The place the screen reports for; `null` = everywhere. When a user is
    /// pinned to their own place it is THAT place.</summary>
    public Guid? LocationId => _forced ?? Selected?.LocationId;

    /// <summary>The place the screen reports for, named as the user sees it —
    /// empty where there is no place to pick.</summary>
    public string Label => !_hasSeveral ? string.Empty : _forcedLabel ?? Selected?.Label ?? string.Empty;

    /// <summary>Whether the view is embedded in the POS — IT then owns the whole bar
    /// (picker + fixed label), so nothing is rendered twice. Standalone screens keep
    /// the picker and have nothing fixed.</summary>
    public bool OnPos
    {
        get => _onPos;
        set
        {
            if (_onPos == value) return;
            _onPos = value;
            RaiseBar();
        }
    }

    /// <summary>The picker's row — only when there is a choice, and only standalone.</summary>
    public bool ShowPicker => IsVisible && !_onPos;

    /// <summary>The POS's always-on line — the machine's own place, on a chain.</summary>
    public bool ShowFixed => _onPos && _hasSeveral && _ownLabel.Length > 0;

    /// <summary>The machine's own place's name; empty where there is no place to name.</summary>
    public string FixedLabel => _ownLabel;

    /// <summary>The entry picked; `null` while there is no choice to make.
    /// Persisting fires and forgets — a failed write is traced and loses nothing but the
    /// remembered place.</summary>
    public LocationFilterOption? Selected
    {
        get => _selected;
        set
        {
            // Nothing may empty it while there is a choice: every reader treats "no
            // selection" as "everywhere".
            if (value is null && IsVisible && !_loading)
            {
                OnPropertyChanged();
                return;
            }
            if (Equals(_selected, value)) return;
            _selected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(LocationId));
            if (_loading) return;

            _ = PersistAsync(value?.LocationId);
            Announce();
        }
    }

    /// <summary>Raised when the user picks another place, or a load changes it.</summary>
    public event Action? Changed;

    /// <summary>Subscribes a screen, under a weak reference — a strong one would pin the
    /// screen for the lifetime of this service. A dead handler is pruned at the next
    /// subscription.</summary>
    public void Subscribe(Action handler)
    {
        lock (_listeners)
        {
            _listeners.RemoveAll(w => !w.TryGetTarget(out var a) || a == handler);
            _listeners.Add(new WeakReference<Action>(handler));
        }
    }

    /// <summary>Unsubscribes a screen that departs while it is still alive.</summary>
    public void Unsubscribe(Action handler)
    {
        lock (_listeners) _listeners.RemoveAll(w => !w.TryGetTarget(out var a) || a == handler);
    }

    private void Announce()
    {
        Changed?.Invoke();
        List<Action> live;
        lock (_listeners) live = _listeners.Select(w => w.TryGetTarget(out var a) ? a : null).OfType<Action>().ToList();
        foreach (var a in live) a();
    }

    private async Task PersistAsync(Guid? id)
    {
        try { await _source.SaveAsync(id); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        { System.Diagnostics.Trace.TraceError(ex.ToString()); }
    }

    private void RaiseBar()
    {
        OnPropertyChanged(nameof(ShowPicker));
        OnPropertyChanged(nameof(ShowFixed));
        OnPropertyChanged(nameof(FixedLabel));
    }

    /// <summary>Drops the selection. User log-out calls this: the selection lives on a
    /// long-lived service while the setting is per USER — without this, the next user
    /// would start from whatever the last one picked.</summary>
    public void Forget() => _selected = null;

    /// <summary>
    /// Fills the chain's places and restores the place to look at: the current choice
    /// if it still exists, else the one this user remembered (`viewing_location_<userId>`),
    /// else the device's own place, else everywhere.
    /// Serialized because loads can overlap, and both would rebuild the list.
    ///
    /// Announces when a load changed the place of a visible picker, so the views
    /// reporting under the filter are asked again.
    /// </summary>
    public async Task LoadAsync(CancellationToken ct = default)
    {
        bool changed = false;
        await _gate.WaitAsync(ct);
        try
        {
            // Before the login there is no user whose place could be read.
            if (!_session.IsAuthenticated) return;

            ViewingPlaces read = await _source.ReadAsync(ct);
            changed = Apply(read);
        }
        finally { _gate.Release(); }

        if (changed) Announce();
    }

    private bool Apply(ViewingPlaces data)
    {
        IReadOnlyList<Location> all = data.Places;

        _hasSeveral = all.Count > 1;
        _forced = null;
        _forcedLabel = null;
        _ownLabel = all.FirstOrDefault(l => l.Id == data.OwnLocation)?.Name ?? string.Empty;
        bool hadSelection = Selected is not null;
        Guid? previous = Selected?.LocationId;
        bool wasVisible = IsVisible;

        bool restored = false;
        _loading = true;
        try
        {
            // Without `reports.view` or `inventory.view` nobody has anything to choose.
            if (!_hasSeveral || !(_session.Can("reports.view") || _session.Can("inventory.view")))
            {
                if (_hasSeveral)
                {
                    // On a chain, pin the machine's own place and never restore a
                    // remembered one over it.
                    _forced = data.OwnLocation;
                    _forcedLabel = _ownLabel.Length > 0 ? _ownLabel : _loc.Get("Str_Reports_AllLocations");
                }
                if (Options.Count > 0) Options.Clear();
                IsVisible = false;
                _selected = null;   // a fixed place needs no remembered choice
                return false;
            }

            List<LocationFilterOption> fresh =
            [
                new LocationFilterOption(null, _loc.Get("Str_Reports_AllLocations")),
                .. all.Select(l => new LocationFilterOption(l.Id, l.Name)),
            ];
            if (!Options.SequenceEqual(fresh))
            {
                Options.Clear();
                foreach (var o in fresh) Options.Add(o);
            }

            // The current choice first, then where this user last looked — "everywhere"
            // counts as a place too. A place that is gone resolves nowhere: then the
            // machine's own place wins, and everywhere only when there is none.
            LocationFilterOption? pick = null;
            if (hadSelection) pick = Options.FirstOrDefault(o => EqualityComparer<Guid?>.Default.Equals(o.LocationId, previous));
            if (pick is null && data.HasSaved)
                pick = Options.FirstOrDefault(o => EqualityComparer<Guid?>.Default.Equals(o.LocationId, data.Saved));
            pick ??= Options.FirstOrDefault(o => o.LocationId == data.OwnLocation) ?? Options[0];

            // Setting the same entry again is a no-op, so the screens are asked once —
            // not once here and once more for the announcement.
            if (!ReferenceEquals(_selected, pick))
            {
                bool placeChanged = hadSelection
                    ? previous != pick.LocationId
                    : true;     // e.g. first time this screen's filter is loaded
                _selected = pick;
                OnPropertyChanged(nameof(Selected));
                restored = placeChanged && wasVisible;
            }

            IsVisible = true;
        }
        finally
        {
            _loading = false;
            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(Label));
            OnPropertyChanged(nameof(LocationId));
            RaiseBar();
        }
        return restored;
    }
}
