namespace BelsaRel.Core;

// The parts of the window recorder that are pure geometry: the size of the recording and where a
// window and its overlays sit inside it. The recorder module carries the Windows types, so this is
// the part that can be tested on its own.
public static class WindowRecording
{
	// The smallest a window recording may be on either side.
	public const int MinimumSide = 16;

	// The recording size: at least MinimumSide on each side, made even for the encoder.
	public static (int Width, int Height) OutputSize(int width, int height)
	{
		// The MinimumSide limit is applied before the size is made even.
		return VideoRules.EvenSize(Math.Max(width, MinimumSide), Math.Max(height, MinimumSide));
	}

	// Where the window goes: scaled to fit within the recording and centred.
	public static (double Scale, double Left, double Top) Fit(Box window, (double Width, double Height) output)
	{
		// A window side of 0 is treated as 1 so the division stays finite. Example: a 400x300
		// window in 800x800 gives scale 2, left 0, top 100.
		double scale = Math.Min(output.Width / Math.Max(window.Width, 1), output.Height / Math.Max(window.Height, 1));
		return (scale, (output.Width - window.Width * scale) / 2, (output.Height - window.Height * scale) / 2);
	}

	// Where a rectangle given in the same coordinates as the window goes in the recording.
	public static Box Place(Box item, Box window, (double Width, double Height) output)
	{
		var (scale, left, top) = Fit(window, output);
		// Offsets are taken from the window's own corner, so items given in screen coordinates
		// stay aligned when the window is not at the origin.
		return new Box(left + (item.X - window.X) * scale, top + (item.Y - window.Y) * scale, item.Width * scale, item.Height * scale);
	}
}
