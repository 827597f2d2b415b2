using System.Text.Json;
using BelsaRel.Core;
using Tmds.DBus.Protocol;

namespace BelsaRel.Platform;

/// <summary>Writes a D-Bus message body (everything after the header).</summary>
public delegate void BodyWriter(ref MessageWriter writer);

/// <summary>dlopen(3) handle for the HarfBuzz bridge. Loaded with <c>RTLD_NOW | RTLD_DEEPBIND</c> so Pango's own
/// FontConfig/FreeType calls keep binding to the original library — we only interpose its HarfBuzz entry points.</summary>
internal static class HarfBuzz
{
    /// <summary>
    /// These are glibc's dlfcn.h values, OR'd into dlopen's mode; NOW makes a missing symbol fail
    /// at load, not first call.
    /// </summary>
    private const int RtldNow = 2;
    private const int RtldDeepBind = 8;
}
