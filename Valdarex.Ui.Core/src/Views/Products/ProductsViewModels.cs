using Valdarex.Catalog.Entities;
using Valdarex.Finance;
using Valdarex.Recipes.Abstractions;
using Valdarex.Recipes.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Controls;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Valdarex.Ui.Core.Views.Products;

/// <summary>The cost sheet behind a product row.</summary>
public record CostSheetInfo(Guid CostSheetId);

/// <summary>One line of the products list.</summary>
public record ProductRow(
    Product Product, decimal? Stock, bool IsLow, CostSheetInfo Sheet,
    decimal? UnitCost = null, decimal? Price = null, bool CanSeeCost = false, bool CanReorder = false,
    object? Thumbnail = null, string Presentation = "", string PackOf = "")
{
    /// <summary>Whether the product keeps stock of its own; a pack's stock is its parent's.</summary>
    public bool HoldsStock => Product.HoldsStock;

    /// <summary>Whether the product is a pack of another product.</summary>
    public bool IsPack => Product.IsPack;

    /// <summary>True when a cost sheet already exists for the product.</summary>
    public bool HasSheet => Sheet is not null;
}
