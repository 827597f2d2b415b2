namespace BelsaRel.Core;

// The parts of the window pass that are pure geometry, kept where the tests can reach them.
public static class WindowCover
{
	// The rectangles standing in front of one of `frames` and overlapping it, the window itself
	// excluded.
	public static List<Box> Covering(int index, IReadOnlyList<Box> frames)
	{
		if (index < 0 || index >= frames.Count) return new List<Box>();
		var window = frames[index];
		// Only windows before the index are checked, so the list has to be ordered front to back.
		return frames.Take(index).Where(f => Intersects(f, window)).ToList();
	}

	// The centre, or when that is covered, the centre of the largest uncovered strip beside one of
	// the covering windows that is still visible; the centre again if there is none.
	public static (double X, double Y) LabelPoint(Box rect, IReadOnlyList<Box> covers)
	{
		bool visible((double X, double Y) p)
		{
			// Right and bottom edges are exclusive, the same as in Intersects.
			return !covers.Any(c => p.X >= c.X && p.X < c.Right && p.Y >= c.Y && p.Y < c.Bottom);
		}

		var centre = (rect.CenterX, rect.CenterY);
		if (visible(centre)) return centre;
		var strips = new List<Box>();
		foreach (var c in covers)
		{
			// The strips can have zero or negative sizes when a cover reaches past the rectangle;
			// the filter below drops them.
			strips.Add(new(rect.X, rect.Y, c.X - rect.X, rect.Height));
			strips.Add(new(c.Right, rect.Y, rect.Right - c.Right, rect.Height));
			strips.Add(new(rect.X, rect.Y, rect.Width, c.Y - rect.Y));
			strips.Add(new(rect.X, c.Bottom, rect.Width, rect.Bottom - c.Bottom));
		}
		var candidates = strips
			.Where(s => s.Width > 0 && s.Height > 0)
			.OrderByDescending(s => s.Width * s.Height)
			.Select(s => (s.CenterX, s.CenterY));
		// Taking the first visible candidate means the largest strip wins; the candidates are
		// evaluated lazily and stop at the first hit.
		return candidates.Where(visible).DefaultIfEmpty(centre).First();
	}

	// Plain overlap: rectangles that only touch at an edge do not count.
	private static bool Intersects(Box a, Box b) => a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;
}
