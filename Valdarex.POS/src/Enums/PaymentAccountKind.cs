namespace Valdarex.POS.Enums;

/// <summary>Which external app a configured payment account collects through.</summary>
public enum PaymentAccountKind
{
    /// <summary>A financial provider app.</summary>
    Transfer,

    /// <summary>An online shop platform.</summary>
    Online,
}
