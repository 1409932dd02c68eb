namespace Valdarex.Ui.Core.Views.CostSheets;

using System.Collections.ObjectModel;
using System.Globalization;
using Valdarex.Ui.Core.Formatting;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Grupo de campos de un <see cref="CostSheetParamEditorViewModel"/>: un rótulo y los
/// campos bajo él. Si el rótulo está vacío no se pinta.
/// </summary>
/// <param name="title">Rótulo superior del grupo; vacío para un grupo sin cabecera.</param>
/// <param name="owner">Diálogo que aloja el grupo.</param>
public sealed class ParamSection(string title, CostSheetParamEditorViewModel owner)
{
    private readonly CostSheetParamEditorViewModel _owner = owner;

    /// <summary>Rótulo superior del grupo; vacío para un grupo sin cabecera.</summary>
    public string Title { get; } = title;

    /// <summary>Si el grupo lleva rótulo que pintar.</summary>
    public bool HasTitle => Title.Length > 0;

    /// <summary>Listas cerradas de este grupo.</summary>
    public ObservableCollection<ParamChoice> Choices { get; } = [];

    /// <summary>Campos de texto de este grupo.</summary>
    public ObservableCollection<ParamField> Fields { get; } = [];

    /// <summary>Añade un campo al grupo y al diálogo.</summary>
    public void AddField(ParamField field)
    {
        Fields.Add(field);
        _owner.Fields.Add(field);
    }

    /// <summary>Añade una lista cerrada al grupo y al diálogo.</summary>
    public void AddChoice(ParamChoice choice)
    {
        Choices.Add(choice);
        _owner.Choices.Add(choice);
    }
}

/// <summary>
/// Editor de valores de la receta: un diálogo genérico con campos de texto
/// etiquetados y listas cerradas. No conoce qué valores se le pasan: el que lo
/// alza le pone los campos y le indica qué hacer con lo que el usuario confirme.
/// </summary>
public sealed partial class CostSheetParamEditorViewModel : ObservableObject, IDialogViewModel
{
    private readonly ILocalizationService _loc;
    private readonly List<ParamSection> _sections;

    [ObservableProperty]
    private string _errorMessage;

    #region Constructor
    ///<summary>Crea el diálogo que permite cambiar los parámetros de la receta.</summary>
    public CostSheetParamEditorViewModel(string title, ILocalizationService loc)
    {
        _loc = loc;
        Title = title;
        Fields = [];
        Choices = [];
        _sections = [];
        Note = string.Empty;
        SuggestionText = string.Empty;
        ErrorMessage = string.Empty;
    }
    #endregion Constructor

    #region Eventos

    /// <summary>Solicitud de cierre del diálogo (result = true si se confirma la selección).</summary>
    public event Action<bool>? RequestClose;

    #endregion Eventos

    #region Propiedades

    /// <summary>Titulo del editor. Ej: Parámetros de banano frito</summary>
    public string Title { get; }

    /// <summary>Clave de ayuda del campo en el que se enfoca el diálogo al abrirse; vacía para no enfocar ninguno.</summary>
    public string InitialFocusKey { get; init; } = string.Empty;

    /// <summary>Campos editables del diálogo.</summary>
    public ObservableCollection<ParamField> Fields { get; }

    /// <summary>Listas cerradas del diálogo: combos con pocas ofertas que el usuario acota a
    /// puro clic en vez de escribirlas.</summary>
    public ObservableCollection<ParamChoice> Choices { get; }

    /// <summary>Crea un grupo de campos y lo añade al diálogo; su rótulo, si lo lleva, se pinta encima.</summary>
    public ParamSection AddSection(string title)
    {
        var section = new ParamSection(title, this);
        _sections.Add(section);
        return section;
    }

    /// <summary>Campos agrupados: los de cada <see cref="AddSection"/> bajo su rótulo, o todos de golpe sin rótulo si no se llamó nunca.</summary>
    public IReadOnlyList<ParamSection> Sections
    {
        get
        {
            if (_sections.Count > 0) return _sections;

            var fallback = new ParamSection(string.Empty, this);
            foreach (var choice in Choices)
                fallback.Choices.Add(choice);
            foreach (var paramField in Fields)
                fallback.Fields.Add(paramField);
            return [fallback];
        }
    }

    /// <summary>Campo al que aplica la sugerencia.</summary>
    public ParamField? SuggestionField { get; set; }

    /// <summary>Texto informativo del pie del diálogo, con el criterio de la receta.
    /// Vacío si el llamador no lo pasa.</summary>
    public string Note { get; init; }

    /// <summary>Sugerencia de la base de conocimiento; vacía si no hay.</summary>
    public string SuggestionText { get; set; }

    /// <summary>Valor sugerido, o <see langword="null"/> si no hay sugerencia aplicable.</summary>
    public string? SuggestedValue { get; set; }

    /// <summary>Si hay sugerencia que mostrar.</summary>
    public bool HasSuggestion => SuggestedValue != null && SuggestionText.Length > 0;

    /// <summary>Si hay texto informativo que mostrar.</summary>
    public bool HasNote => Note.Length > 0;
    #endregion Propiedades

    #region calculated properties
    ///<inheritdoc/>
    public bool HasUnsavedChanges =>
        Fields.Any(f => f.Text != f.Initial) ||
        Choices.Any(c => !Equals(c.Selected, c.Initial));
    #endregion calculated properties

    #region Comandos

    [RelayCommand]
    private void UseSuggestion()
    {
        if (SuggestedValue == null) return;

        var field = SuggestionField ?? (Fields.Count > 0 ? Fields[0] : null);
        if (field != null)
            field.Text = SuggestedValue;
    }

    [RelayCommand]
    private void Confirm()
    {
        ErrorMessage = string.Empty;

        foreach (var field in Fields)
        {
            if (field.IsRequired && string.IsNullOrWhiteSpace(field.Text))
            {
                ErrorMessage = _loc.Get("Str_CostSheet_ErrorNameRequired");
                return;
            }
        }

        foreach (var field in Fields)
        {
            if (field.IsNumber && !string.IsNullOrWhiteSpace(field.Text) && !DecimalInput.TryParse(field.Text, out _))
            {
                ErrorMessage = string.Format(CultureInfo.CurrentCulture, _loc.Get("Str_CostSheet_ParamInvalid"), field.Label);
                return;
            }
        }

        foreach (var field in Fields.Where(f => f.Text != f.Initial))
            field.Apply(field.Text);

        foreach (var choice in Choices.Where(c => !Equals(c.Selected, c.Initial)))
            choice.Apply(choice.Selected);

        RequestClose?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel() => RequestClose?.Invoke(false);
    #endregion Comandos
}
