/*
 * Handles the window's remote-side work in three groups: the list of new-file events, the remote
 * preview menu and window, and staged copy, upload and download steps. New-file events are
 * filtered against the window's own recent operations, collapsed per identity, and kept in
 * `_newFileEvents`; dismissed keys are stored so they stay hidden. Uploads, server-side copies and
 * downloads first write to a uniquely named temporary file and then rename it into place. An
 * existing target is moved to a backup first and put back if the rename fails. Most members run on
 * the dispatcher thread and share the `_ftpClient` connection through `ExecuteFtpAsync`.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Linq;
using ZenveTro.Localization;
using System.Threading;
using Microsoft.Win32;
using FluentFTP;
using FluentFTP.Exceptions;
using System.Net.Sockets;

using System.Text.Json;
using ZenveTro.Preview;

namespace ZenveTro;
public partial class MainWindow : Window
{
    private void CleanupOwnUploadedSuppressions_NoLock()
    {
        // Cleanup runs at most once every 10 seconds, timed on the monotonic tick count. For
        // example, a cleanup at tick 50000 sets the next allowed tick to 60000, and every call
        // before then returns at once.
        long currentTick = Environment.TickCount64;
        if (currentTick < _nextOwnUploadCleanupTick)
        {
            return;
        }
        _nextOwnUploadCleanupTick = currentTick + 10000;

        // Expiry times are compared with local wall-clock time. The matching keys are copied to a
        // list first, so removing them does not change the dictionary while it is being
        // enumerated.
        var now = DateTime.Now;
        foreach (var key in _ownUploadedEventSuppressions
            .Where(kv => kv.Value <= now)
            .Select(kv => kv.Key)
            .ToList())
        {
            _ownUploadedEventSuppressions.Remove(key);
        }
    }

    /// <summary>
    /// An event counts as the window's own when it matches a file operation still in progress at
    /// that path and time, or when it matches a suppression entry that has not expired.
    /// </summary>
    private bool IsOwnUploadedEvent(NewFileEvent item)
    {
        if (_ownFileOperations.Matches(item.FtpPath, item.Timestamp))
        {
            return true;
        }

        // A lookup only hits when this key equals the registered key exactly, so any change to its
        // parts or separator must match the form used when suppressions are added.
        var key = string.Join("|", string.Empty, item.IsDirectory ? "D" : "F", NormalizeRemotePath(item.FtpPath));
        lock (_ownUploadSuppressionLock)
        {
            // The helper's `_NoLock` suffix means the caller must already hold
            // `_ownUploadSuppressionLock`, which this block does.
            CleanupOwnUploadedSuppressions_NoLock();
            // The expiry is checked again here because the throttled cleanup may have skipped this
            // call and left stale entries.
            if (_ownUploadedEventSuppressions.TryGetValue(key, out var expiresAt) && expiresAt > DateTime.Now)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Events are sorted by timestamp, then by `EventKey` in ordinal order, so the result is the
    /// same for any input order. For each identity key, only an event more than 120 seconds after
    /// the last kept one survives. For example, events at 0, 60, 130 and 200 seconds keep 0 and
    /// 130, and drop 60 and 200 (200 is only 70 seconds after 130).
    /// </summary>
    private static List<NewFileEvent> CollapseDuplicateNewFileEvents(IEnumerable<NewFileEvent> source)
    {
        var result = new List<NewFileEvent>();
        var lastKept = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        var eventGroupWindow = TimeSpan.FromSeconds(120);

        foreach (var item in source.OrderBy(x => x.Timestamp).ThenBy(x => x.EventKey, StringComparer.Ordinal))
        {
            var key = GetNewFileIdentityKey(item);
            if (lastKept.TryGetValue(key, out var lastKeptAt) &&
                item.Timestamp >= lastKeptAt &&
                item.Timestamp - lastKeptAt <= eventGroupWindow)
            {
                continue;
            }

            // A key's time is only advanced when an event is kept, so a steady stream of repeats
            // cannot hide every later event.
            lastKept[key] = item.Timestamp;
            result.Add(item);
        }
        return result;
    }

    private void UpdateNewFileButton()
    {
        // Returns early while the named text element is not yet available, so this can be called
        // before the window's content exists.
        if (txtNewFileButtonText is null)
        {
            return;
        }

        txtNewFileButtonText.Text = _newFileEvents.Count > 0
            ? L.F($"신규파일 ({_newFileEvents.Count})")
            : L.T("신규파일");

        // The label length changes with the count, so the toolbar width is recalculated
        // afterwards.
        ScheduleToolbarWidthUpdate();
    }

    private void BtnNewFiles_Click(object sender, RoutedEventArgs e)
    {
        // Only one new-files window exists at a time; a second click brings the open one to the
        // front.
        if (_newFilesWindow is { IsLoaded: true })
        {
            _newFilesWindow.Activate();
            return;
        }

        _newFilesWindow = new NewFilesWindow(
            _newFileEvents,
            evt =>
            {
                // The modal window is closed first, and navigation is queued on the dispatcher so
                // it runs after `ShowDialog` returns, not inside the dialog's callback.
                _newFilesWindow?.Close();
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await NavigateToNewFileEventAsync(evt);
                }));
            },
            item => DeleteNewFileEventAsync(item),
            () => ClearNewFileEventsAsync())
        {
            Owner = this
        };
        // Clearing the field on close lets the next click build a fresh window.
        _newFilesWindow.Closed += (_, _) => _newFilesWindow = null;
        WindowPolicy.Prepare(_newFilesWindow).ShowDialog();
    }

    private Task DeleteNewFileEventAsync(NewFileEvent item)
    {
        // An event without a key cannot be remembered as dismissed, so it is ignored and left in
        // the list.
        if (item is null || string.IsNullOrEmpty(item.EventKey))
        {
            return Task.CompletedTask;
        }

        // The work runs on the dispatcher because these collections belong to the UI thread; the
        // returned task completes once the change has been saved.
        return Dispatcher.InvokeAsync(() =>
        {
            // The key goes into both sets, so the event is neither shown again nor treated as new
            // after reload.
            _dismissedNewFileEventKeys.Add(item.EventKey);
            _seenNewFileEventKeys.Add(item.EventKey);

            if (_newFileEvents.Contains(item))
            {
                _newFileEvents.Remove(item);
            }

            SaveDismissedNewFileEvents();
            UpdateNewFileButton();
        }).Task;
    }

    private Task ClearNewFileEventsAsync()
    {
        return Dispatcher.InvokeAsync(() =>
        {
            foreach (var item in _newFileEvents)
            {
                // Events without a key are still removed from the list below, but nothing about
                // them is stored, so they can come back.
                if (!string.IsNullOrEmpty(item.EventKey))
                {
                    _dismissedNewFileEventKeys.Add(item.EventKey);
                    _seenNewFileEventKeys.Add(item.EventKey);
                }
            }

            _newFileEvents.Clear();
            SaveDismissedNewFileEvents();
            UpdateNewFileButton();
        }).Task;
    }

    private async Task NavigateToNewFileEventAsync(NewFileEvent evt)
    {
        try
        {
            // Paths outside the allowed remote area are rejected. For a root login, anything
            // inside the remote trash folder is also rejected.
            if (!TryGetAllowedRemotePath(evt.FtpPath, out var path)
                || (IsRootLogin && IsSameOrChildRemotePath(path, RemoteTrashPath)))
            {
                return;
            }

            // Existence is checked as a file or as a directory depending on the event's kind, so a
            // directory event whose path now holds a file reports "missing".
            var exists = await ExecuteFtpAsync(async () =>
            {
                if (_ftpClient is null) return false;
                return evt.IsDirectory
                    ? await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(path))
                    : await _ftpClient.FileExists(FtpPathPolicy.Checked(path));
            });

            if (!exists)
            {
                // The notice is shown over the new-files window while it is still loaded and
                // visible, otherwise over the main window.
                UiDialogHelper.ShowNotice(
                    _newFilesWindow is { IsLoaded: true, IsVisible: true } ? _newFilesWindow : this,
                    L.T("신규파일"),
                    L.T("파일이나 폴더가 존재 하지 않습니다."),
                    "확인");
                return;
            }

            // The parent is taken from the last slash after trimming a trailing one. For example,
            // `/a/b/c.txt` gives `/a/b`, `/a/b/` gives `/a`, and `/c.txt` (slash at index 0) falls
            // back to the remote root.
            var target = path.TrimEnd('/');
            var slash = target.LastIndexOf('/');
            var parentPath = slash > 0 ? target[..slash] : RemoteRootPath;
            if (!IsAllowedRemotePath(parentPath)) parentPath = RemoteRootPath;
            // The parent folder is loaded so the target appears in `_remoteFiles`, and the match
            // below is looked up in that fresh listing.
            await LoadRemoteDirectory(parentPath);

            // Paths are compared after normalizing and trimming the trailing slash, so a directory
            // path matches with or without it.
            var match = _remoteFiles.FirstOrDefault(x =>
                string.Equals(NormalizeRemotePath(x.FullPath).TrimEnd('/'), path.TrimEnd('/'), StringComparison.Ordinal));

            if (match is null)
            {
                UiDialogHelper.ShowNotice(
                    _newFilesWindow is { IsLoaded: true, IsVisible: true } ? _newFilesWindow : this,
                    L.T("신규파일"),
                    L.T("파일이나 폴더가 존재 하지 않습니다."),
                    "확인");
                return;
            }

            lvRemote.SelectedItem = match;
            lvRemote.ScrollIntoView(match);
            lvRemote.Focus();

            // Selecting the folder in the tree is secondary, so any failure there is ignored and
            // the file selection above stays in place.
            try
            {
                var treeItem = FindTreeViewItem(tvRemote.Items, parentPath, false);
                if (treeItem is not null)
                {
                    treeItem.IsSelected = true;
                    treeItem.BringIntoView();
                }
            }
            catch { }

            Activate();
        }
        catch (Exception ex)
        {
            // Any failure along the way is logged and shown as the same "does not exist" notice.
            Log(L.F($"신규파일 위치 이동 오류: {ex.Message}"));
            UiDialogHelper.ShowNotice(
                _newFilesWindow is { IsLoaded: true, IsVisible: true } ? _newFilesWindow : this,
                L.T("신규파일"),
                L.T("파일이나 폴더가 존재 하지 않습니다."),
                "확인");
        }
    }


    private void ClosePreview()
    {
        // Only one preview window is kept; opening another closes this one first.
        _previewWindow?.Close();
        _previewWindow = null;
    }

    private async void MenuPreview_Click(object sender, RoutedEventArgs e)
    {
        // Preview needs exactly one selected entry, and that entry must be a `FileItem`.
        if (lvRemote.SelectedItems.Count == 1 && lvRemote.SelectedItem is FileItem file)
        {
            await OpenPreviewAsync(file);
            return;
        }

        UiDialogHelper.ShowNotice(this, L.T("미리보기"), L.T("파일 한 개를 선택해 주세요."), "확인");
    }

    private void RemotePreviewRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ResetListDragGesture();             // 메뉴를 여는 동작은 끌기로 취급하지 않는다.
        _renameTimer.Stop();                // 우클릭으로 열리는 메뉴가 느린 두 번 클릭 이름변경으로 해석되지 않게 한다.
        ActivateFilePane(lvRemote);

        // When the right-clicked row is not selected, the selection becomes that row alone, so the
        // menu acts on what was clicked. Right-clicking inside an existing multi-selection keeps
        // it.
        if (e.OriginalSource is DependencyObject source
            && ItemsControl.ContainerFromElement(lvRemote, source) is ListViewItem listItem
            && !listItem.IsSelected)
        {
            lvRemote.UnselectAll();
            listItem.IsSelected = true;
        }
    }

    private void RemotePreviewMenu_Opened(object sender, RoutedEventArgs e)
    {
        bool single = lvRemote.SelectedItems.Count == 1;
        var file = single ? lvRemote.SelectedItem as FileItem : null;
        // The menu item shows only for one supported, non-directory file outside trash mode.
        bool supported = file != null
            && !file.IsDirectory
            && !IsRemoteTrashMode
            && PreviewSession.IsSupported(file.Name);

        menuRemotePreview.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
        // Audio and video files get a "play" label; every other kind keeps "preview".
        menuRemotePreview.Header = file is not null && PreviewSession.Kind(file.Name) is "audio" or "video"
            ? L.T("플레이")
            : L.T("미리보기");
    }

    /// <summary>
    /// The work is synchronous, and the method returns an already completed task whatever the
    /// outcome.
    /// </summary>
    private Task OpenPreviewAsync(FileItem file)
    {
        if (file.IsDirectory || file.Name == ".." || IsRemoteTrashMode || !PreviewSession.IsSupported(file.Name))
        {
            return Task.CompletedTask;
        }

        try
        {
            var kind = PreviewSession.Kind(file.Name);
            // The parent keeps its trailing slash. For example, `/a/b/c.mp4` gives `/a/b/`, so
            // sibling paths are compared as plain strings.
            var parent = file.FullPath[..(file.FullPath.LastIndexOf('/') + 1)];

            // The playlist holds files of the same kind in the same folder, in the order the list
            // view currently shows them.
            var items = lvRemote.Items.OfType<FileItem>()
                .Where(x => !x.IsDirectory
                            && x.Name != ".."
                            && PreviewSession.Kind(x.Name) == kind
                            && x.FullPath[..(x.FullPath.LastIndexOf('/') + 1)] == parent)
                .ToList();

            // Only audio, video, image and pdf previews get sibling navigation; other kinds open
            // the single file.
            if (kind is not ("audio" or "video" or "image" or "pdf"))
            {
                items = new List<FileItem> { file };
            }

            // If the selected file is not among the listed items, the preview falls back to that
            // file alone, so the index below is never -1.
            if (!items.Any(x => x.FullPath == file.FullPath))
            {
                items = new List<FileItem> { file };
            }

            var previewItems = items
                .Select(x => new PreviewFile(x.Name, x.FullPath, x.Size))
                .ToList();

            var index = previewItems.FindIndex(x => x.RemotePath == file.FullPath);

            ClosePreview();
            _previewWindow = new PreviewWindow(new PreviewSession(_host, _user, _pass, previewItems, 21), index)
            {
                Owner = this
            };
            _previewWindow.Closed += (_, _) => _previewWindow = null;
            WindowPolicy.Prepare(_previewWindow).Show();
        }
        catch
        {
            // Any failure to build or show the window is reported as one generic notice.
            UiDialogHelper.ShowNotice(this, L.T("미리보기"), L.T("미리보기 창을 열지 못했습니다. 연결 설정과 WebView2 Runtime을 확인해 주세요."), "확인");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Walks the tree depth-first and adds each entry before its children, so every directory comes
    /// before its contents in `results`. `relativePath` is empty for the starting entry.
    /// </summary>
    private async Task GatherRemoteCopyStepsAsync(string remotePath, string relativePath, bool isDirectory, List<RemoteCopyStep> results, HashSet<string> visited, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var normalized = NormalizeRemotePath(remotePath);
        // A path seen a second time stops the whole walk instead of looping forever.
        if (!visited.Add(normalized))
        {
            throw new IOException(L.C(L.T("중복된 폴더 경로를 감지했습니다: "), normalized));
        }

        // The limit is checked before adding, so at most 100000 steps are collected before the
        // walk is aborted.
        if (results.Count >= 100000)
        {
            throw new IOException(L.T("복사 파일이 10만 개를 초과하여 중단했습니다."));
        }

        results.Add(new RemoteCopyStep(normalized, relativePath, isDirectory));

        if (!isDirectory)
        {
            return;
        }

        FtpListItem[] items = await ExecuteFtpAsync(() => _ftpClient!.GetListing(FtpPathPolicy.Checked(normalized)));
        ct.ThrowIfCancellationRequested();

        foreach (var item in items)
        {
            ct.ThrowIfCancellationRequested();
            if (item.Name is "." or "..") continue;

            // Only plain files and directories are copied; links and other listing types are
            // skipped silently.
            switch (item.Type)
            {
                case FtpObjectType.File:
                case FtpObjectType.Directory:
                {
                    // Relative paths grow as `name`, then `parent/name`, without a leading slash.
                    var childRelative = relativePath.Length == 0 ? item.Name : relativePath + "/" + item.Name;
                    var childPath = NormalizeRemotePath(normalized.TrimEnd('/') + "/" + item.Name);

                    // After normalizing, a child must still lie under its parent; a name that
                    // would climb out aborts the whole copy.
                    if (!IsSameOrChildRemotePath(childPath, normalized))
                    {
                        throw new IOException(L.T("원격 파일 경로가 폴더 바깥으로 벗어났습니다."));
                    }

                    // Children outside the allowed area are left out without an error.
                    if (TryGetAllowedRemotePath(childPath, out _))
                    {
                        await GatherRemoteCopyStepsAsync(childPath, childRelative, item.Type == FtpObjectType.Directory, results, visited, ct);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>지정한 서버 경로에 파일 또는 폴더가 존재하는지 확인한다.</summary>
    private async Task<bool> RemoteCopyPathExistsAsync(string path)
    {
        return await ExecuteFtpAsync(async () =>
        {
            // The file check runs first, and the directory check runs only when no file is found.
            if (await _ftpClient!.FileExists(FtpPathPolicy.Checked(path))) return true;
            return await _ftpClient!.DirectoryExists(FtpPathPolicy.Checked(path));
        });
    }

    private async Task StageRemoteCopyFileAsync(
        ZenveTro.RemoteCopy.SshServerCopySession ssh,
        string source,
        string staging,
        CancellationToken ct,
        Action<double> report)
    {
        ct.ThrowIfCancellationRequested();
        // A negative size means the server could not report one, and the SSH copy needs a size.
        var size = await ExecuteFtpAsync(() => _ftpClient!.GetFileSize(FtpPathPolicy.Checked(source)));
        if (size < 0) throw new IOException(L.T("FTP 원본 파일 크기를 확인하지 못했습니다."));
        // An empty staging file is created first with `Skip`, so an existing file at that path is
        // not overwritten.
        var created = await ExecuteFtpAsync(() => _ftpClient!.UploadBytes(Array.Empty<byte>(), FtpPathPolicy.Checked(staging), FtpRemoteExists.Skip, false, null, ct));
        if (created != FtpStatus.Success) throw new IOException(L.T("원격 임시 파일을 만들지 못했습니다."));

        // `Progress<T>` captures the current synchronization context, so `report` runs on the
        // thread that called this method.
        var transferProgress = new Progress<double>(report);
        await ssh.CopyAsync(source, staging, size, transferProgress, ct);
    }

    private async Task CommitStagedRemoteCopyAsync(string staging, string destination, bool previouslyExists)
    {
        // The backup sits next to the destination under a GUID suffix, so it cannot collide with
        // an existing name.
        var backup = destination + ".nesclient-backup-" + Guid.NewGuid().ToString("N");
        using var backupOperation = _ownFileOperations.Begin(backup, true);
        var backedUp = false;
        var committed = false;
        try
        {
            if (previouslyExists)
            {
                // The existing target is moved aside first, so the staging rename below never has
                // to overwrite it.
                await ExecuteFtpAsync(() => _ftpClient!.Rename(FtpPathPolicy.Checked(destination), FtpPathPolicy.Checked(backup)));
                backedUp = true;
            }
            await ExecuteFtpAsync(() => _ftpClient!.Rename(FtpPathPolicy.Checked(staging), FtpPathPolicy.Checked(destination)));
            committed = true;
        }
        catch
        {
            // The backup is put back only if it was made and the new copy never reached the
            // destination; either way the original error is rethrown.
            if (backedUp && !committed)
            {
                try { await ExecuteFtpAsync(() => _ftpClient!.Rename(FtpPathPolicy.Checked(backup), FtpPathPolicy.Checked(destination))); }
                catch (Exception restoreEx) { Log(L.C(L.T("기존 파일 백업 복원 실패 (서버에서 확인 필요): "), restoreEx.Message)); }
            }
            throw;
        }

        // After a successful commit the backup is deleted as a directory or a file. A failure
        // there is only logged, because the copy itself is complete.
        if (backedUp)
        {
            try
            {
                await ExecuteFtpAsync(async () =>
                {
                    if (await _ftpClient!.DirectoryExists(FtpPathPolicy.Checked(backup)))
                        await _ftpClient!.DeleteDirectory(FtpPathPolicy.Checked(backup));
                    else if (await _ftpClient!.FileExists(FtpPathPolicy.Checked(backup)))
                        await _ftpClient!.DeleteFile(FtpPathPolicy.Checked(backup));
                });
            }
            catch (Exception ex)
            {
                Log(L.C(L.C(L.C(L.C(L.T("기존 복사 대상 백업 정리 실패: "), ex.Message), " ("), backup), ")"));
            }
        }
    }

    /// <summary>
    /// Best-effort removal of a staging file or folder left by an unfinished copy; errors are
    /// logged and not thrown.
    /// </summary>
    private async Task TryRemoveRemoteCopyStageAsync(string staging)
    {
        try
        {
            await ExecuteFtpAsync(async () =>
            {
                if (await _ftpClient!.DirectoryExists(FtpPathPolicy.Checked(staging)))
                    await _ftpClient!.DeleteDirectory(FtpPathPolicy.Checked(staging));
                else if (await _ftpClient!.FileExists(FtpPathPolicy.Checked(staging)))
                    await _ftpClient!.DeleteFile(FtpPathPolicy.Checked(staging));
            });
        }
        catch (Exception ex)
        {
            Log(L.C(L.C(L.C(L.C(L.T("미완료 원격 임시 복사본 정리 실패: "), ex.Message), " ("), staging), ")"));
        }
    }

    private async Task<FtpStatus> UploadStagedAsync(TransferTaskInfo task, bool overwrite, IProgress<FtpProgress> progress, CancellationToken token)
    {
        // The stage and backup files live in the target's own folder, so the commit is a rename
        // within one directory. For example, `/up/a.txt` gives `/up/.briravan-upload-<guid>.tmp`.
        var remoteDir = task.RemotePath[..(task.RemotePath.LastIndexOf('/') + 1)];
        var stage = remoteDir + ".briravan-upload-" + Guid.NewGuid().ToString("N") + ".tmp";
        var backup = remoteDir + ".briravan-backup-" + Guid.NewGuid().ToString("N") + ".tmp";
        // All three paths are marked as the window's own operations for the life of this method,
        // so the change events they cause are not listed as new files.
        using var finalOperation = _ownFileOperations.Begin(task.RemotePath);
        using var stageOperation = _ownFileOperations.Begin(stage);
        using var backupOperation = _ownFileOperations.Begin(backup);
        RegisterOwnUploadedEvent(stage, false);
        RegisterOwnUploadedEvent(backup, false);
        // Status starts as `Failed` and is only replaced by the upload's result, so a transfer
        // that never reports leaves it failing.
        var status = FtpStatus.Failed;
        var committed = false;
        try
        {
            await ExecuteFtpTransferAsync(async () =>
            {
                // `Resume` lets a retry inside `ExecuteFtpTransferAsync` continue a partial stage
                // file instead of starting over.
                status = await _ftpClient!.UploadFile(
                    task.LocalPath,
                    FtpPathPolicy.Checked(stage),
                    FtpRemoteExists.Resume,
                    false,
                    FtpVerify.None,
                    progress,
                    token);
                FtpTransferOutcome.RequireNonFailure(status);
            }, token, task.QItem.FileName);

            // The stage name is new, so Skipped only comes from the retry after a dropped
            // connection finding the stage already complete; it is committed like a finished one.
            if (status == FtpStatus.Skipped) status = FtpStatus.Success;
            token.ThrowIfCancellationRequested();
            await ExecuteFtpAsync(async () =>
            {
                // When overwriting, the current target is moved to the backup first. If the stage
                // rename then fails, the backup is renamed back before the error is rethrown.
                if (overwrite)
                {
                    var backedUp = false;
                    try
                    {
                        try
                        {
                            await _ftpClient!.Rename(FtpPathPolicy.Checked(task.RemotePath), FtpPathPolicy.Checked(backup));
                            backedUp = true;
                        }
                        catch (FtpCommandException ex) when (!FtpErrorText.ContainsProtectedPathMessage(ex.Message))
                        {
                            // 대상이 없는 정상 경우만 계속한다. 보호/권한 거부 등은 원본을 지우지 않도록 중단한다.
                        }

                        await _ftpClient!.Rename(FtpPathPolicy.Checked(stage), FtpPathPolicy.Checked(task.RemotePath));
                    }
                    catch
                    {
                        if (backedUp)
                        {
                            try { await _ftpClient!.Rename(FtpPathPolicy.Checked(backup), FtpPathPolicy.Checked(task.RemotePath)); }
                            catch (Exception ex) { Log(L.F($"기존 파일 백업 복원 실패(원격 수동 확인 필요): {ex.Message}")); }
                        }
                        throw;
                    }
                }
                else
                {
                    // A file that appeared there after the check is not replaced unasked.
                    if (await _ftpClient!.FileExists(FtpPathPolicy.Checked(task.RemotePath)))
                        throw new InvalidOperationException("Destination appeared after overwrite confirmation.");
                    await _ftpClient!.Rename(FtpPathPolicy.Checked(stage), FtpPathPolicy.Checked(task.RemotePath));
                }
            });
            // `committed` is set only after the rename succeeds, and the cleanup below depends on
            // it.
            committed = true;
            return status;
        }
        finally
        {
            try
            {
                // An uncommitted stage file is deleted. After a successful overwrite the backup is
                // deleted. Failures are logged and never replace the method's result or exception.
                if (!committed)
                    await ExecuteFtpAsync(async () => { if (_ftpClient is not null && await _ftpClient.FileExists(FtpPathPolicy.Checked(stage))) await _ftpClient.DeleteFile(FtpPathPolicy.Checked(stage)); });
                // After the commit the replaced original is no longer needed.
                else if (overwrite)
                    await ExecuteFtpAsync(async () => { if (await _ftpClient!.FileExists(FtpPathPolicy.Checked(backup))) await _ftpClient.DeleteFile(FtpPathPolicy.Checked(backup)); });
            }
            catch (Exception ex) { Log(L.F($"전송 임시 파일 정리 실패: {ex.Message}")); }
        }
    }

    private async Task<FtpStatus> DownloadStagedAsync(TransferTaskInfo task, bool overwrite, IProgress<FtpProgress> progress, CancellationToken token)
    {
        // `GetFullPath` resolves a relative local path, and the stage is kept in the same folder
        // as the target so the final move stays on one volume.
        var targetDir = Path.GetDirectoryName(Path.GetFullPath(task.LocalPath))!;
        var stage = Path.Combine(targetDir, ".briravan-download-" + Guid.NewGuid().ToString("N") + ".tmp");
        var status = FtpStatus.Failed;
        try
        {
            await ExecuteFtpTransferAsync(async () =>
            {
                // `Resume` lets a retry continue writing into the partial stage file.
                status = await _ftpClient!.DownloadFile(
                    stage,
                    FtpPathPolicy.Checked(task.RemotePath),
                    FtpLocalExists.Resume,
                    FtpVerify.None,
                    progress,
                    token);
                // A `Failed` status with a 4xx or 5xx control reply is turned into an
                // `FtpCommandException` carrying that reply, so the server's refusal reaches the
                // caller instead of a bare failure.
                if (status == FtpStatus.Failed)
                {
                    var controlReply = _ftpClient!.LastReply;
                    if (controlReply.Code is { } code && (code.StartsWith('4') || code.StartsWith('5')))
                    {
                        throw new FtpCommandException(controlReply);
                    }
                }
                FtpTransferOutcome.RequireNonFailure(status);
            }, token, task.QItem.FileName);
            // As with uploads, Skipped means the retry found the stage already complete.
            if (status == FtpStatus.Skipped) status = FtpStatus.Success;
            token.ThrowIfCancellationRequested();
            // The stage is moved onto the final path on a worker thread, following the `overwrite`
            // choice.
            await Task.Run(() => TransferCommit.Local(stage, task.LocalPath, overwrite));
            return status;
        }
        finally
        {
            // Whatever happened, a stage file still on disk is deleted, and any error during that
            // cleanup is ignored.
            try { await Task.Run(() => { if (File.Exists(stage)) File.Delete(stage); }); } catch { }
        }
    }
}
