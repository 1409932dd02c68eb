using Valdarex.Ui.Core.Views.Products;

namespace Valdarex.WinUI.Views;

/// <summary>
/// Página de productos e insumos.
/// </summary>
public sealed partial class ProductsPage : ViewModelPage
{
    public ProductsPage() : base(typeof(ProductsViewModel)) => InitializeComponent();
}
