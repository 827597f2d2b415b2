namespace BelsaRel.Direct;

/// <summary>A review being written, kept in the settings until it is sent.</summary>
public sealed record ReviewDraft(int Rating, string Name, string Text);

/// <summary>The update the last check found, as the settings keep it: its version, the page to download it by hand, and the installer's address, size and SHA-256.</summary>
public sealed record StoredUpdate(string Version, string Download, string Installer, long Size, string Sha256);

/// <summary>A notice the update check flagged critical, shown until the version it names is installed.</summary>
public sealed record UpdateAlert(string Version, string Title, string Text);
