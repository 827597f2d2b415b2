using System.Runtime.InteropServices;

namespace BelsaRel.Recording;

internal sealed partial class GifWriter
{
    private static partial class Wic
    {
        /// <summary>The WIC imaging factory's class (CLSID_WICImagingFactory).</summary>
        [ComImport, Guid("cacaf262-9370-4615-a13b-9f5539da4c0a")]
        public class ImagingFactory
        {
        }
    }
}
