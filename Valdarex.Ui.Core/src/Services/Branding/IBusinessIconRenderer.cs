/*
 * Renders an image stream to a square PNG of the given size and returns its bytes.
 */
using System.IO;

namespace Valdarex.Ui.Core.Services.Branding;

/// <summary>Turns a picked image into a square PNG icon.</summary>
public interface IBusinessIconRenderer
{
    byte[] RenderSquarePng(Stream source, int size);
}
