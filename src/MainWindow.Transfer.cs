/*
 * Runs the main window's FTP transfer queue and its remote trash folder. StartTransfer adds each
 * item to the shared TransferQueue and the active index, puts a TransferTaskInfo on the locked
 * task queue, and starts ProcessQueueAsync. ProcessQueueAsync runs one task at a time behind the
 * _isProcessingQueue flag, then either restarts itself or calls TryCompleteTransferBatch on the
 * dispatcher. Closing the transfer window sets _cancelAllTransfer, bumps the batch version and
 * cancels _transferCts, so queued and late tasks are dropped. Trash support renames remote items
 * into a trash folder, using names that encode the origin folder, a timestamp and the original
 * name, and decodes those names for display.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenveTro.Localization;

namespace ZenveTro;

public partial class MainWindow
{
    /// <summary>
    /// Snapshot of one queued transfer. Host and user are taken when it is queued, and BatchVersion
    /// ties it to the batch that created it.
    /// </summary>
    private sealed class TransferTaskInfo
    {
        public long? SizeHint;
        public string Host = "";
        public string User = "";
        public string LocalPath = "";
        public string RemotePath = "";
        public bool IsUpload;
        public bool IsDirectory;
        public TransferItem? QItem;
        public long BatchVersion;
    }

    // --- 엄격한 일괄 전송 완료 판정 ---
    private void TryCompleteTransferBatch()
    {
        // Reads UI-bound TransferQueue and the window, so calls from other threads are queued onto
        // the dispatcher and return at once.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(TryCompleteTransferBatch);
            return;
        }

        TryFinishRetiredTransfer();
        // A batch is not judged while it is cancelled or builders are still adding items. The one
        // exception is storage stopped with the window open, nothing processing and no builders,
        // which reports a stopped batch.
        if (_cancelAllTransfer || Volatile.Read(ref _activeTransferQueueBuilders) > 0)
        {
            if (_storageStopped && _transferWindow != null && !_isProcessingQueue && Volatile.Read(ref _activeTransferQueueBuilders) == 0)
            {
                _transferWindow?.SetBatchCompleted(true);
                NotifyTransferBatchResult(stopped: true);
            }
            return;
        }

        lock (_transferTaskQueue)
        {
            // A running processor or a queued task can still change item statuses, so completion
            // waits for both to finish.
            if (_isProcessingQueue || _transferTaskQueue.Count > 0) return;
        }

        // An empty queue marks the window completed but sends no notification.
        if (TransferQueue.Count == 0)
        {
            _transferWindow?.SetBatchCompleted(true);
            return;
        }

        // Every item must be in a final status (done, skipped, failed, error or cancelled). Any
        // waiting or running item returns early, and a later call retries.
        bool allDone = TransferQueue.All(t => t.Status is "완료" or "건너뜀" or "실패" or
            "에러" or "오류" or "취소됨");
        if (!allDone) return;

        // The listing cache is cleared here, so the next batch lists remote folders again instead
        // of using names from this batch.
        ClearUploadRemoteListingCache();
        DisposeCapacitySessionAsync();
        _ = Task.Run(FlushOwnUploadedSuppressions);
        _transferWindow?.SetBatchCompleted(true);
        NotifyTransferBatchResult(stopped: false);
        TryAutoCloseTransferWindow();
    }

    private void NotifyTransferBatchResult(bool stopped)
    {
        // Create gets the completed count, the baseline counted before this batch, the shown flag
        // and the stop state, and returns null when no notice is due.
        TransferCompletionNotice? notice = TransferCompletionNotice.Create(
            TransferQueue.Count(t => t.Status == L.K("완료")),
            _transferCompletedBaseline,
            _transferCompletionDialogShown,
            stopped);
        if (notice == null) return;

        // Once a notice is shown the flag is set, and the next StartTransfer uses it to start a
        // new baseline.
        _transferCompletionDialogShown = true;
        ShowTransferCompleteTrayNotification(notice.Completed, notice.Stopped);
    }

    private void TryAutoCloseTransferWindow()
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(TryAutoCloseTransferWindow);
            return;
        }

        // Auto-close needs the setting on, no cancellation, no builders still adding and a loaded
        // window.
        if (!AppSettings.Config.AutoCloseTransferWindow ||
            _cancelAllTransfer ||
            Volatile.Read(ref _activeTransferQueueBuilders) > 0 ||
            _transferWindow == null || !_transferWindow.IsLoaded)
        {
            return;
        }

        bool anyTransfer = TransferQueue.Count > 0;
        // Closes only a non-empty queue that is all in final statuses with no failure or error.
        // Skipped or cancelled items still allow it.
        bool allComplete = anyTransfer &&
            TransferQueue.All(t => t.Status is "완료" or "건너뜀" or "실패" or "에러" or "오류" or "취소됨");
        bool hasFailure = TransferQueue.Any(t => t.Status is "실패" or "에러" or "오류");
        if (!allComplete || hasFailure) return;

        // Exceptions from Close are swallowed, so auto-close never fails the caller.
        try { _transferWindow.Close(); } catch { }
    }

    private void StartTransfer(string localPath, string remotePath, bool isUpload, bool isDirectory,
        long batchVersion, long? sizeHint = null)
    {
        // Without a ready connection, or when the batch version is stale, the request is silently
        // dropped.
        if (_ftpClient == null || !_ftpConnectionReady || IsTransferBatchCancelled(batchVersion))
            return;

        // The first item after a notice starts a new baseline. If 5 items were done and notified,
        // the baseline becomes 5, so the next notice counts only items finished after that.
        if (_transferCompletionDialogShown)
        {
            _transferCompletedBaseline = TransferQueue.Count(t => t.Status == L.K("완료"));
            _transferCompletionDialogShown = false;
        }

        string fileName = Path.GetFileName(localPath);
        var qItem = new TransferItem
        {
            LocalPath = localPath,
            RemotePath = remotePath,
            FileName = fileName,
            Direction = isUpload ? L.K("업로드") : L.K("다운로드"),
            Status = L.K("대기"),
            IsDirectory = isDirectory,
            FileIcon = ShellIconHelper.GetIcon(fileName, isDirectory)
        };

        // The index is keyed by the local and remote path pair, so a request duplicating a pending
        // pair is ignored before any queue item is added.
        if (!_activeTransferIndex.TryAdd(localPath, remotePath, qItem)) return;
        _transferWindow?.SetBatchCompleted(false);
        TransferQueue.Add(qItem);

        if (_transferWindow == null || !_transferWindow.IsLoaded || !_transferWindow.IsVisible)
            ShowTransferWindow();

        // Cancellation is checked again after the window is shown. In that case only the index
        // entry is removed; the item already in TransferQueue stays.
        if (IsTransferBatchCancelled(batchVersion))
        {
            _activeTransferIndex.Remove(localPath, remotePath, qItem);
            return;
        }

        lock (_transferTaskQueue)
        {
            _transferTaskQueue.Enqueue(new TransferTaskInfo
            {
                SizeHint = sizeHint,
                Host = _host,
                User = _user,
                LocalPath = localPath,
                RemotePath = remotePath,
                IsUpload = isUpload,
                IsDirectory = isDirectory,
                QItem = qItem,
                BatchVersion = batchVersion
            });
        }
        // Fire-and-forget. If a processor is already running, this call returns at once and the
        // running loop picks up the new task.
        _ = ProcessQueueAsync();
    }

    private void ShowTransferWindow()
    {
        // While a closed window's work is still draining (retiring), no new window is opened.
        if (_transferRetiring) return;

        if (_transferWindow == null || !_transferWindow.IsLoaded)
        {
            // Each window gets a fresh cancellation source, and the previous one is disposed.
            _transferCts?.Dispose();
            _transferCts = new CancellationTokenSource();
            _transferWindow = new TransferWindow(TransferQueue)
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            // The blocker is disposed here only when Show throws.
            var blocker = BlockMainWhileOpen(_transferWindow);
            _transferWindow.AutoCloseChecked = AppSettings.Config.AutoCloseTransferWindow;
            _transferWindow.Closed += (s, e) =>
            {
                // The close is treated as stopped if the user cancelled, transfers are still
                // active, or builders are still adding items.
                var win = s as TransferWindow;
                bool userCancelled = win?.UserCancelledTransfer ?? false;
                bool stopped = userCancelled || HasActiveTransfers() || Volatile.Read(ref _activeTransferQueueBuilders) > 0;
                NotifyTransferBatchResult(stopped);
                // The retiring flag stays set while a processor or builder is still running.
                // Everything is then cancelled by the flag, a version bump (so pending
                // StartTransfer calls with the old version are dropped) and the token.
                _transferRetiring = _isProcessingQueue || Volatile.Read(ref _activeTransferQueueBuilders) > 0;
                _cancelAllTransfer = true;
                Interlocked.Increment(ref _transferBatchVersion);
                _transferCts?.Cancel();
                _transferCompletionDialogShown = false;
                _transferCompletedBaseline = 0;
                if (win != null)
                {
                    AppSettings.Config.AutoCloseTransferWindow = win.AutoCloseChecked;
                    menuAutoCloseTransfer.IsChecked = AppSettings.Config.AutoCloseTransferWindow;
                    AppSettings.SaveConfig();
                }
                // The field is cleared only if it still refers to the window being closed.
                if (_transferWindow == win) _transferWindow = null;
                CleanUpTransferQueue();
                // The capacity session is disposed right away only when nothing is retiring.
                if (!_transferRetiring) _ = DisposeCapacitySessionAsync();
                MenuRefresh_Click(null, null);
                // Runs at idle priority, after the close has been handled.
                if (userCancelled) Dispatcher.BeginInvoke(RestoreFromTrayOrActivate, DispatcherPriority.ApplicationIdle);
            };
            try
            {
                Localization.WindowPolicy.Prepare(_transferWindow).Show();
            }
            catch
            {
                // On a failed Show, the block on the main window is released and the field reset
                // before the exception is rethrown.
                blocker.Dispose(); _transferWindow = null; throw;
            }
        }
        else
        {
            // 전송창이 숨겨진 상태라면 보여주기
            if (!_transferWindow.IsVisible)
                Localization.WindowPolicy.Prepare(_transferWindow).Show();

            // 비밀번호 팝업 등이 열려 있으면 Activate() 호출을 생략하여 WPF 포커스 스틸 충돌 방지
            bool hasModalChild = _transferWindow.OwnedWindows.OfType<Window>().Any(window => window.IsVisible);
            // Activation is skipped while the window is disabled or owns a visible child window.
            if (_transferWindow.IsEnabled && !hasModalChild)
                _transferWindow.Activate();
        }
    }

    private async Task ProcessQueueAsync()
    {
        // Check-and-set under the queue lock lets only one processor loop run at a time.
        lock (_transferTaskQueue)
        {
            if (_isProcessingQueue) return;
            _isProcessingQueue = true;
        }

        bool remoteChanged = false;
        bool localChanged = false;

        try
        {
            while (true)
            {
                // 회수 중에는 새 세션을 시작하지 않고 큐 항목만 정리한다.
                if (_transferRetiring || _cancelAllTransfer || (_transferCts?.IsCancellationRequested ?? false))
                {
                    lock (_transferTaskQueue)
                    {
                        while (_transferTaskQueue.Count > 0)
                        {
                            var cancelled = _transferTaskQueue.Dequeue();
                            _activeTransferIndex.Remove(cancelled.LocalPath, cancelled.RemotePath, cancelled.QItem);
                            cancelled.QItem.Status = L.K("취소됨");
                            cancelled.QItem.SpeedStr = L.K("취소됨");
                        }
                    }
                    break;
                }

                TransferTaskInfo? taskInfo = null;
                lock (_transferTaskQueue)
                {
                    if (_transferTaskQueue.Count > 0)
                        taskInfo = _transferTaskQueue.Dequeue();
                }

                // An empty queue with builders still adding items polls every 25 ms. Otherwise the
                // loop ends.
                if (taskInfo == null)
                {
                    if (Volatile.Read(ref _activeTransferQueueBuilders) <= 0) break;
                    await Task.Delay(25);
                    continue;
                }

                // The index entry is removed even if the transfer throws. The exception then
                // leaves the loop through the outer finally.
                try
                {
                    await ProcessSingleTransferAsync(taskInfo);
                }
                finally
                {
                    _activeTransferIndex.Remove(taskInfo.LocalPath, taskInfo.RemotePath, taskInfo.QItem);
                }

                // Only completed items decide which side is refreshed: uploads refresh the remote
                // listing, downloads the local one.
                if (taskInfo.QItem.Status == L.K("완료"))
                {
                    if (taskInfo.IsUpload)
                        remoteChanged = true;
                    else
                        localChanged = true;
                }
            }
        }
        finally
        {
            // The refresh is skipped when the batch was cancelled. A refresh error is logged, not
            // rethrown.
            if (!_cancelAllTransfer && !(_transferCts?.IsCancellationRequested ?? false))
            {
                try
                {
                    if (remoteChanged)
                    {
                        await LoadRemoteDirectory(_currentRemotePath);
                        await RefreshRemoteTreeNode(_currentRemotePath);
                    }
                    if (localChanged)
                    {
                        LoadLocalDirectory(_currentLocalPath);
                        RefreshLocalTreeNode(_currentLocalPath);
                    }
                }
                catch (Exception ex)
                {
                    Log(L.KF($"전송 완료 후 목록 갱신 오류: {GetFtpExceptionDetails(ex)}"));
                }
            }

            TryFinishRetiredTransfer();
            bool hasMore;
            // The flag is cleared and the queue checked under the same lock. A task enqueued while
            // the loop was ending, whose own ProcessQueueAsync returned because the flag was still
            // set, is picked up here through hasMore.
            lock (_transferTaskQueue)
            {
                _isProcessingQueue = false;
                TryFinishRetiredTransfer();
                hasMore = _transferTaskQueue.Count > 0 &&
                          !_cancelAllTransfer && !(_transferCts?.IsCancellationRequested ?? false);
            }
            if (hasMore)
                _ = ProcessQueueAsync();
            else
                Dispatcher.Invoke(TryCompleteTransferBatch);
        }
    }

    /// <summary>
    /// Normalises to forward slashes and a leading slash, drops trailing slashes, then splits at
    /// the last slash. "dir\\a.txt" gives ("/dir", "a.txt"), "/a/" gives ("/", "a"), and both ""
    /// and "/" give ("/", "").
    /// </summary>
    private static (string Parent, string Name) SplitRemoteUploadPath(string remotePath)
    {
        string path = (remotePath ?? string.Empty).Replace('\\', '/');
        if (path.Length == 0)
            return ("/", string.Empty);

        if (!path.StartsWith('/')) path = "/" + path;
        path = path.TrimEnd('/');
        int slash = path.LastIndexOf('/');
        if (slash < 0)
            return ("/", path);
        if (slash == 0)
            return ("/", path[1..]);
        return (path[..slash], path[(slash + 1)..]);
    }

    private async Task<bool> UploadRemotePathExistsCachedAsync(string remotePath)
    {
        var (parent, name) = SplitRemoteUploadPath(remotePath);
        // An empty name (the root) is reported as existing.
        if (string.IsNullOrEmpty(name))
            return true;

        lock (_uploadRemoteListingCacheLock)
        {
            // Cached lookups are per parent folder and compared ordinally, so "A.txt" and "a.txt"
            // are different names.
            if (_uploadRemoteListingCache.TryGetValue(parent, out var cachedNames))
                return cachedNames.Contains(name);
        }

        try
        {
            var listing = await ExecuteFtpReadAsync(
                () => _ftpClient!.GetListing(FtpPathPolicy.Checked(parent)),
                () => !_cancelAllTransfer && !(_transferCts?.IsCancellationRequested ?? false));

            // On a miss, the parent is listed once and its child names become that parent's cache
            // entry.
            var children = new HashSet<string>(
                listing.Where(item => !string.IsNullOrEmpty(item.Name)).Select(item => item.Name),
                StringComparer.Ordinal);
            lock (_uploadRemoteListingCacheLock)
            {
                // 폴더를 충돌 확인한 뒤 만든 항목도 이 시점부터 같은 조회 묶음 안에서 볼 수 있게 한다.
                if (_uploadRemoteListingCache.TryGetValue(parent, out var ownNames))
                    children.UnionWith(ownNames);
                _uploadRemoteListingCache[parent] = children;
                return children.Contains(name);
            }
        }
        catch
        {
            // 권한 또는 프로토콜 때문에 목록 조회가 막힌 서버는 이 경로의 실제 존재 여부를 직접 확인한다.
            return await ExecuteFtpReadAsync(async () =>
            {
                return await _ftpClient!.FileExists(FtpPathPolicy.Checked(remotePath))
                    || await _ftpClient!.DirectoryExists(FtpPathPolicy.Checked(remotePath));
            }, () => !_cancelAllTransfer && !(_transferCts?.IsCancellationRequested ?? false));
        }
    }

    /// <summary>
    /// A name is added only when its parent is already cached. An uncached parent is listed from
    /// the server on its next lookup.
    /// </summary>
    private void MarkUploadRemotePathInCache(string remotePath)
    {
        var (parent, name) = SplitRemoteUploadPath(remotePath);
        if (string.IsNullOrEmpty(name))
            return;

        lock (_uploadRemoteListingCacheLock)
        {
            if (_uploadRemoteListingCache.TryGetValue(parent, out var names))
                names.Add(name);
        }
    }

    private void ClearUploadRemoteListingCache()
    {
        lock (_uploadRemoteListingCacheLock)
            _uploadRemoteListingCache.Clear();
    }

    private void SelectRemoteTreePathWithoutNavigation(string path)
    {
        var item = FindTreeViewItem(tvRemote.Items, path, false);
        if (item == null)
            return;

        // The counter is raised only while the selection changes, and restored in finally even if
        // selecting throws.
        _remoteTreeNavigationSuppression++;
        try
        {
            item.IsSelected = true;
            item.BringIntoView();
        }
        finally
        {
            _remoteTreeNavigationSuppression--;
        }
    }

    /// <summary>
    /// A root login keeps the trash under /home; other logins use the root of their FTP view.
    /// </summary>
    private string RemoteTrashPath => IsRootLogin ? "/home/.trash" : "/.trash";

    private bool IsRemoteTrashMode =>
        string.Equals(NormalizeRemotePath(_currentRemotePath ?? "/"), RemoteTrashPath, StringComparison.Ordinal);

    /// <summary>
    /// "/" maps to an empty string; "/a/b/" maps to "a/b", assuming NormalizeRemotePath keeps those
    /// segments.
    /// </summary>
    private static string GetRemoteDirectoryRelativeToHome(string remotePath)
    {
        string normalized = NormalizeRemotePath(remotePath ?? "/");
        return normalized == "/" ? string.Empty : normalized.Trim('/');
    }

    /// <summary>
    /// Builds "v2~&lt;data&gt;~&lt;time&gt;~&lt;name&gt;". The data part is UTF-8 "home:" plus the
    /// folder in URL-safe Base64 with padding removed, so it holds no '~', '/' or '='. The original
    /// name goes last, so it may contain '~'.
    /// </summary>
    private static string EncodePhpTrashName(string originDirectory, string originalName, long unixTime)
    {
        string raw = $"home:{originDirectory}";
        string encoded = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(raw))
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
        return L.F($"v2~{encoded}~{unixTime}~{originalName}");
    }

    private static bool TryDecodePhpTrashName(string trashName, out string originDirectory, out string originalName)
        => TryDecodePhpTrashName(trashName, out originDirectory, out originalName, out _);

    /// <summary>
    /// Accepts the v2 form and an older "&lt;base64&gt;__&lt;time&gt;__&lt;name&gt;" form. On
    /// failure it returns false, and originalName may be the raw name or the parsed name part.
    /// </summary>
    private static bool TryDecodePhpTrashName(string trashName, out string originDirectory, out string originalName, out long deletedUnixTime)
    {
        originDirectory = string.Empty;
        originalName = trashName;
        deletedUnixTime = 0;

        string encoded;
        if (trashName.StartsWith("v2~", StringComparison.Ordinal))
        {
            // A limit of 4 parts keeps any '~' inside the original name. "v2~x~5~a~b" gives the
            // name "a~b".
            var parts = trashName.Split(['~'], 4);
            if (parts.Length != 4 || !long.TryParse(parts[2], out deletedUnixTime))
                return false;

            encoded = parts[1].Replace('-', '+').Replace('_', '/');
            // Base64 length must be 0, 2 or 3 modulo 4 before padding. A length of 10 gains two
            // '=' to reach 12, and remainder 1 cannot be valid.
            int remainder = encoded.Length % 4;
            if (remainder == 1)
                return false;
            if (remainder > 0)
                encoded = encoded.PadRight(encoded.Length + (4 - remainder), '=');
            originalName = parts[3];
        }
        else
        {
            var parts = trashName.Split(["__"], 3, StringSplitOptions.None);
            if (parts.Length != 3 || !long.TryParse(parts[1], out deletedUnixTime))
                return false;
            encoded = parts[0];
            originalName = parts[2];
        }

        try
        {
            string raw = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            // The decoded text must start with the "home:" marker. The folder after it is trimmed
            // of slashes, and an empty original name counts as failure.
            if (!raw.StartsWith("home:", StringComparison.Ordinal))
                return false;
            originDirectory = raw["home:".Length..].Replace('\\', '/').Trim('/');
            return originalName.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private void BtnTrashDeleteInfo_Click(object sender, RoutedEventArgs e)
    {
        if (!IsRemoteTrashMode) return;
        // Exactly one selected entry is required; several selected entries show the same prompt as
        // none.
        var selected = lvRemote.SelectedItems.Count == 1 ? lvRemote.SelectedItem as FileItem : null;
        if (selected == null)
        {
            BriravanMessageBox.Show(L.T("삭제 정보를 확인할 항목 하나를 선택해 주세요."), L.T("삭제 정보"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The name on the server is the last path segment, not the displayed name, which may
        // already be decoded.
        string actualName = selected.FullPath.Split('/').Last();
        if (!TryDecodePhpTrashName(actualName, out string originDir, out string originalName, out long deletedUnix))
        {
            BriravanMessageBox.Show(L.T("이 항목에는 삭제 정보가 저장되어 있지 않습니다."), L.T("삭제 정보"),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            string originPath = string.IsNullOrEmpty(originDir) ? "/" : $"/{originDir}";
            // FromUnixTimeSeconds throws ArgumentOutOfRangeException for seconds outside years 1
            // to 9999, which the catch below turns into a warning.
            string deletedAt = DateTimeOffset.FromUnixTimeSeconds(deletedUnix)
                .ToLocalTime()
                .ToString("yyyy-MM-dd HH:mm:ss");
            BriravanMessageBox.Show(
                L.C(L.C(L.C(L.F($"이름: {originalName}\n"), L.F($"종류: {(selected.IsDirectory ? L.T("폴더") : L.T("파일"))}\n")), L.F($"원래 폴더: {originPath}\n")), L.F($"삭제 시간: {deletedAt}")),
                L.T("삭제 정보"), MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (ArgumentOutOfRangeException)
        {
            BriravanMessageBox.Show(L.T("삭제 시간이 올바르지 않아 정보를 표시할 수 없습니다."), L.T("삭제 정보"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private static string GetTrashDisplayName(string actualName)
    {
        return TryDecodePhpTrashName(actualName, out _, out var originalName) ? originalName : actualName;
    }

    private async Task EnsureRemoteTrashExistsAsync()
    {
        if (_ftpClient == null) return;
        await ExecuteFtpAsync(async () =>
        {
            if (!await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(RemoteTrashPath)))
                await _ftpClient.CreateDirectory(FtpPathPolicy.Checked(RemoteTrashPath));
        });
    }

    /// <summary>
    /// Tries the current Unix time, then +1, +2, and so on, up to 1000 names, each checked as both
    /// file and folder. The stored time can therefore be up to 999 seconds later than the real
    /// deletion. It throws when all 1000 are taken.
    /// </summary>
    private async Task<string> CreateUniqueTrashPathAsync(string originalName)
    {
        string originDir = GetRemoteDirectoryRelativeToHome(_currentRemotePath);
        long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        for (int i = 0; i < 1000; i++)
        {
            string path = $"{RemoteTrashPath}/{EncodePhpTrashName(originDir, originalName, timestamp + i)}";
            bool exists = await ExecuteFtpAsync(async () =>
                await _ftpClient!.FileExists(FtpPathPolicy.Checked(path)) ||
                await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(path)));
            if (!exists) return path;
        }
        throw new InvalidOperationException(L.T("휴지통 파일명을 만들 수 없습니다."));
    }

    private async Task MoveRemoteItemToTrashAsync(FileItem item)
    {
        await EnsureRemoteTrashExistsAsync();
        string trashPath = await CreateUniqueTrashPathAsync(item.Name);
        // The item is moved into the trash with one server-side rename, so no data is transferred.
        await ExecuteFtpAsync(async () => await (_ftpClient ?? throw new InvalidOperationException(L.T("FTP 연결을 확인할 수 없습니다."))).Rename(
            FtpPathPolicy.Checked(item.FullPath), FtpPathPolicy.Checked(trashPath)));
        Log(L.F($"휴지통 이동: {item.Name}"));
    }

    private async Task EnsureRemoteDirectoryAsync(string path)
    {
        // "/" and blank paths need nothing created.
        if (path == "/" || string.IsNullOrWhiteSpace(path))
            return;

        if (!TryGetAllowedRemotePath(path, out var normalized))
            throw new UnauthorizedAccessException(L.T("root 계정은 /home 바깥 또는 /home/admin 경로를 만들 수 없습니다."));
        path = normalized;

        // Each prefix is checked in turn: "/a/b" checks "/a" and then "/a/b", and creates only the
        // missing ones.
        string[] parts = path.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        string current = "";
        foreach (string part in parts)
        {
            current += "/" + part;
            if (!await ExecuteFtpAsync(() =>
                _ftpClient!.DirectoryExists(FtpPathPolicy.Checked(current))))
            {
                // The own-operation scope lasts for this iteration. The upload event is registered
                // both before and after the create call.
                using var _ = _ownFileOperations.Begin(current, directory: true);
                RegisterOwnUploadedEvent(current, isDirectory: true);
                await ExecuteFtpAsync(() =>
                    _ftpClient!.CreateDirectory(FtpPathPolicy.Checked(current)));
                RegisterOwnUploadedEvent(current, isDirectory: true);
            }
        }
    }

    private async void BtnRemoteTrash_Click(object sender, RoutedEventArgs e)
    {
        // The handler is async void, so every failure is caught and logged here instead of
        // escaping to the dispatcher.
        try
        {
            await EnsureRemoteTrashExistsAsync();
            await LoadRemoteDirectory(RemoteTrashPath);
            SelectRemoteTreePathWithoutNavigation(RemoteTrashPath);
        }
        catch (Exception ex)
        {
            Log(L.F($"휴지통 열기 오류: {ex.Message}"));
            BriravanMessageBox.Show(L.T("휴지통을 열 수 없습니다."), L.T("휴지통"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BtnTrashRestore_Click(object sender, RoutedEventArgs e)
    {
        if (_isOperationInProgress || !IsRemoteTrashMode || lvRemote.SelectedItems.Count == 0)
            return;
        // The ".." entry is excluded. The list is captured before confirmation and handed
        // unchanged to the trash operation.
        var selected = lvRemote.SelectedItems.Cast<FileItem>().Where(x => x.Name != "..").ToList();
        if (selected.Count == 0 || !UiDialogHelper.ShowConfirmation(this,
                L.T("휴지통 선택 복원"), L.T("선택한 데이터를 복원 하시겠습니까?"),
                L.T("복원"), L.T("취소"), false, true))
            return;
        ShowTrashOperation(L.T("휴지통 선택 복원"), () => Task.FromResult(selected),
            RestoreTrashItemAsync, RemoteTrashPath);
    }
}
