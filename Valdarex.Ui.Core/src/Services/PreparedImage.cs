using System.Text.Json;

namespace Valdarex.Ui.Core.Services;


/// <summary>Una imagen ya recortada y comprimida, lista para guardar.</summary>
/// <param name="Bytes">La imagen llena.</param>
/// <param name="Thumbnail">La miniatura.</param>
public sealed record PreparedImage(byte[] Bytes, byte[] Thumbnail);
