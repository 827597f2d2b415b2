using System.Globalization;

namespace BelsaRel.Core;

// Where the website lives and how its pages sit under their language subfolders.
public static class Website
{
	public const string Home = "https://belsarel.example";

	// Where the update feed, the installation count and the reviews are served: one base for all
	// three. BELSAREL_SERVICE replaces it, so a test run points them at this machine.
	public static string Service { get; set; } =
		Environment.GetEnvironmentVariable("BELSAREL_SERVICE") is { Length: > 0 } service ? service : $"{Home}/api";

	// An address under Service, for a path such as "reviews" or "update?platform=windows".
	public static Uri ServiceUrl(string path) => new($"{Service.TrimEnd('/')}/{path}");

	public enum Page
	{
		WhatsNew,
		Support,
		Home,
		Privacy,
		// The same page as WhatsNew; last, so the members after it are not numbered from it.
		Whats = WhatsNew,
	}

	// The site has no English folder; the base address is English and language folders sit under
	// it.
	private static readonly HashSet<string> Folders = new() { "de", "fr", "es", "it", "ja", "ko", "pt-br", "zh-hans", "zh-hant" };

	// The website folder for a language tag, or none. Underscores are read as hyphens.
	public static string Folder(string language)
	{
		// A null language gives no folder. The tags are compared in lowercase, so "pt_BR" finds
		// "pt-br".
		string tag = (language ?? "").Replace('_', '-').ToLowerInvariant();
		return Folders.Contains(tag) ? tag : null;
	}

	// The website folder for a culture: exact region, then its parent cultures, then none.
	public static string Folder(CultureInfo culture)
	{
		// The invariant culture has an empty name and ends the walk, so "de-AT" falls back to
		// "de".
		for (var c = culture; !string.IsNullOrEmpty(c.Name); c = c.Parent)
		{
			string folder = Folder(c.Name);
			if (folder != null) return folder;
		}
		return null;
	}

	// Site root addresses, not asset paths: they must not be version-stamped like the local pages.
	public static string Url(Page page, string language) => Join(Folder(language), page);
	public static string Url(Page page, CultureInfo culture) => Join(Folder(culture), page);

	private static string Join(string folder, Page page)
	{
		// The slugs are permalinks with no file extension.
		string slug = page switch { Page.WhatsNew => "whats-new", Page.Home => "", Page.Privacy => "privacy", _ => "support" };
		return folder == null ? $"{Home}/{slug}" : $"{Home}/{folder}/{slug}";
	}
}
