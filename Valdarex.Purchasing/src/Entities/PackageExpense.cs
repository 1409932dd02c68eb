namespace Valdarex.Purchasing.Entities;

/// <summary>
/// Gasto de embarque / carga financiera de un <see cref="Package"/>: <c>monto</c> + <c>moneda</c>
/// sobre cualquier concepto (ya no hay casilla predefinida). El motor lo convierte con
/// la tasa congelada al capital y lo trata siempre como monto puro (a prorrata por valor / por
/// cantidad, o como costo directo de una línea concreta si se le pone embarque propio). Los gastos
/// sólo operan sobre los costos del paquete: no tocan transferencias al confirmar.
/// </summary>
public class PackageExpense
{
    public System.Guid Id { get; init; } = System.Guid.NewGuid();
    public System.Guid PackageId { get; init; }
    /// <summary>Concepto del gasto (uno del catálogo o el manual); nombre lo guarda el concepto.</summary>
    public System.Guid ConceptId { get; init; }
    public decimal Amount { get; set; }
    public System.Guid CurrencyId { get; init; }
    public decimal AppliedRate { get; set; }
    public System.DateTime CreatedAt { get; init; } = System.DateTime.UtcNow;
    public System.DateTime UpdatedAt { get; set; } = System.DateTime.UtcNow;
}
