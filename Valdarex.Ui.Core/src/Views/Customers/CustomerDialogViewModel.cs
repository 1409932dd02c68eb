using System.CodeDom.Compiler;
using Valdarex.Catalog.Entities;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Valdarex.Ui.Core.Views.Customers;

/// <summary>
/// Schema de formulario del diálogo de cliente — alta y edición.
/// Nombre obligatorio; contacto, notas y activo opcionales. Al confirmar emite un <see cref="CustomerDraft"/>
/// (<see cref="Result"/>); el host decide qué llamada de dominio (Create/Update) ejecutar.
/// </summary>
public partial class CustomerDialogViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;

    [ObservableProperty]
    private string _name;  // obligatorio

    [ObservableProperty]
    private string _phone;

    [ObservableProperty]
    private string _email;

    [ObservableProperty]
    private string _notes;

    [ObservableProperty]
    private bool _active;  // el cliente nuevo nace activo

    [ObservableProperty]
    private string _errorMessage;

    [ObservableProperty]
    private bool _hasError;

    private Customer? _editing;  // null = cliente nuevo
    private (string, string, string, string, bool)? _snapshot;

    public CustomerDialogViewModel(ILocalizationService loc)
    {
        _loc = loc;
        _name = string.Empty;
        _phone = string.Empty;
        _email = string.Empty;
        _notes = string.Empty;
        _active = true;
        _errorMessage = string.Empty;
    }

    /// <summary>
    /// El diálogo se cierra solo (el host lo retira del stage): true = confirmado, false = cancelado.
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// True si el diálogo edita un cliente existente.
    /// </summary>
    public bool IsEditing => _editing is not null;

    /// <summary>Resultado del diálogo — solo válido si el cierre indicó confirmación.</summary>
    public CustomerDraft Result { get; private set; } = null!;

    /// <summary>Inicializa el formulario: null = alta de cliente nuevo; un cliente = edición de sus datos.</summary>
    public void Initialize(Customer? existing)
    {
        _editing = existing;
        if (existing is not null)
        {
            Name   = existing.Name;
            Phone  = existing.Phone ?? string.Empty;
            Email  = existing.Email ?? string.Empty;
            Notes  = existing.Notes ?? string.Empty;
            Active = existing.Active;
        }

        _snapshot = CurrentSnapshot();
    }

    private (string, string, string, string, bool) CurrentSnapshot()
        => (Name, Phone, Email, Notes, Active);

    /// <summary>
    /// True si el usuario modificó algún campo desde el pintado inicial (tupla de estado).
    /// </summary>
    public bool HasUnsavedChanges => _snapshot is { } s && s != CurrentSnapshot();

    [RelayCommand]
    private void Confirm()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorMessage = _loc.Get("Str_Customers_NameRequired");
            HasError = true;
            return;
        }

        Result = new CustomerDraft(
            Name.Trim(),
            Blank(Phone),
            Blank(Email),
            Blank(Notes),
            Active);
        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}

/// <summary>Datos capturados por el diálogo de cliente — el host los traduce a la llamada de dominio.</summary>
public record CustomerDraft(string Name, string? Phone, string? Email, string? Notes, bool Active);
