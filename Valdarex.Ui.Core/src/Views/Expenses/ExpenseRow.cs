using Valdarex.POS.Entities;

namespace Valdarex.Ui.Core.Views.Expenses;

// Modelo de presentación de un gasto para el listado.
public sealed record ExpenseRow(
    Expense Source,
    string DateText,
    string Description,
    string Category,
    string Origin,
    string AmountText,
    string InPeriodText,
    decimal InPeriod,
    bool IsFixed,
    bool CanStop);
