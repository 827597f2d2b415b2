using System.IO;
using System.Media;
using BelsaRel.Foundation;

namespace BelsaRel.Capturing;

/// <summary>The shutter sound a capture makes, when sounds are on (Preferences.PlaySounds).</summary>
public static class CaptureSound
{
    private const int Rate = 44100;

    // Made once: a short shutter click, as a WAV in memory.
    private static readonly Lazy<SoundPlayer> s_player = new(() =>
    {
        var player = new SoundPlayer(new MemoryStream(Shutter()));
        player.Load();
        return player;
    });

    /// <summary>Plays the shutter without waiting for it; a sound that cannot play is no reason to fail a capture.</summary>
    public static void Play()
    {
        if (!Preferences.Shared.PlaySounds) return;
        try { s_player.Value.Play(); }
        catch (Exception error) { AppLog.Write("The capture sound could not play: " + error.Message); }
    }

    /// <summary>
    /// Two clicks of decaying noise 70 ms apart, the shutter opening and closing: 16-bit mono PCM
    /// with its RIFF header.
    /// </summary>
    private static byte[] Shutter()
    {
        int samples = Rate * 160 / 1000;
        var random = new Random(7);
        var pcm = new short[samples];
        foreach (var (start, loudness) in new[] { (0, 0.55), (Rate * 70 / 1000, 0.4) })
        {
            for (int i = 0; start + i < samples; i++)
            {
                double t = i / (double)Rate;
                double value = (random.NextDouble() * 2 - 1) * loudness * Math.Exp(-t * 90);
                pcm[start + i] = (short)Math.Clamp(pcm[start + i] + value * short.MaxValue, short.MinValue, short.MaxValue);
            }
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8);
        writer.Write(36 + samples * 2);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        writer.Write(16);
        writer.Write((short)1);     // PCM
        writer.Write((short)1);     // mono
        writer.Write(Rate);
        writer.Write(Rate * 2);     // bytes a second
        writer.Write((short)2);     // bytes a sample
        writer.Write((short)16);    // bits a sample
        writer.Write("data"u8);
        writer.Write(samples * 2);
        foreach (var sample in pcm) writer.Write(sample);
        writer.Flush();
        return stream.ToArray();
    }
}
