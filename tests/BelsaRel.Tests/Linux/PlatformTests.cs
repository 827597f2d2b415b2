/*
 * Checks the Linux platform helpers one rule at a time, each called directly with small hand-made
 * input. The rules cover numbers read from D-Bus variants, program lookup on the search path, and
 * turning screenshot pixels into frame bytes. They also cover reading a pipe, running low-priority
 * work, decoding unreadable picture bytes, and reading input-device facts from sysfs.
 */
using BelsaRel.Platform;
using BelsaRel.Recording;
using BelsaRel.Settings;
using Tmds.DBus.Protocol;

namespace BelsaRel.Tests.Linux;

public class PlatformTests
{
    [Fact]
    public void BusNumbersUnwrapNestedVariantsAndTruncateDoubles()
    {
        Assert.Equal(7, VariantValue.Variant(VariantValue.Variant(VariantValue.UInt32(7))).AsInt64());
        Assert.Equal((2L, -2L), (VariantValue.Double(2.9).AsInt64(), VariantValue.Double(-2.9).AsInt64()));
        // An unsigned value above long.MaxValue is not range-checked: 2^63 comes back as
        // long.MinValue instead of throwing.
        Assert.Equal(long.MinValue, VariantValue.UInt64(1UL << 63).AsInt64());
        Assert.Equal((2.5, 3d), (VariantValue.Double(2.5).AsDouble(), VariantValue.Byte(3).AsDouble()));
        Assert.Throws<InvalidCastException>(() => VariantValue.String("7").AsInt64());
    }

    [Fact]
    public void FindProgramLooksOnThePath()
    {
        Assert.EndsWith("/sh", Desktop.FindProgram("sh"));
        Assert.Null(Desktop.FindProgram("belsarel-no-such-program"));
    }

    [Fact]
    public void KWinPixelsBecomeStraightFrameBytesSkippingRowPadding()
    {
        // RGBA8888Premultiplied (18), width 1, stride 8: red and blue swap, alpha 128 is divided out.
        var frame = KWinScreenshot.ToFrame([64, 32, 16, 128, 9, 9, 9, 9, 200, 0, 0, 100, 9, 9, 9, 9], 1, 2, 8, 18);
        // Row one is 16, 32, 64 after the swap; each times 255 over 128 truncates to 31, 63, 127.
        // Row two starts at byte 8, past four padding bytes; 200 times 255 over 100 is 510, capped
        // at 255.
        Assert.Equal(new byte[] { 31, 63, 127, 128, 0, 0, 255, 100 }, frame.Pixels);
        // RGB32 (4) is opaque whatever its fourth byte says.
        Assert.Equal(new byte[] { 1, 2, 3, 255 }, KWinScreenshot.ToFrame([1, 2, 3, 0], 1, 1, 4, 4).Pixels);
        Assert.Throws<NotSupportedException>(() => KWinScreenshot.ToFrame([0, 0, 0, 0], 1, 1, 4, 3));
    }

    [Fact]
    public async Task APipeIsReadToItsEndOnceTheWriteEndCloses()
    {
        var (read, write) = Pipes.Create();
        // Reading starts before anything is written, so the task is already waiting; disposing the
        // write stream closes the write end, and that is what lets the read finish.
        var collected = Pipes.ReadAllAsync(read);
        using (var stream = new FileStream(write, FileAccess.Write)) stream.Write([1, 2, 3]);
        Assert.Equal(new byte[] { 1, 2, 3 }, await collected);
    }

    [Fact]
    public async Task LowPriorityWorkReportsItsDemotionAndHandsBackResultOrError()
    {
        bool? lowered = null;
        Assert.Equal(42, await LowPriority.Run(() => 42, l => lowered = l));
        Assert.True(lowered);
        await Assert.ThrowsAsync<TimeoutException>(() => LowPriority.Run<int>(() => throw new TimeoutException()));
    }

    [Fact]
    public void AHeifNoDecoderReadsGivesNull()
        => Assert.Null(HeifDecoder.ToPng([1, 2, 3]));

    [Theory]
    [InlineData("/sys/devices/virtual/input/input9/", "ydotoold virtual device", true)]
    [InlineData("/sys/devices/pci0000:00/input/input3/", "AT Translated Set 2 keyboard", false)]
    [InlineData("/sys/devices/virtual/input/input9/", "keyd virtual keyboard", false)]
    [InlineData("/sys/devices/virtual/input/input9/", " AT Translated Set 2 keyboard", false)]
    [InlineData(null, null, false)]
    public void OnlyAVirtualDeviceThatIsNoRemapperNorStandInIsTypedByAnApp(string folder, string name, bool typed)
        => Assert.Equal(typed, InputSources.IsTypedByAnApp(folder, name, ["AT Translated Set 2 keyboard"]));

    [Fact]
    public void DeviceAttributesAreTrimmedAndMissingOnesNull()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, " 0\n");
            Assert.Equal("0", DeviceCheck.ReadAttribute(file));
            Assert.Null(DeviceCheck.ReadAttribute(file + ".missing"));
        }
        finally { File.Delete(file); }
    }
}
