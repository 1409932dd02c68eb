namespace Valdarex.Catalog.Entities;

/// <summary>
/// A product's photo. Stored apart from the Product row so product rows
/// don't carry the image bytes. One image per product, with a thumbnail for the grid.
/// </summary>
public class ProductImage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid ProductId { get; init; }
    public byte[] Bytes { get; set; } = [];
    public byte[] ThumbnailBytes { get; set; } = [];
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
