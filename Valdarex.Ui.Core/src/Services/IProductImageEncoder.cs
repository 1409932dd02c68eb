/*
 * Prepares product images from a stream or a frame at fixed full and thumbnail sizes. It also
 * decodes stored bytes, optionally at a given pixel width.
 */
using System.IO;

namespace Valdarex.Ui.Core.Services;

public interface IProductImageEncoder
{
    int FullSize { get; }

    int ThumbnailSize { get; }

    PreparedImage Prepare(Stream source);

    PreparedImage Prepare(object frame);

    int PixelWidthOf(object image);

    object Decode(byte[] bytes, int decodePixelWidth = 0);
}
