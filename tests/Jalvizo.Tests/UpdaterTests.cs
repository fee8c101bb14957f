/*
 * Checks Updater's dotted-version comparison and its release check against LocalServer, which
 * JALVIZO_UPDATES points at. Also checks the installer download, which keeps the file only when
 * its SHA-256 matches the release info.
 */
using System.Security.Cryptography;
using VelveNia;

namespace Jalvizo.Tests;

public class UpdaterTests
{
    [Fact]
    public void IsNewer_compares_dotted_versions_part_by_part()
    {
        Assert.True(Updater.IsNewer("2.17.5", "2.17.4"));
        Assert.True(Updater.IsNewer("2.10", "2.9.9"));
        // 2.0 is not newer than 2.0.0. 2.10 beats 2.9.9 because each part is compared as a number
        // and 10 > 9.
        Assert.False(Updater.IsNewer("2.0", "2.0.0"));
        Assert.False(Updater.IsNewer("1.9.9", "2.0"));
    }

    [Fact]
    public async Task Check_answers_only_a_newer_release()
    {
        string Latest(string version) =>
            $$"""{"version":"{{version}}","url":"{{LocalServer.Url}}/setup.exe","size":3,"sha256":"ab"}""";
        // Both checks use one route, replaced between calls. When the answer is the running
        // Api.Version, the check returns null, so an equal version is not offered.
        LocalServer.Json("/api/v1/app/latest", 200, Latest("99.0.0"));
        var newer = await Updater.Check();
        LocalServer.Json("/api/v1/app/latest", 200, Latest(Api.Version));
        var same = await Updater.Check();

        Assert.Equal(("99.0.0", LocalServer.Url + "/setup.exe"), (newer?.Version, newer?.Url));
        Assert.Null(same);
    }

    [Fact]
    public async Task Download_writes_the_installer_and_verifies_its_SHA256()
    {
        byte[] installer = [1, 2, 3, 4, 5];
        LocalServer.On("/good/setup.exe", r => LocalServer.Send(r, 200, installer));
        // Size and hash are taken from the bytes actually served, so a correct download passes
        // verification.
        var info = new UpdateInfo("98.0.1", LocalServer.Url + "/good/setup.exe", installer.Length, Convert.ToHexString(SHA256.HashData(installer)));

        var path = await Updater.Download(info, null);

        Assert.Equal(installer, File.ReadAllBytes(path!));
        // Download returns the path of the file it wrote; deleting it keeps repeated runs from
        // piling up installers.
        File.Delete(path!);
    }

    [Fact]
    public async Task Download_deletes_a_file_whose_SHA256_does_not_match_and_throws()
    {
        LocalServer.On("/bad/setup.exe", r => LocalServer.Send(r, 200, [9, 9, 9]));
        // An all-zero 64-digit hash does not match the digest of the served bytes, so verification
        // fails.
        var info = new UpdateInfo("98.0.2", LocalServer.Url + "/bad/setup.exe", 3, new string('0', 64));

        await Assert.ThrowsAsync<InvalidOperationException>(() => Updater.Download(info, null));

        // The temp file name includes the version, so checking this one path shows the rejected
        // download was removed.
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "VelveNia-Setup-98.0.2.exe")));
    }
}
