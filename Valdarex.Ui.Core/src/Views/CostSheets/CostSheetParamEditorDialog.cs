namespace Valdarex.Ui.Core.Views.CostSheets;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

/// <summary>
/// Lista cerrada del editor de parámetros.
/// <para><see cref="Selected"/> viaja hacia 'Apply'. El control muestra el
/// 'ToString' de cada elemento salvo que se indique 'DisplayPath'.</para>
/// </summary>
/// <param name="label">Etiqueta del campo.</param>
/// <param name="key">Identificador para la ayuda contextual.</param>
/// <param name="items">Ofertas a elegir.</param>
/// <param name="displayPath">Ruta de la propiedad a mostrar, o vacía para 'ToString'.</param>
/// <param name="selected">Preseleccionada.</param>
/// <param name="apply">Cómo pasarla al editor de la receta.</param>
public sealed partial class ParamChoice(string label, string key, IEnumerable<object> items, string displayPath, object selected, Action<object> apply) : ObservableObject
{
    /// <summary>Etiqueta localizada del campo.</summary>
    public string Label { get; } = label;

    /// <summary>Identificador para la ayuda contextual.</summary>
    public string Key { get; } = key;

    /// <summary>Ofertas a elegir.</summary>
    public ObservableCollection<object> Items { get; } = [.. items];

    /// <summary>Propiedad a mostrar cuando el item no es una cadena.</summary>
    public string DisplayPath { get; } = displayPath;

    /// <summary>Selección con la que se abrió.</summary>
    internal object Initial { get; } = selected;

    /// <summary>Cómo pasarla al editor de la receta. Se aplica solo si cambió.</summary>
    internal Action<object> Apply { get; } = apply;

    /// <summary>Selección actual; al abrir, la preseleccionada.</summary>
    [ObservableProperty]
    private object _selected = selected;
}

/// <summary>
/// Campo de texto con su etiqueta y su valor actual. Lleva además la ayuda
/// contextual y el marcado de obligatorio.
/// </summary>
/// <param name="label">Etiqueta del campo.</param>
/// <param name="key">Identificador para la ayuda contextual.</param>
/// <param name="text">Valor con el que se abrió.</param>
/// <param name="apply">Cómo pasarlo al editor de la receta.</param>
/// <param name="isNumber">Si el valor se acepta y se normaliza como número decimal.</param>
/// <param name="isMultiline">Si el texto admite varias líneas.</param>
public sealed partial class ParamField(string label, string key, string text, Action<string> apply, bool isNumber = true, bool isMultiline = false) : ObservableObject
{
    /// <summary>Etiqueta localizada del campo.</summary>
    public string Label { get; } = label;

    /// <summary>Identificador con el que la ayuda contextual busca su texto.</summary>
    public string Key { get; } = key;

    /// <summary>Valor con el que se abrió el diálogo.</summary>
    internal string Initial { get; } = text;

    /// <summary>Cómo pasar el valor al editor de la receta. Se aplica solo si cambió.</summary>
    internal Action<string> Apply { get; } = apply;

    /// <summary>Si el valor se acepta y se normaliza como número decimal.</summary>
    public bool IsNumber { get; } = isNumber;

    /// <summary>Si el texto admite varias líneas.</summary>
    public bool IsMultiline { get; } = isMultiline;

    /// <summary>Extracto corto de la ayuda contextual; vacío si no hay.</summary>
    public string Hint { get; init; } = string.Empty;

    /// <summary>Si hay extracto que mostrar bajo el campo.</summary>
    public bool HasHint => Hint.Length > 0;

    /// <summary>Si el diálogo no acepta este campo vacío y muestra el motivo.</summary>
    public bool IsRequired { get; init; }

    /// <summary>Valor actual, editable.</summary>
    [ObservableProperty]
    private string _text = text;
}
