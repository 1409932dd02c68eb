using System;
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Views.Reports;

/// <summary>Texts and flags of one product row, ready to paint.</summary>
public sealed record SalesByProductView(
    SalesByProductRow Source,
    string Code,
    string Name,
    string Category,
    string Unit,
    string Quantity,
    string Tickets,
    string Net,
    string Share,
    string Cost,
    string Profit,
    string Margin,
    string NetChange,
    string QuantityChange,
    string Stock,
    string Coverage,
    bool Up,
    bool Down)
{
    /// <summary>The catalogue product of the row, taken from its source.</summary>
    public Guid? Key => Source.Key;

    /// <summary>What the row draws, in order.</summary>
    public IReadOnlyList<SalesByProductCell> Cells { get; init; }
        = Array.Empty<SalesByProductCell>();
}

/// <summary>What one ticket row carries.</summary>
public sealed record SalesByProductTicketRow(
    Guid SaleId,
    string Number,
    string DateText,
    string Quantity,
    string Amount);

/// <summary>One column of the product table: its heading, the text it shows for
/// a row, which side it sits on and its width.</summary>
public sealed record SalesByProductColumn(
    string Header,
    Func<SalesByProductView, string> Text,
    bool Right,
    double Width = 110);

/// <summary>One cell of a product row: its text, its width, and which side it
/// sits on.</summary>
public sealed record SalesByProductCell(string Text, double Width, bool Right);

/// <summary>A labelled share bar.</summary>
public sealed record SalesByProductBar(string Label, string ValueText, double Fraction);
