/*
 * Tests the update path. UpdateChecker asks the feed at LocalService for the newest version and
 * returns it only when it is newer than the running one, failing on bad answers. UpdateDownloader
 * saves the installer the feed names and keeps the file only when its SHA-256 matches.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using BelsaRel.Direct;

namespace BelsaRel.Tests.Direct;

public sealed class UpdateTests
{
    /// <summary>
    /// installer is an optional JSON fragment, starting with a comma, appended inside the object.
    /// </summary>
    static string Feed(Version version, string installer = "") =>
        $$"""{"version":"{{version}}","download":"https://belsarel.example/download"{{installer}}}""";

    // A build after the running one, the running one, or one of the major version before it.
    static Version Shifted(int by)
    {
        var v = UpdateNotifier.CurrentVersion;
        // For -1 the minor and build are high, so only the major decides the comparison.
        return by < 0 ? new Version(v.Major - 1, 99, 99) : new Version(v.Major, v.Minor, v.Build + by, v.Revision);
    }

    [Theory]
    [InlineData(1, true)]
    [InlineData(0, false)]
    [InlineData(-1, false)]
    public async Task OnlyANewerBuildIsAnUpdate(int by, bool found)
    {
        var service = new LocalService(HttpStatusCode.OK, Feed(Shifted(by)));

        var update = await new UpdateChecker(service.Client()).CheckAsync(UpdateNotifier.CurrentVersion, default);

        // Equal and older versions give null.
        Assert.Equal(found, update is not null);
        if (found) Assert.Equal(Shifted(by), update!.Version);
        // The check goes to /update with a query string, and exactly one request is made.
        Assert.StartsWith(LocalService.Base + "/update?", service.Requests.Single().Address.AbsoluteUri);
    }

    /// <summary>
    /// A server error throws HttpRequestException. A body that is not the expected JSON, or a
    /// download that is not an address, throws InvalidDataException.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "", typeof(HttpRequestException))]
    [InlineData(HttpStatusCode.OK, "<html>maintenance</html>", typeof(InvalidDataException))]
    [InlineData(HttpStatusCode.OK, """{"version":"9.0","download":"not an address"}""", typeof(InvalidDataException))]
    public async Task ABadAnswerFailsTheCheck(HttpStatusCode status, string body, Type failure)
    {
        var checker = new UpdateChecker(new LocalService(status, body).Client());

        await Assert.ThrowsAsync(failure, () => checker.CheckAsync(UpdateNotifier.CurrentVersion, default));
    }

    [Fact]
    public async Task TheInstallerIsKeptOnlyWhenItIsTheOneTheFeedNames()
    {
        byte[] setup = [1, 2, 3, 4, 5];
        var hash = Convert.ToHexStringLower(SHA256.HashData(setup));
        // Requests for a path ending in .exe get the installer bytes. Anything else gets a feed
        // naming that installer with its size and lowercase hex SHA-256.
        var service = new LocalService(request => request.RequestUri!.AbsolutePath.EndsWith(".exe")
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(setup) }
            : LocalService.Answer(HttpStatusCode.OK, Feed(Shifted(1), $$""","installer":{"file":"{{LocalService.Base}}/BelsaRel-Setup.exe","size":5,"sha256":"{{hash}}"}""")));
        var update = await new UpdateChecker(service.Client()).CheckAsync(UpdateNotifier.CurrentVersion, default);
        var folder = Directory.CreateTempSubdirectory("belsarel-update").FullName;
        try
        {
            var downloader = new UpdateDownloader(service.Client());
            // The returned path holds exactly the downloaded bytes.
            var path = await downloader.DownloadAsync(update!.Installer!, folder, new Progress<double>(), default);
            Assert.Equal(setup, File.ReadAllBytes(path));

            // The same installer, but with a hash the bytes do not have.
            var replaced = update.Installer! with { Sha256 = new string('0', 64) };
            await Assert.ThrowsAsync<InvalidDataException>(() => downloader.DownloadAsync(replaced, folder, new Progress<double>(), default));
            // No file is left in the folder after the mismatch.
            Assert.Empty(Directory.GetFiles(folder));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
