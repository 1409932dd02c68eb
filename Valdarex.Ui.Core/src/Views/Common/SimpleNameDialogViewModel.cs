/*
 * Collects a required name and, optionally, a second text value. Initialize sets labels and
 * starting values and records a snapshot that HasUnsavedChanges compares with the current fields.
 * Confirm rejects a blank name with a localized error; otherwise it stores the trimmed values in
 * Result and raises RequestClose(true), while Cancel raises RequestClose(false) without touching
 * Result.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;

namespace Valdarex.Ui.Core.Views.Common;

/// <summary>Carries the input values captured from <see cref="SimpleNameDialogViewModel"/>.</summary>
public record SimpleNameResult(string Name, string? Secondary);

/// <summary>Dialog for single-field or name-plus-secondary-field string inputs.</summary>
public partial class SimpleNameDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _nameLabel;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private bool _hasSecondary;

    [ObservableProperty]
    private string _secondaryLabel;

    [ObservableProperty]
    private string _secondary;

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    public event Action<bool>? RequestClose;

    private (string Name, string? Secondary)? _snapshot;

    public SimpleNameDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _nameLabel      = string.Empty;
        _name           = string.Empty;
        _secondaryLabel = string.Empty;
        _secondary      = string.Empty;
        _errorMessage   = string.Empty;
    }

    public SimpleNameResult? Result { get; private set; }

    /// <summary>
    /// Loads the dialog with field labels and optional pre-populated values.
    /// Set <paramref name="secondaryLabel"/> to <see langword="null"/> to hide the
    /// secondary field (single-field mode).
    /// </summary>
    public void Initialize(
        string  nameLabel,
        string  existingName,
        string? secondaryLabel    = null,
        string? existingSecondary = null)
    {
        NameLabel      = nameLabel;
        Name           = existingName ?? string.Empty;
        HasSecondary   = secondaryLabel != null;
        SecondaryLabel = secondaryLabel ?? string.Empty;
        Secondary      = existingSecondary ?? string.Empty;
        // The snapshot is taken after the fields are set, so a freshly initialized dialog reports
        // no unsaved changes; before Initialize runs, the snapshot is null and HasUnsavedChanges
        // is false.
        _snapshot      = CurrentSnapshot();
    }

    private (string, string?) CurrentSnapshot()
        => (Name, Secondary);

    /// <summary>
    /// Tuple equality compares both strings exactly, so a name loaded as "A" and edited to "A "
    /// counts as a change even though Confirm would trim it back.
    /// </summary>
    public bool HasUnsavedChanges
        => _snapshot.HasValue && !_snapshot.Value.Equals(CurrentSnapshot());

    [RelayCommand]
    private void Confirm()
    {
        // A name made only of spaces is also rejected, and the dialog stays open because
        // RequestClose is not raised.
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_Common_NameRequired");
            HasError     = true;
            return;
        }

        // In single-field mode Secondary comes back as null even if text was loaded into it, so
        // callers can tell the two modes apart.
        Result = new SimpleNameResult(Name.Trim(), HasSecondary ? Secondary.Trim() : null);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
}
