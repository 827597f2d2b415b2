using System.Runtime.InteropServices;

namespace BelsaRel.Foundation;

internal static partial class ImageCodecs
{
    /// <summary>The WIC imaging factory's class (CLSID_WICImagingFactory).</summary>
    [ComImport, Guid("cacaf262-9370-4615-a13b-9f5539da4c0a")]
    private class ImagingFactory
    {
    }
}
