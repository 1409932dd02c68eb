using Valdarex.POS.Enums;

namespace Valdarex.Ui.Core.Views.Nomenclators
{
    /// <summary>One payment account kind option for the drawer's Kind selector: the
    /// enum value plus its localized display name.</summary>
    public record PaymentAccountKindOption(PaymentAccountKind Kind, string Label);
}
