namespace Valdarex.Catalog.Entities;

/// <summary>
/// The photo of a <see cref="ProductPack"/>, kept apart from the pack row like
/// <see cref="ProductImage"/>. One image per pack, with a thumbnail.
/// </summary>
public class ProductPackImage
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public Guid OrganizationId { get; init; }
    public Guid PackId { get; init; }
    public byte[] Bytes { get; set; } = [];
    public byte[] ThumbnailBytes { get; set; } = [];
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
