namespace Valdarex.Ui.Core.Views.CostSheets;

using System.Globalization;
using Valdarex.Recipes.Entities;

/// <summary>Fila del listado: la ficha, el nombre del producto que la origina
/// (vacío si la ficha no está asignada) y si ya está asignada.</summary>
/// <param name="Sheet">Ficha.</param>
/// <param name="ProductName">Nombre del producto que la origina; vacío si no está asignada.</param>
/// <param name="IsAssigned">Si está asignada a un producto.</param>
/// <param name="HasDraft">El producto ya tiene otra ficha en borrador.</param>
public record CostSheetRow(CostSheet Sheet, string ProductName, bool IsAssigned, bool HasDraft = false)
{
    /// <summary>Nº de fichas derivadas de esta.</summary>
    public int BaseOfCount { get; init; }

    /// <summary>Texto del chip de derivadas ("2× Variante"); precalculado en el viewModel para no enredar XAML con strings compuestos.</summary>
    public string BaseOfText { get; init; } = string.Empty;

    /// <summary>Si se muestra el chip "base de N": hay derivadas de esta ficha.</summary>
    public bool ShowBaseOfChip => BaseOfCount > 0;

    /// <summary>Etiquetas de la ficha; vacío si no tiene ninguna.</summary>
    public IReadOnlyList<CostSheetTagChip> Tags { get; init; } = [];

    /// <summary>Máximo de etiquetas que se pintan en la celda; el resto cabe en el '+N'. Así un alta con muchas etiquetas no acopla ni rompe el ancho de columna.</summary>
    public const int MaxVisibleTags = 3;

    /// <summary>Las primeras <see cref="MaxVisibleTags"/> etiquetas, las que caben en la celda; el XAML itera este subconjunto para que un alta con muchas no acople ni rompa el ancho.</summary>
    public IEnumerable<CostSheetTagChip> VisibleTags => Tags.Take(MaxVisibleTags);

    /// <summary>Etiqueta del resumen '+N' de las que no caben en la celda; vacía si ya caben todas.</summary>
    public string MoreTagsText => Tags.Count <= MaxVisibleTags
        ? string.Empty
        : "+" + (Tags.Count - MaxVisibleTags).ToString(CultureInfo.CurrentCulture);

    /// <summary>Si hay etiquetas que no caben en la celda y se quedan como '+N'.</summary>
    public bool HasMoreTags => Tags.Count > MaxVisibleTags;

    /// <summary>Nombres de las etiquetas que no caben en la celda y se quedan como '+N', una debajo de otra para leer el conjunto completo.</summary>
    public string MoreTagsTooltip =>
        string.Join('\n', Tags.Skip(MaxVisibleTags).Select(t => t.Name));

    /// <summary>Si la ficha tiene etiquetas asignadas.</summary>
    public bool HasTags => Tags.Count > 0;

    /// <summary>Si la ficha parte de una base desactualizada.</summary>
    public bool HasOutdatedBase { get; init; }

    /// <summary>Si es un complemento: sin producto propio ni precio de lista.</summary>
    public bool IsComplement => Sheet.IsComplement;

    public bool IsExpenses => Sheet.IsExpenses;

    /// <summary>Nombre del complemento y su celda fija; vacío en las fichas normales.</summary>
    public string ComplementLabel { get; init; } = string.Empty;

    /// <summary>Texto del campo bajo "Producto": el nombre del producto o el del complemento.</summary>
    public string ProductColumnName => IsComplement ? ComplementLabel : ProductName;

    /// <summary>Si el campo de producto aparece agrupado en el color de lo asignado: el complemento cuenta como asignado.</summary>
    public bool ProductColumnAssigned => IsAssigned || IsComplement;

    /// <summary>Si la vinculación a producto muestra el acceso de quitarla; el complemento no tiene nada que quitar.</summary>
    public bool ShowUnlink => IsAssigned && !IsComplement;

    /// <summary>Precio de catálogo; vacío en el complemento, que no tiene precio propio.</summary>
    public decimal? ListedPrice => IsComplement ? null : Sheet.SuggestedPrice;

    /// <summary>Si el precio de lista aún no se ha impreso en ninguna etiqueta; sirve de orientación en la columna de precio.</summary>
    public bool IsUnprinted { get; init; }

    /// <summary>Si el plato está caído. Caído no significa histórico: el plato puede reactivarse.</summary>
    public bool IsArchived { get; init; }

    /// <summary>Si el plato sigue vigente y no está caído.</summary>
    public bool IsNotArchived => !IsArchived;

    /// <summary>Opacidad de la fila: los caídos se ven atenuados frente a los vigentes, para distinguirlos sin ocultarlos.</summary>
    public double RowOpacity => IsArchived ? 0.6 : 1.0;

    /// <summary>Columna 'Actualizado', ya formateada para la celda.</summary>
    public string UpdatedColumnText { get; init; } = string.Empty;

    /// <summary>Si se muestra el chip de borrador: la ficha o su producto tienen borrador, salvo en el complemento.</summary>
    public bool ShowDraftChip => (HasDraft || Sheet.IsDraft) && !IsComplement;

    // A draft to throw away: the row's own, or the pending one of its published version.
    public bool ShowDiscardDraft => HasDraft || Sheet.IsDraft;

    // The label of the action that swaps the sheet between product and complement.
    public string ConvertText { get; init; } = string.Empty;
}
