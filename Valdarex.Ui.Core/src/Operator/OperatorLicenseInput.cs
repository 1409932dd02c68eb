using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valdarex.Ui.Core.Operator
{
    /// <summary>
    /// The chosen limits shared by a plan and an issued license: a positive typed count, an
    /// all-or-nothing term, and the license within that term.
    /// </summary>
    /// <remarks>
    /// Count zero is a covered answer the server never holds, so it is read here
    /// as not answered.
    /// </remarks>
    public static class OperatorLicenseInput
    {
        public static int? Positive(string? text)
            => int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= 1 ? value : null;

        public static IssueLicenseInput Terms(Guid? planId, string? customer, IReadOnlyDictionary<string, int?> grants, string? days, bool perpetual)
            => new(
                planId,
                string.IsNullOrWhiteSpace(customer) ? (string?)null : customer.Trim(),
                grants,
                null,
                DurationDays: Positive(days),
                Perpetual: perpetual);
    }
}
