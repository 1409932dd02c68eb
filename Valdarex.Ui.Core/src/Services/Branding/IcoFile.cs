using System.Buffers.Binary;

namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>
/// The Windows ICO container carrying PNG frames — the one place that knows its
/// byte layout, so the resource the EXE is built with and the files written for
/// shortcuts can never disagree about it.
///
/// A frame stored as PNG needs no DIB encoder: any codec renders a PNG and this
/// puts it in a container Windows reads natively at every size up to 256px.
/// </summary>
public static class IcoFile
{
    private const int HeaderSize = 6;
    private const int EntrySize = 16;

    // 89 50 4E 47 0D 0A 1A 0A
    private static ReadOnlySpan<byte> PngSignature => [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    /// <summary>
    /// The largest stored frame of <paramref name="ico"/>, or <see langword="null"/>
    /// when the container is not an ICO or carries no PNG frame.
    /// </summary>
    /// <remarks>
    /// An ICO with only BMP or JPEG frames yields <see langword="null"/>.
    /// </remarks>
    public static byte[]? LargestPngFrame(ReadOnlySpan<byte> ico)
    {
        const int type = 2, count = 4, entries = 6, dataSize = 8, dataOffset = 12;

        if (ico.Length < entries || BinaryPrimitives.ReadUInt16LittleEndian(ico[type..]) != 1)
        {
            return null;
        }

        var number = BinaryPrimitives.ReadUInt16LittleEndian(ico[count..]);
        byte[]? best = null;
        var bestSize = 0;

        for (var i = 0; i < number; i++)
        {
            var entry = HeaderSize + EntrySize * i;
            if (entry + EntrySize > ico.Length)
            {
                break;
            }

            // Width 0 means 256 (the byte cannot hold 256); the width is what
            // gets trusted as the square's edge.
            var rawWidth = ico[entry];
            var size = rawWidth == 0 ? 256 : rawWidth;

            long length = BinaryPrimitives.ReadUInt32LittleEndian(ico[(entry + dataSize)..]);
            long offset = BinaryPrimitives.ReadUInt32LittleEndian(ico[(entry + dataOffset)..]);

            if (length <= PngSignature.Length ||
                offset + length > ico.Length ||
                !ico.Slice((int)offset, PngSignature.Length).SequenceEqual(PngSignature) ||
                size <= bestSize)
            {
                continue;
            }

            bestSize = size;
            best = ico.Slice((int)offset, (int)length).ToArray();
        }

        return best;
    }

    /// <summary>
    /// Stacks the given square PNG frames into one ICO. Every frame must already be
    /// exactly <c>size x size</c> — this container does not resize; the renderer
    /// does, once per size it is asked for.
    /// </summary>
    public static byte[] Write(IReadOnlyList<(int size, byte[] png)> images)
    {
        ArgumentNullException.ThrowIfNull(images);
        if (images.Count == 0)
        {
            throw new ArgumentException("An icon needs at least one image.", nameof(images));
        }

        foreach (var (size, png) in images)
        {
            // 256 is the largest size a directory entry can describe (stored as 0).
            if (size is < 1 or > 256)
            {
                throw new ArgumentException($"Icon size {size} is outside 1-256.", nameof(images));
            }

            ArgumentNullException.ThrowIfNull(png);
        }

        var totalPng = 0;
        foreach (var (_, png) in images)
        {
            totalPng += png.Length;
        }

        var output = new byte[HeaderSize + EntrySize * images.Count + totalPng];
        var bytes = output.AsSpan();

        BinaryPrimitives.WriteUInt16LittleEndian(bytes[0..], 0); // reserved
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[2..], 1); // type: icon
        BinaryPrimitives.WriteUInt16LittleEndian(bytes[4..], (ushort)images.Count); // image count

        var dataOffset = HeaderSize + EntrySize * images.Count;

        for (var i = 0; i < images.Count; i++)
        {
            var (size, png) = images[i];
            var entry = bytes[(HeaderSize + EntrySize * i)..];

            // Width and height travel as bytes, where 0 means 256 because it cannot
            // be stored directly. The palette count and the reserved byte stay
            // zero: no 32-bpp frame uses a palette.
            var dimension = (byte)(size == 256 ? 0 : size);
            entry[0] = dimension; // width
            entry[1] = dimension; // height
            entry[2] = 0;         // palette color count (none — see above)
            entry[3] = 0;         // reserved
            BinaryPrimitives.WriteUInt16LittleEndian(entry[4..], 1);          // color planes
            BinaryPrimitives.WriteUInt16LittleEndian(entry[6..], 32);         // bits per pixel
            BinaryPrimitives.WriteUInt32LittleEndian(entry[8..], (uint)png.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[12..], (uint)dataOffset);

            png.CopyTo(bytes[dataOffset..]);
            dataOffset += png.Length;
        }

        return output;
    }
}
