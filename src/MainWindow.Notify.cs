using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Renci.SshNet;
using ZenveTro.Localization;
using ZenveTro.Preview;
using ZenveTro.Updates;

namespace ZenveTro;

public partial class MainWindow
{
    /// <summary>
    /// The server appends one line per new file or folder: Unix seconds, F or D, and the FTP path,
    /// separated by tabs (README "New-file log and search index").
    /// </summary>
    private const string NewFileEventLogPath = "/var/log/new-files.log";

    private SshClient? _newFileSsh;
    private NewFilesWindow? _newFilesWindow;
    private PreviewWindow? _previewWindow;
    private WebShareWindow? _webShareWindow;
    private DispatcherTimer? _newFileTimer;
    private CancellationTokenSource? _newFileCts;

    #region 신규파일 알림
    /// <summary>Checks right after login, then once a minute.</summary>
    private void StartNewFileChecks(bool otherAccount)
    {
        // A new login drops the previous account's client and timer; another server or account
        // also its events, which "go to" would not find there.
        DisposeNewFileSsh();
        if (otherAccount)
        {
            _newFileEvents.Clear();
            _seenNewFileEventKeys.Clear();
            UpdateNewFileButton();
        }
        _dismissedNewFileEventKeys.UnionWith(AppSettings.Config.DismissedNewFileEvents);
        var token = (_newFileCts = new CancellationTokenSource()).Token;
        _newFileTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _newFileTimer.Tick += async (_, _) => await RunNewFileCheckAsync(token, notify: true);
        _newFileTimer.Start();
        // The first check only fills the list; balloons are for files that arrive afterwards.
        _ = RunNewFileCheckAsync(token, notify: false);
    }

    private async Task RunNewFileCheckAsync(CancellationToken token, bool notify)
    {
        try { await _newFilePollLock.WaitAsync(token); }
        catch (OperationCanceledException) { return; }
        try { await CheckNewFileEventsAsync(token, notify); }
        finally { _newFilePollLock.Release(); }
    }

    private void DisposeNewFileSsh()
    {
        _newFileTimer?.Stop();
        _newFileCts?.Cancel();
        try { _newFileSsh?.Dispose(); } catch { }
        _newFileSsh = null;
    }

    /// <summary>
    /// SSH with the login account on port 59122. The first connection after a login records the
    /// server's host key; later connections must present the same key.
    /// </summary>
    private async Task<SshClient> ConnectLoginSshAsync(CancellationToken token)
    {
        var (client, key) = await RemoteCopy.SshServerCopySession.ConnectClientAsync(_host, _user, _pass, _loginSshHostKey, token, 59122);
        if (_loginSshHostKey.Length == 0) _loginSshHostKey = key;
        return client;
    }

    /// <summary>The client is kept between checks and opened again once it has dropped.</summary>
    private async Task<string> ReadNewFileEventLogAsync(CancellationToken token)
    {
        if (_newFileSsh is not { IsConnected: true })
        {
            _newFileSsh?.Dispose();
            var connected = await ConnectLoginSshAsync(token);
            // A new login or the close during the connect has let go of this check: its client is not kept.
            if (token.IsCancellationRequested) { connected.Dispose(); throw new OperationCanceledException(token); }
            _newFileSsh = connected;
        }
        var client = _newFileSsh;
        try
        {
            // Only the tail is read; older lines fall outside the 24-hour window anyway.
            return await Task.Run(() =>
            {
                using var cmd = SshReadCommand.Run(client, $"tail -n 2000 {NewFileEventLogPath} 2>/dev/null");
                return cmd.Result;
            }, token);
        }
        // Logout and close dispose the client under a running read: that is a cancellation.
        catch (Exception) when (token.IsCancellationRequested)
        {
            throw new OperationCanceledException(token);
        }
    }

    /// <summary>"1767225600\tF\t/docs/a.txt" gives a file event; any other shape gives null.</summary>
    private static NewFileEvent? ParseNewFileEvent(string line)
    {
        var parts = line.Split('\t', 3);
        // Unsigned seconds keep a stray number inside the range DateTimeOffset accepts.
        if (parts.Length != 3 || !uint.TryParse(parts[0], out var seconds) || parts[1] is not ("F" or "D")
            || !parts[2].StartsWith('/') || parts[2].TrimEnd('/').Length == 0 || parts[2].Contains('\0'))
        {
            return null;
        }
        var path = parts[2].TrimEnd('/');
        // The line itself is the event's key, so the same line read again is the same event.
        return new NewFileEvent
        {
            EventKey = line,
            FtpPath = path,
            Name = path[(path.LastIndexOf('/') + 1)..],
            IsDirectory = parts[1] == "D",
            Timestamp = DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
        };
    }

    /// <summary>The same file or folder, whichever event reported it.</summary>
    private static string GetNewFileIdentityKey(NewFileEvent item) =>
        (item.IsDirectory ? "D|" : "F|") + NormalizeRemotePath(item.FtpPath);

    /// <summary>
    /// Every event is marked seen at once, so one of our own uploads stays hidden after its
    /// suppression expires. Paths under a dot name (another client's upload stage or backup, the
    /// trash) are left out, as browsing hides them. The list keeps the newest first.
    /// </summary>
    private void MergeNewFileEvents(IEnumerable<NewFileEvent> parsed, List<NewFileEvent> actuallyNew)
    {
        foreach (var item in parsed)
        {
            if (_dismissedNewFileEventKeys.Contains(item.EventKey) || !_seenNewFileEventKeys.Add(item.EventKey) || IsOwnUploadedEvent(item)
                || HasHiddenRemotePathSegment(item.FtpPath))
            {
                continue;
            }
            actuallyNew.Add(item);
            _newFileEvents.Insert(0, item);
        }
        UpdateNewFileButton();
    }

    private void ShowNewFileNotification(IReadOnlyList<NewFileEvent> items)
    {
        ShowNewFileTrayNotification(items);
        UpdateNewFileButton();
    }

    /// <summary>Keys older than the 24-hour window are not saved again; their events never come back.</summary>
    private void SaveDismissedNewFileEvents()
    {
        var cutoff = DateTime.Now.AddHours(-24);
        AppSettings.Config.DismissedNewFileEvents = _dismissedNewFileEventKeys
            .Where(key => ParseNewFileEvent(key)?.Timestamp >= cutoff)
            .ToList();
        AppSettings.SaveConfig();
    }
    #endregion

    #region 검색
    private void MenuSearch_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_host) || string.IsNullOrWhiteSpace(_user))
        {
            UiDialogHelper.ShowNotice(this, L.T("검색"), L.T("먼저 BRIRAVAN Station 서버에 로그인해 주세요."));
            return;
        }

        var window = new SearchWindow(SearchIndexAsync) { Owner = this };
        if (WindowPolicy.Prepare(window).ShowDialog() == true && window.SelectedPath is { } path)
        {
            // A result is opened like a new-file event: its folder is loaded and the entry selected.
            _ = NavigateToNewFileEventAsync(new NewFileEvent { FtpPath = path, IsDirectory = window.SelectedIsDirectory });
        }
    }

    /// <summary>
    /// Runs the server's index search with the keyword as one single-quoted argument; a quote
    /// inside it is closed, escaped and reopened, so "it's" becomes 'it'\''s'.
    /// </summary>
    private async Task<IReadOnlyList<SearchItem>> SearchIndexAsync(string keyword)
    {
        using var client = await ConnectLoginSshAsync(CancellationToken.None);
        var text = await Task.Run(() =>
        {
            using var cmd = SshReadCommand.Run(client, "index-search " + RemoteCopy.SshServerCopySession.Quote(keyword));
            return cmd.Result.Length > 0 ? cmd.Result
                : throw new InvalidOperationException(cmd.Error.Trim() is { Length: > 0 } error ? error : L.T("검색 중 오류가 발생했습니다."));
        });
        var response = JsonSerializer.Deserialize<IndexSearchResponse>(text);
        if (response is not { ok: true })
        {
            throw new InvalidOperationException(response?.error ?? L.T("검색 중 오류가 발생했습니다."));
        }
        if (response.limited)
        {
            Log(L.T("검색 결과가 많아 일부만 표시합니다."));
        }
        // As in browsing, a root login does not see results outside its area, and dot names stay hidden.
        return (response.results ?? [])
            .Where(x => TryGetAllowedRemotePath(x.path, out _) && !HasHiddenRemotePathSegment(x.path))
            .Select(x => new SearchItem { Name = x.name, FullPath = x.path, IsDirectory = x.is_dir })
            .ToList();
    }
    #endregion

    #region 온라인 업데이트
    /// <summary>At start the check stays quiet unless a newer release is found.</summary>
    private async void MainWindow_OnlineUpdateLoaded(object sender, RoutedEventArgs e)
    {
        Loaded -= MainWindow_OnlineUpdateLoaded;
        if (!OnlineUpdateService.IsConfigured) return;
        try
        {
            if (await OnlineUpdateService.CheckAsync() is { } found) await OfferOnlineUpdateAsync(found);
        }
        catch (Exception ex)
        {
            Log(L.F($"업데이트 확인 실패: {ex.Message}"));
        }
    }

    /// <summary>Nothing new, a failed check and an empty feed address are all said in the window.</summary>
    private async void MenuOnlineUpdate_Click(object sender, RoutedEventArgs e)
    {
        FoundClientUpdate? found = null;
        string? message = null;
        try { found = await OnlineUpdateService.CheckAsync(); }
        catch (Exception ex)
        {
            message = OnlineUpdateService.IsConfigured ? L.F($"업데이트 확인 실패: {ex.Message}") : ex.Message;
        }

        if (found is null)
        {
            WindowPolicy.Prepare(new OnlineUpdateWindow(this, null, message)).ShowDialog();
            return;
        }
        await OfferOnlineUpdateAsync(found);
    }

    /// <summary>
    /// The window refuses to install while transfers run. Installing downloads and verifies the
    /// package with its progress in the log, starts the installer and closes this window for it.
    /// </summary>
    private async Task OfferOnlineUpdateAsync(FoundClientUpdate found)
    {
        if (WindowPolicy.Prepare(new OnlineUpdateWindow(this, found)).ShowDialog() != true) return;
        try
        {
            var progress = new ThrottledProgress<UpdateDownloadProgress>(
                p => Log(p.Verifying
                    ? L.T("업데이트 파일 검증 중...")
                    : L.F($"업데이트 다운로드 {p.ReceivedBytes * 100 / Math.Max(1, p.TotalBytes)}%")),
                p => p.Verifying,
                TimeSpan.FromSeconds(1));
            var zipPath = await OnlineUpdateService.DownloadAsync(found, progress);
            OnlineUpdateService.StartInstall(zipPath);
            CloseForOnlineUpdate();
        }
        catch (Exception ex)
        {
            Log(L.F($"업데이트 설치 실패: {ex.Message}"));
            UiDialogHelper.ShowNotice(this, L.T("온라인 업데이트"), ex.Message, isError: true);
        }
    }
    #endregion
}
