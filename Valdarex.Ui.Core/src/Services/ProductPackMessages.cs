using Valdarex.Catalog;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// Maps a refused pack to the text key that explains it.
/// </summary>
public static class ProductPackMessages
{
    /// <summary>Returns the localization key for a pack rule violation.</summary>
    public static string KeyOf(ProductPackError error) => error switch
    {
        ProductPackError.ParentMissing => "Str_Product_PackParentMissing",
        ProductPackError.ParentIsPack => "Str_Product_PackParentInvalid",
        ProductPackError.ParentIsSelf => "Str_Product_PackParentInvalid",
        ProductPackError.HasPacks => "Str_Product_PackHasPacks",
        ProductPackError.IsSupply => "Str_Product_PackIsSupply",
        ProductPackError.UnitsInvalid => "Str_Product_PackUnitsInvalid",
        _ => "Str_Common_Error"
    };
}
