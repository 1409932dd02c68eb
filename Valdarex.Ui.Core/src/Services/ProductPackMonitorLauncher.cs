namespace Valdarex.Ui.Core.Services;

/// <summary>The inputs the multi-pack monitor opens with — shared by the
/// pack timeline (the one current product) and the category board (the whole
/// board at once), so both reach it through one launcher.</summary>
/// <remarks>
/// Opaque GUIDs rather than the catalogue's UI models, so <c>Ui.Core</c> keeps
/// no compile-time dependency on <c>Catalog.Ui</c>.
/// </remarks>
/// <param name="CategoryId">The category board to open. <c>null</c> when the monitor was
/// reached from one product's timeline rather than a category.</param>
public sealed record ProductPackRequest(
    Guid ParentId,
    Guid? CategoryId,
    Guid? ProductId = null);

/// <summary>
/// One-way seam that lets a screen open the product-pack dashboard.
/// </summary>
/// <remarks>
/// <para>
/// Shaped as a <c>Func</c> the host wires to the monitor's launch logic, not
/// handed the ViewModel directly: the monitor lives in <c>Catalog.Ui</c>, which
/// <c>Ui.Core</c> cannot reference.
/// </para>
/// <para>
/// Register this instance as THE <c>IProductPackLauncher</c> singleton and inject
/// it by that interface — a call site that news one up gets a wiring nothing
/// connects.
/// </para>
/// </remarks>
public sealed class ProductPackLauncher : IProductPackLauncher
{
    /// <summary>The host's product-pack launch. <c>null</c> until the shell
    /// wires it.</summary>
    public Func<ProductPackRequest, Task>? Handler { get; set; }
}
