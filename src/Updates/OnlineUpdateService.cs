using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using ZenveTro.Localization;

namespace ZenveTro.Updates;

/// <summary>
/// Checks AppSettings.Config.UpdateFeedUrl (manifest.json, with manifest.json.sig beside it) for a
/// newer signed release, downloads and verifies its package, and installs it after the program
/// has closed.
/// </summary>
public static class OnlineUpdateService
{
    // Bounds buffered reads (manifest and signature); the package is streamed.
    private static readonly HttpClient Http = new() { MaxResponseContentBufferSize = 256 * 1024 };

    public static Version CurrentVersion { get; } = typeof(OnlineUpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>False when the feed address is empty: no automatic check then.</summary>
    public static bool IsConfigured => !string.IsNullOrWhiteSpace(AppSettings.Config.UpdateFeedUrl);

    /// <summary>
    /// Fetches and verifies the manifest and its signature; returns the update only when its
    /// version is newer than CurrentVersion. Throws with a user-facing message when the address
    /// is empty, the download fails or the signature/manifest is refused.
    /// </summary>
    public static async Task<FoundClientUpdate?> CheckAsync(CancellationToken token = default)
    {
        if (!IsConfigured)
            throw new InvalidOperationException(L.T("업데이트 주소가 설정되어 있지 않아 업데이트를 확인할 수 없습니다."));
        var feed = AppSettings.Config.UpdateFeedUrl.Trim();
        var json = await Http.GetByteArrayAsync(feed, token);
        var signature = await Http.GetByteArrayAsync(feed + ".sig", token);
        var manifest = ClientUpdateSecurity.VerifyManifest(json, signature);
        return Version.Parse(manifest.Version) > CurrentVersion ? new FoundClientUpdate(manifest, json, signature) : null;
    }

    /// <summary>
    /// Downloads the package into the temp folder, reporting progress and then Verifying while
    /// its size and SHA-256 are checked; returns the verified ZIP path. A package that fails is
    /// deleted.
    /// </summary>
    public static async Task<string> DownloadAsync(FoundClientUpdate update, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken token = default)
    {
        var manifest = update.Manifest;
        var zipPath = Path.Combine(Path.GetTempPath(), $"ZenveTro-{manifest.Version}.zip");
        try
        {
            var url = new Uri(new Uri(AppSettings.Config.UpdateFeedUrl.Trim()), manifest.PackageUrl);
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                response.EnsureSuccessStatusCode();
                await using var source = await response.Content.ReadAsStreamAsync(token);
                await using var target = File.Create(zipPath);
                var buffer = new byte[81920];
                var clock = Stopwatch.StartNew();
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, token)) > 0)
                {
                    // A package longer than the signed size is cut off here instead of filling the disk.
                    if ((received += read) > manifest.Size)
                        throw new InvalidDataException(L.T("업데이트 파일 크기가 서버 정보와 다릅니다."));
                    await target.WriteAsync(buffer.AsMemory(0, read), token);
                    progress?.Report(new UpdateDownloadProgress(received, manifest.Size, received / Math.Max(clock.Elapsed.TotalSeconds, 0.001)));
                }
            }
            progress?.Report(new UpdateDownloadProgress(manifest.Size, manifest.Size, 0, Verifying: true));
            await ClientUpdateSecurity.VerifyZipAsync(zipPath, manifest, token);
            return zipPath;
        }
        catch
        {
            File.Delete(zipPath);
            throw;
        }
    }

    /// <summary>
    /// Unpacks the verified package and starts a detached script that waits for this process to
    /// exit, mirrors the package over the program's folder and starts the program again. The
    /// caller closes the program right after with MainWindow.CloseForOnlineUpdate().
    /// </summary>
    public static void StartInstall(string zipPath)
    {
        var staging = Path.Combine(Path.GetTempPath(), "ZenveTro-update");
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        ZipFile.ExtractToDirectory(zipPath, staging);
        File.Delete(zipPath);
        var exe = Environment.ProcessPath!;
        // The folder is mirrored, so a package without the program at its top would empty it.
        if (!File.Exists(Path.Combine(staging, Path.GetFileName(exe))))
            throw new InvalidDataException(L.T("업데이트 패키지에 프로그램 파일이 없습니다."));
        var script = Path.Combine(Path.GetTempPath(), "ZenveTro-update.cmd");
        // Paths travel as arguments, so the script stays ASCII whatever the user folder is called.
        File.WriteAllText(script, """
            @echo off
            :wait
            tasklist /fi "PID eq %1" /nh | find "%1" >nul && (ping -n 2 127.0.0.1 >nul & goto wait)
            robocopy "%~2" "%~3" /mir /r:10 /w:1 >nul
            start "" /d "%~3" "%~4"
            rmdir /s /q "%~2"
            del "%~f0"
            """);
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        Process.Start(new ProcessStartInfo("cmd.exe", $"/d /s /c \"\"{script}\" {Environment.ProcessId} \"{staging}\" \"{folder}\" \"{exe}\"\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
