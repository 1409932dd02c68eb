using Valdarex.Catalog;
using Valdarex.Catalog.Abstractions;
using Valdarex.Catalog.Entities;
using Valdarex.Recipes.Enums;
using Valdarex.Ui.Core.Localization;
using Valdarex.Ui.Core.Views.Products;

namespace Valdarex.Ui.Core.Services;

/// <summary>
/// A product image ready to be saved: <see cref="Bytes"/> holds the image itself,
/// <see cref="Thumbnail"/> its thumbnail.
/// </summary>
public sealed record PreparedImage(byte[] Bytes, byte[] Thumbnail);
