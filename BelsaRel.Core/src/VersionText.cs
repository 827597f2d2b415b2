namespace BelsaRel.Core;

// How a build number is shown, in the topbar badge and in About. Kept in one place so the
// places that show it do not drift apart.
public static class VersionText
{
	// What a number-version build is shown as. A zero build or revision is left out, so
	// `1.2.3.0` and `1.2.3` read the same; a revision is shown in brackets.
	public static string Format(Version version)
	{
		string number = version.Build > 0 ? $"{version.Major}.{version.Minor}.{version.Build}" : $"{version.Major}.{version.Minor}";
		return version.Revision > 0 ? $"{number} ({version.Revision})" : number;
	}
}
