using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Cryptography;
using ZenveTro.Updates;

namespace ZenveTro.Tests;

/// <summary>Runs against stubs/update-feed, whose public key the test build passes to the app.</summary>
public class OnlineUpdateTests : IDisposable
{
    /// <summary>
    /// The feed is found once per test run by walking up from the build output.
    /// </summary>
    private static readonly string Feed = FindFeed();
    private readonly string dir = Directory.CreateTempSubdirectory("feed").FullName;

    [Fact]
    public void VerifyManifest_accepts_only_the_release_key_over_the_exact_bytes_in_the_file_namespace()
    {
        var manifest = Build("1.2.3");
        var json = File.ReadAllBytes(manifest);
        Assert.Equal("1.2.3", ClientUpdateSecurity.VerifyManifest(json, File.ReadAllBytes(manifest + ".sig")).Version);

        var changed = (byte[])json.Clone();
        // Flipping one bit of the signed bytes must break the signature.
        changed[12] ^= 1;
        Assert.Throws<CryptographicException>(() => ClientUpdateSecurity.VerifyManifest(changed, File.ReadAllBytes(manifest + ".sig")));
        var otherKey = Path.Combine(dir, "other_key");
        Run("ssh-keygen", "-q", "-t", "ed25519", "-N", "", "-f", otherKey);
        // Two cases: the release key signing under the wrong namespace, and a foreign key under
        // the right namespace "file".
        foreach (var (key, ns) in new[] { (Path.Combine(Feed, "release_key"), "other"), (otherKey, "file") })
        {
            File.Delete(manifest + ".sig");
            Run("ssh-keygen", "-q", "-Y", "sign", "-f", key, "-n", ns, manifest);
            Assert.Throws<CryptographicException>(() => ClientUpdateSecurity.VerifyManifest(json, File.ReadAllBytes(manifest + ".sig")));
        }
    }

    [Fact]
    public async Task VerifyZipAsync_refuses_a_wrong_size()
    {
        // A wrong hash is refused through DownloadAsync below.
        var zip = Path.Combine(dir, "package.zip");
        File.WriteAllBytes(zip, [1, 2, 3]);
        var hash = Convert.ToHexString(SHA256.HashData(new byte[] { 1, 2, 3 }));
        // The correct size and hash pass. A size off by one byte throws InvalidDataException.
        await ClientUpdateSecurity.VerifyZipAsync(zip, new ClientUpdateManifest { Size = 3, Sha256 = hash });
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientUpdateSecurity.VerifyZipAsync(zip, new ClientUpdateManifest { Size = 4, Sha256 = hash }));
    }

    [Fact]
    public async Task Check_finds_the_newer_release_download_ends_verified_and_the_current_one_is_not_offered()
    {
        Build("9.0.0");
        using var server = Process.Start(new ProcessStartInfo("bash", [Path.Combine(Feed, "feed.sh"), "serve", dir, "18431"]))!;
        try
        {
            // Waits for the feed server in 100 ms steps. After the 100th failed attempt the
            // SocketException escapes.
            for (var i = 0; ; i++)
                try { using var _ = new TcpClient("127.0.0.1", 18431); break; }
                catch (SocketException) when (i < 100) { await Task.Delay(100); }
            // Points the app's shared configuration at the local feed.
            AppSettings.Config.UpdateFeedUrl = "http://127.0.0.1:18431/manifest.json";

            var found = await OnlineUpdateService.CheckAsync();
            Assert.Equal("9.0.0", found!.Manifest.Version);
            var reports = new List<UpdateDownloadProgress>();
            var zip = await OnlineUpdateService.DownloadAsync(found, new ThrottledProgress<UpdateDownloadProgress>(reports.Add, _ => true, TimeSpan.Zero));
            // The last byte count must equal the manifest size and be followed by a single
            // verifying report.
            Assert.Equal(found.Manifest.Size, reports[^2].ReceivedBytes);
            Assert.True(reports[^1].Verifying);
            Assert.True(File.Exists(zip));

            // A package changed on the feed fails the hash and is not left behind.
            var published = Path.Combine(dir, found.Manifest.PackageUrl);
            var bytes = File.ReadAllBytes(published);
            // Only the last byte changes, so the size still matches and only the hash can catch
            // it.
            bytes[^1] ^= 1;
            File.WriteAllBytes(published, bytes);
            await Assert.ThrowsAsync<CryptographicException>(() => OnlineUpdateService.DownloadAsync(found));
            // The failed download removed the file at the path the good one had used.
            Assert.False(File.Exists(zip));

            // A manifest for the running version is not offered, so CheckAsync returns null.
            Build(OnlineUpdateService.CurrentVersion.ToString());
            Assert.Null(await OnlineUpdateService.CheckAsync());
        }
        finally { server.Kill(true); }
    }

    public void Dispose() => Directory.Delete(dir, true);

    private string Build(string version)
    {
        Run("bash", Path.Combine(Feed, "feed.sh"), "build", version, dir);
        return Path.Combine(dir, "manifest.json");
    }

    private static void Run(string file, params string[] args)
    {
        using var process = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so a full pipe cannot block the child.
        // Its text becomes the failure message.
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
    }

    private static string FindFeed()
    {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); ; d = d.Parent!)
            if (Directory.Exists(Path.Combine(d.FullName, "stubs", "update-feed"))) return Path.Combine(d.FullName, "stubs", "update-feed");
    }
}
