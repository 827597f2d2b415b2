using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace BelsaRel.Direct;

/// <summary>Fetches an update's installer into a folder and checks its size and SHA-256 against the feed.</summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;

    public UpdateDownloader(HttpClient http) => _http = http;

    /// <summary>
    /// Downloads the installer into <paramref name="folder"/>, reporting the fraction done, and
    /// returns the file's path. A file whose size or hash differs from the feed's is deleted and
    /// <see cref="InvalidDataException"/> thrown, so a damaged or replaced file is never run.
    /// </summary>
    public async Task<string> DownloadAsync(UpdateInstaller installer, string folder, IProgress<double> progress, CancellationToken cancel)
    {
        Directory.CreateDirectory(folder);
        var name = Path.GetFileName(installer.File.LocalPath);
        // A name the address does not give, or one that is not a program, gets a plain one.
        if (!name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            name = "BelsaRel Setup.exe";
        }
        var path = Path.Combine(folder, name);

        using var response = await _http.GetAsync(installer.File, HttpCompletionOption.ResponseHeadersRead, cancel);
        response.EnsureSuccessStatusCode();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long read = 0;
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancel))
            await using (var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                var buffer = new byte[81920];
                int count;
                while ((count = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    read += count;
                    // More bytes than the feed promised is already wrong; the rest is not fetched.
                    if (read > installer.Size) throw new InvalidDataException("The installer is larger than the update feed says.");
                    hash.AppendData(buffer, 0, count);
                    await target.WriteAsync(buffer.AsMemory(0, count), cancel);
                    progress.Report((double)read / installer.Size);
                }
            }
            if (read != installer.Size || Convert.ToHexStringLower(hash.GetHashAndReset()) != installer.Sha256)
            {
                throw new InvalidDataException("The installer is not the one the update feed names.");
            }
        }
        catch (Exception)
        {
            try { File.Delete(path); } catch (Exception) { }
            throw;
        }
        return path;
    }
}
