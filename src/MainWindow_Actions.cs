/*
 * Menu handlers of the main window that move, copy, cut, paste, delete, create, rename, select and
 * transfer items between the local list and the remote FTP list, plus two helpers that sort
 * exceptions into retryable or not. Handlers take their selection from _lastActiveListView and
 * hold _isOperationInProgress (delete and new folder also check _localFileOperationInProgress),
 * clearing it in finally blocks or after their loops. Copy and cut fill shared clipboard fields
 * that paste reads later, and the source and target sides decide whether paste copies locally,
 * copies or renames on the server, or queues uploads or downloads. Queued transfers sit between
 * BeginTransferQueueBuild and TransferQueueBuildCompleted, and the returned batch version is
 * passed to each queued item.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZenveTro.Localization;

namespace ZenveTro;

public partial class MainWindow
{
    /// <summary>
    /// Moves the selection into a folder chosen in FolderSelectWindow. Local items go to
    /// RunLocalCopyWithProgressAsync in one call. Remote items are handled one at a time: check
    /// whether the target exists, ask about overwriting, delete the old target, then rename the
    /// item into place.
    /// </summary>
    private async void MenuMove_Click(object sender, RoutedEventArgs e)
    {
        // The check and the set both run on the UI thread before the first await, so a second
        // click during a move returns here instead of starting a second batch.
        if (_isOperationInProgress)
        {
            return;
        }
        _isOperationInProgress = true;
        try
        {
            // If the last active list has no selection, the local list is tried first and then the
            // remote one. For example, if the remote list was last active with nothing selected
            // and two local items are selected, those two local items are moved.
            var sourceListView = _lastActiveListView;
            if (sourceListView == null || sourceListView.SelectedItems.Count == 0)
            {
                if (lvLocal.SelectedItems.Count > 0)
                {
                    sourceListView = lvLocal;
                }
                else if (lvRemote.SelectedItems.Count > 0)
                {
                    sourceListView = lvRemote;
                }
            }
            if (sourceListView == null || sourceListView.SelectedItems.Count == 0)
            {
                return;
            }
            // Any list other than lvLocal is treated as the remote side from here on.
            bool isLocal = sourceListView == lvLocal;
            if (IsTrashSelectionExportBlocked(sourceListView))
            {
                return;
            }
            // With no current remote path, the remote picker opens at "/".
            var startPath = isLocal ? _currentLocalPath : (_currentRemotePath ?? "/");
            var dialog = new FolderSelectWindow(
                isLocal,
                // The tree shows what the remote tree shows (a root login never sees /home/admin).
                async path => FilterRemoteListing(path, await GetRemoteListingAsync(path)),
                startPath,
                RemoteRootPath
            )
            {
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            // Cancelling the picker or getting an empty path ends the move with nothing changed.
            if (WindowPolicy.Prepare(dialog).ShowDialog() != true || string.IsNullOrEmpty(dialog.SelectedPath))
            {
                return;
            }
            string targetDir = dialog.SelectedPath;
            if (isLocal)
            {
                // The ".." entry is dropped and full paths are passed. The last argument is true
                // here, where paste passes _isClipboardCut.
                await RunLocalCopyWithProgressAsync(
                    sourceListView.SelectedItems.Cast<FileItem>()
                        .Where(x => x.Name != "..")
                        .Select(x => x.FullPath)
                        .ToArray(),
                    targetDir,
                    true);
                // A local move returns here, so the remote reload and tree refreshes below run
                // only after a remote move.
                return;
            }
            else
            {
                // These are locals, so apply-to-all answers last only for this batch and start
                // unset on each click.
                bool overwriteAll = false;
                bool skipAll = false;
                // The selection is copied first: it can change while the server calls are awaited.
                foreach (FileItem item in sourceListView.SelectedItems.Cast<FileItem>().ToList())
                {
                    if (item.Name == "..")
                    {
                        continue;
                    }
                    try
                    {
                        // The trailing slash is trimmed before joining: target "/a/" with item "x"
                        // gives "/a/x", and target "/" gives "/x".
                        string dest = targetDir.TrimEnd('/') + "/" + item.Name;
                        // Moving an item into the folder it already lives in is skipped, since the
                        // rename would target itself; so is a move onto a folder that holds it, whose
                        // overwrite would delete the item too. Normalized paths are compared
                        // ordinally, so differences in letter case are not treated as equal.
                        if ((NormalizeRemotePath(item.FullPath) + "/").StartsWith(
                            NormalizeRemotePath(dest) + "/",
                            StringComparison.Ordinal))
                        {
                            // Worked case with paths that are already normal: moving item /a/x/x
                            // into /a gives dest /a/x, and "/a/x/x/" starts with "/a/x/", so it is
                            // skipped. The added slash keeps /a/xy from matching /a/x.
                            continue;
                        }

                        // The file check runs first; the directory check runs only when no file is
                        // found. A missing target therefore costs two server queries.
                        bool exists = await ExecuteFtpAsync(async () =>
                        {
                            bool value = await _ftpClient.FileExists(FtpPathPolicy.Checked(dest));
                            if (!value)
                            {
                                value = await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(dest));
                            }
                            return value;
                        });
                        if (exists)
                        {
                            // An earlier skip-all skips every later existing target without
                            // showing the dialog.
                            if (skipAll)
                            {
                                continue;
                            }
                            if (!overwriteAll)
                            {
                                // With apply-to-all ticked, the dialog result picks overwrite-all
                                // or skip-all for the rest of the batch. Without it, anything but
                                // true skips only this item.
                                bool? answer = ShowOverwriteDialog(item.Name, out bool applyToAll);
                                if (applyToAll)
                                {
                                    if (answer == true) { overwriteAll = true; }
                                    else { skipAll = true; continue; }
                                }
                                else if (answer != true)
                                {
                                    continue;
                                }
                            }
                            // The kind of the target is checked again just before deleting:
                            // directory first, then file. If the target is gone by then, nothing
                            // is deleted and the rename still runs.
                            await ExecuteFtpAsync(async () =>
                            {
                                if (await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(dest)))
                                {
                                    await _ftpClient.DeleteDirectory(FtpPathPolicy.Checked(dest));
                                }
                                else if (await _ftpClient.FileExists(FtpPathPolicy.Checked(dest)))
                                {
                                    await _ftpClient.DeleteFile(FtpPathPolicy.Checked(dest));
                                }
                            });
                        }
                        // The using scope closes the registration for dest once the rename
                        // finishes or throws.
                        using (_ownFileOperations.Begin(dest, item.IsDirectory))
                        {
                            await ExecuteFtpAsync(() => _ftpClient.Rename(FtpPathPolicy.Checked(item.FullPath), FtpPathPolicy.Checked(dest)));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only this item. It is logged and the loop continues
                        // with the next one.
                        Log(L.F($"이동 실패: {ex.Message}"));
                    }
                }
            }
            // After a remote move, the current listing reloads and the tree nodes for both the
            // current folder and the target folder refresh.
            await LoadRemoteDirectory(_currentRemotePath ?? "/");
            await RefreshRemoteTreeNode(_currentRemotePath ?? "/");
            await RefreshRemoteTreeNode(targetDir);
        }
        catch (Exception ex)
        {
            Log(L.F($"이동 중 전체 오류: {ex.Message}"));
        }
        finally
        {
            // Every early return above goes through this finally block, so the busy flag is
            // released on each of those paths.
            _isOperationInProgress = false;
        }
    }

    /// <summary>
    /// Replaces the clipboard with the selected items of the last active list, without "..", and
    /// records which side and folder they came from. Paste reads these fields later.
    /// </summary>
    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_lastActiveListView == null || IsTrashSelectionExportBlocked(_lastActiveListView))
        {
            return;
        }
        _clipboardItems.Clear();
        foreach (FileItem item in _lastActiveListView.SelectedItems)
        {
            if (item.Name != "..")
            {
                _clipboardItems.Add(item);
            }
        }
        _isClipboardCut = false;
        _isClipboardLocal = _lastActiveListView == lvLocal;
        // The source folder is kept so that a cut paste can later refresh the tree node it was
        // taken from.
        _clipboardSourceDir = _isClipboardLocal ? _currentLocalPath : (_currentRemotePath ?? "/");
        Log(L.F($"{_clipboardItems.Count}개 항목 복사됨."));
    }

    /// <summary>
    /// A cut is a copy plus the cut flag. Both log lines appear for one cut.
    /// </summary>
    private void MenuCut_Click(object sender, RoutedEventArgs e)
    {
        if (_lastActiveListView == null || IsTrashSelectionExportBlocked(_lastActiveListView))
        {
            return;
        }
        // The copy step resets _isClipboardCut to false, so the flag has to be set after this call
        // and not before.
        MenuCopy_Click(sender, e);
        _isClipboardCut = true;
        Log(L.F($"{_clipboardItems.Count}개 항목 잘라내기 됨."));
    }

    /// <summary>
    /// Pastes the clipboard into the current folder of the last active list. Local to local runs a
    /// local copy or move, remote to remote copy goes to PasteRemoteCopyAsync, and the loop handles
    /// a remote cut plus cross-side uploads and downloads.
    /// </summary>
    private async void MenuPaste_Click(object sender, RoutedEventArgs e)
    {
        // A clipboard holding remote trash items is emptied entirely and nothing is pasted.
        if (ClipboardContainsRemoteTrash())
        {
            _clipboardItems.Clear();
            _isClipboardCut = false;
            _clipboardSourceDir = "";
            return;
        }

        // The upload check runs before the busy flag, so a refused paste into the remote side
        // never claims it.
        if (_lastActiveListView == lvRemote && !EnsureRemoteUploadAllowed())
        {
            return;
        }

        if (_isOperationInProgress)
        {
            return;
        }
        _isOperationInProgress = true;
        // Set once BeginTransferQueueBuild has run, so finally can balance it.
        bool transferRegistrationStarted = false;
        try
        {
            // This return still passes through finally. transferRegistrationStarted is still false
            // here, so no queue build is closed.
            if (_clipboardItems.Count == 0 || _lastActiveListView == null)
            {
                return;
            }
            bool pasteToLocal = _lastActiveListView == lvLocal;
            // The loop iterates this array copy rather than the live list.
            FileItem[] clipboardItems = _clipboardItems.ToArray();
            // Both targets are captured before any await, so browsing elsewhere during the paste
            // does not redirect the remaining items. The remote target falls back to
            // RemoteRootPath, not "/".
            string targetLocalDirectory = _currentLocalPath;
            string targetRemoteDirectory = _currentRemotePath ?? RemoteRootPath;
            _overwriteAll = false;
            _skipAll = false;
            // Same-side pastes keep the current version read atomically. Only a cross-side paste
            // starts a queue build and replaces it with the new batch version.
            long transferBatchVersion = Interlocked.Read(ref _transferBatchVersion);
            if (_isClipboardLocal != pasteToLocal)
            {
                _cancelAllTransfer = false;
                transferBatchVersion = BeginTransferQueueBuild();
                transferRegistrationStarted = true;
            }

            if (_isClipboardLocal && pasteToLocal)
            {
                // The cut flag is passed through, so a local cut becomes a local move.
                await RunLocalCopyWithProgressAsync(
                    _clipboardItems
                        .Where(x => x.Name != "..")
                        .Select(x => x.FullPath)
                        .ToArray(),
                    targetLocalDirectory,
                    _isClipboardCut);
                return;
            }
            else if (!_isClipboardLocal && !pasteToLocal && !_isClipboardCut)
            {
                await PasteRemoteCopyAsync();
                return;
            }
            else
            {
                bool overwriteAll = false;
                bool skipAll = false;
                foreach (FileItem item in clipboardItems)
                {
                    // Remote-to-remote copies returned above, so this branch is reached for a
                    // remote cut.
                    if (!_isClipboardLocal && !pasteToLocal)
                    {
                        // This is built as in the move handler: target "/" with item "x" gives
                        // "/x".
                        string dest = targetRemoteDirectory.TrimEnd('/') + "/" + item.Name;
                        // Pasting a cut item into its own folder would rename it onto itself, and
                        // onto a folder that holds it the overwrite would delete it too.
                        // Pasting a copy there is not skipped by this check.
                        if (_isClipboardCut && (NormalizeRemotePath(item.FullPath) + "/").StartsWith(
                            NormalizeRemotePath(dest) + "/",
                            StringComparison.Ordinal))
                        {
                            continue;
                        }

                        bool exists = await ExecuteFtpAsync(async () =>
                        {
                            bool value = await _ftpClient.FileExists(FtpPathPolicy.Checked(dest));
                            if (!value)
                            {
                                value = await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(dest));
                            }
                            return value;
                        });
                        if (exists)
                        {
                            if (skipAll)
                            {
                                continue;
                            }
                            if (!overwriteAll)
                            {
                                // The dialog answer is handled the same way as in the move
                                // handler: with apply-to-all it sets overwrite-all or skip-all,
                                // and without it anything but true skips only this item.
                                bool? answer = ShowOverwriteDialog(item.Name, out bool applyToAll);
                                if (applyToAll)
                                {
                                    if (answer == true) { overwriteAll = true; }
                                    else { skipAll = true; continue; }
                                }
                                else if (answer != true)
                                {
                                    continue;
                                }
                            }
                            await ExecuteFtpAsync(async () =>
                            {
                                if (await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(dest)))
                                {
                                    await _ftpClient.DeleteDirectory(FtpPathPolicy.Checked(dest));
                                }
                                else if (await _ftpClient.FileExists(FtpPathPolicy.Checked(dest)))
                                {
                                    await _ftpClient.DeleteFile(FtpPathPolicy.Checked(dest));
                                }
                            });
                        }
                        if (_isClipboardCut)
                        {
                            using (_ownFileOperations.Begin(dest, item.IsDirectory))
                            {
                                await ExecuteFtpAsync(() => _ftpClient.Rename(FtpPathPolicy.Checked(item.FullPath), FtpPathPolicy.Checked(dest)));
                            }
                        }
                        // Skips the upload and download branches below for remote items.
                        continue;
                    }
                    if (_isClipboardLocal && !pasteToLocal)
                    {
                        // The remote path is built from the target captured before any await. The
                        // batch version ties the item to the queue build started above.
                        await QueueUploadItemAsync(
                            item.FullPath,
                            targetRemoteDirectory.TrimEnd('/') + "/" + item.Name,
                            item.IsDirectory,
                            transferBatchVersion);
                        continue;
                    }
                    if (!_isClipboardLocal && pasteToLocal)
                    {
                        // A negative Size is passed as null rather than as a number.
                        await QueueDownloadItemAsync(
                            Path.Combine(targetLocalDirectory, item.Name),
                            item.FullPath,
                            item.IsDirectory,
                            transferBatchVersion,
                            item.Size < 0 ? null : item.Size);
                    }
                }
            }
            // Runs after the loop for all three kinds of pasted items. A cut also refreshes the
            // tree node of the folder the items came from.
            MenuRefresh_Click(null, null);
            if (_isClipboardCut && !string.IsNullOrEmpty(_clipboardSourceDir))
            {
                if (_isClipboardLocal)
                {
                    RefreshLocalTreeNode(_clipboardSourceDir);
                }
                else
                {
                    await RefreshRemoteTreeNode(_clipboardSourceDir);
                }
            }
            // A pasted cut empties the clipboard so the same items cannot be moved a second time.
            // A copy stays on the clipboard for repeated pastes.
            if (_isClipboardCut)
            {
                _clipboardItems.Clear();
            }
        }
        catch (Exception ex)
        {
            Log(L.F($"붙여넣기 중 치명적 오류: {ex.Message}"));
        }
        finally
        {
            // Closes the queue build only if this paste opened one, which keeps Begin and
            // Completed calls paired.
            if (transferRegistrationStarted)
            {
                TransferQueueBuildCompleted();
            }

            _isOperationInProgress = false;
        }
    }

    /// <summary>
    /// Local items are sent to the recycle bin through LocalRecycleBin. Remote items, after a
    /// confirmation, go one by one through MoveRemoteItemToTrashAsync. Delete is refused while the
    /// remote list shows the trash.
    /// </summary>
    private async void MenuDelete_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_lastActiveListView == null || _lastActiveListView.SelectedItems.Count == 0)
            {
                return;
            }
            bool isLocal = _lastActiveListView == lvLocal;
            if (!isLocal && IsRemoteTrashMode)
            {
                UiDialogHelper.ShowNotice(this, L.T("휴지통"), L.T("휴지통에서는 상단의 '영구삭제' 버튼을 사용하세요."));
                return;
            }
            // Delete checks the busy flags and claims them for both the recycle bin and the
            // remote trash.
            if (_isOperationInProgress || _localFileOperationInProgress)
            {
                return;
            }
            // The ".." entry is dropped and full paths are collected for the local recycle-bin
            // call.
            var items = _lastActiveListView.SelectedItems
                .Cast<FileItem>()
                .Where(x => x.Name != "..")
                .Select(x => x.FullPath)
                .ToArray();
            if (isLocal)
            {
                _localFileOperationInProgress = true;
                _isOperationInProgress = true;
                try
                {
                    // The native handle of this window is passed along with the paths.
                    var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                    await LocalRecycleBin.SendAsync(items, handle);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is only logged. Other failures are shown to the user in a
                    // notice.
                    Log(L.T("로컬 휴지통 이동을 취소했습니다."));
                }
                catch (Exception ex)
                {
                    UiDialogHelper.ShowNotice(this, L.T("로컬 휴지통 이동"), L.C(L.T("일부 항목을 이동하지 못했습니다: "), ex.Message));
                }
                finally
                {
                    // Both flags are released and the local listing and tree reload whether the
                    // send succeeded, was cancelled or failed.
                    _localFileOperationInProgress = false;
                    _isOperationInProgress = false;
                    LoadLocalDirectory(_currentLocalPath);
                    RefreshLocalTreeNode(_currentLocalPath);
                }
                return;
            }
            // FTP files and folders are recoverable from the remote trash, but the interface must be explicit.
            if (!UiDialogHelper.ShowConfirmation(
                    this,
                    L.T("삭제"),
                    L.T("선택한 항목을 휴지통으로 이동하시겠습니까?"),
                    L.T("휴지통 이동"),
                    L.T("취소")))
            {
                return;
            }
            // The selection is copied first: it can change while the trash moves are awaited.
            _isOperationInProgress = true;
            foreach (FileItem item in _lastActiveListView.SelectedItems.Cast<FileItem>().ToList())
            {
                // Each item's errors are caught inside the loop, so one failure does not stop the
                // others, and the loop always reaches the flag reset below.
                if (item.Name == "..")
                {
                    continue;
                }
                try
                {
                    await MoveRemoteItemToTrashAsync(item);
                }
                catch (Exception ex)
                {
                    Log(L.F($"삭제 오류: {ex.Message}"));
                }
            }
            // The busy flag is cleared before the refresh handler runs.
            _isOperationInProgress = false;
            MenuRefresh_Click(null, null);
        }
        catch (Exception ex)
        {
            Log(L.F($"삭제 중 전체 오류: {ex.Message}"));
        }
    }

    /// <summary>
    /// Asks for a folder name and creates it in the current local folder or the current remote
    /// folder.
    /// </summary>
    private async void MenuNewFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (_lastActiveListView == null)
            {
                return;
            }
            bool isLocal = _lastActiveListView == lvLocal;
            if (_isOperationInProgress || _localFileOperationInProgress)
            {
                return;
            }
            // The parent is captured before the modal input dialog opens.
            string parent = isLocal ? _currentLocalPath : (_currentRemotePath ?? "/");
            string location = isLocal ? L.T("내 컴퓨터") : L.T("원격 서버");
            string? name = UiDialogHelper.ShowTextInput(
                this,
                L.F($"새 폴더 · {location}"),
                L.F($"생성 위치: {location}\n대상 폴더: {parent}\n\n새 폴더 이름을 입력하세요:"),
                "확인",
                "취소",
                "",
                true);
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            // Rejects "." and "..", path separators, NUL and line breaks on both sides. Locally,
            // characters the file system forbids in names are also rejected. For example, "a/b" is
            // refused.
            if (name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\', '\0', '\r', '\n' }) >= 0
                || (isLocal && name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                UiDialogHelper.ShowNotice(this, L.T("새 폴더"), L.T("폴더 이름에 사용할 수 없는 문자가 있습니다."));
                return;
            }
            try
            {
                if (isLocal)
                {
                    // Directory.CreateDirectory does not fail when the folder already exists.
                    // Running it on the thread pool keeps the UI responsive.
                    await Task.Run(() => Directory.CreateDirectory(Path.Combine(parent, name)));
                    LoadLocalDirectory(_currentLocalPath);
                    RefreshLocalTreeNode(_currentLocalPath);
                }
                else
                {
                    // The trash check for the remote side comes after the name has been entered.
                    if (IsRemoteTrashMode)
                    {
                        UiDialogHelper.ShowNotice(this, L.T("휴지통"), L.T("휴지통에서는 새 폴더를 만들 수 없습니다."));
                        return;
                    }
                    // Target "/pub" with name "new" gives "/pub/new".
                    string newRemoteFolderPath = parent.TrimEnd('/') + "/" + name;
                    await ExecuteFtpAsync(() => _ftpClient.CreateDirectory(FtpPathPolicy.Checked(newRemoteFolderPath)));
                    // Registered with true, marking the new path as a directory.
                    RegisterOwnUploadedEvent(newRemoteFolderPath, true);
                    // Reloads _currentRemotePath, which can differ from the parent captured before
                    // the dialog.
                    await LoadRemoteDirectory(_currentRemotePath);
                    await RefreshRemoteTreeNode(_currentRemotePath);
                }
            }
            catch (Exception ex)
            {
                Log(L.F($"폴더 생성 오류: {ex.Message}"));
            }
        }
        catch (Exception ex)
        {
            Log(L.F($"폴더 생성 중 전체 오류: {ex.Message}"));
        }
    }

    /// <summary>
    /// Renames one selected item through a modal text dialog and then hands the new name to
    /// SafeCommitRename.
    /// </summary>
    private async void MenuRenameDialog_Click(object sender, RoutedEventArgs e)
    {
        // Returns while a rename is being committed or while a text-box event is being handled.
        // The flag set below makes a nested call during the dialog return here.
        if (_isCommittingRename || _isHandlingTextBoxEvent) return;

        // Stop any pending double-click timer so it can't steal focus from the
        // TextBox below and cancel inline rename mid-edit.
        _renameTimer.Stop();
        _lastClickedItem = null;
        // Cancel any pending drag gesture — opening a rename dialog means the user
        // is not intending to drag-and-drop, so don't let a stray flag linger.
        ResetListDragGesture();

        var targetListView = _lastActiveListView;
        bool isLocal = targetListView == lvLocal;

        if (targetListView == lvRemote && IsRemoteTrashMode)
        {
            UiDialogHelper.ShowNotice(this, L.T("휴지통"), L.T("휴지통에서는 이름을 변경할 수 없습니다."));
            return;
        }

        // Exactly one real item must be selected. Multi-selection, nothing selected, or ".." all
        // show the same notice.
        if (targetListView == null || targetListView.SelectedItems.Count != 1 ||
            targetListView.SelectedItem is not FileItem item || item.Name == "..")
        {
            UiDialogHelper.ShowNotice(this, L.T("이름 변경"), L.T("이름을 변경할 파일 또는 폴더 한 개를 선택해 주세요."));
            return;
        }

        // The connection details are captured before the modal dialog so that the check after it
        // can tell whether the connection changed.
        string capturedHost = _host;
        string capturedUser = _user;
        string capturedPass = _pass;

        string? newName;
        _isHandlingTextBoxEvent = true;
        try
        {
            // Passing null ends inline edits on every item before the dialog opens.
            ClearAllEditingState(null);
            newName = UiDialogHelper.ShowTextInput(
                this,
                L.T("이름 변경"),
                item.IsDirectory ? L.T("새 폴더 이름을 입력하세요.") : L.T("새 파일 이름을 입력하세요."),
                L.T("변경"),
                L.T("취소"),
                item.Name,
                false);
        }
        catch (Exception ex)
        {
            UiDialogHelper.ShowNotice(this, L.T("이름 변경"), L.C(L.T("입력창을 열지 못했습니다: "), ex.Message));
            return;
        }
        finally
        {
            _isHandlingTextBoxEvent = false;
        }

        // Null means the dialog was cancelled.
        if (newName == null) return;

        if (!isLocal)
        {
            // For a remote item, a change of host, user or password while the dialog was open
            // means the item was listed under a different connection, so the rename is dropped.
            if (capturedHost != _host || capturedUser != _user || capturedPass != _pass)
            {
                UiDialogHelper.ShowNotice(this, L.T("이름 변경"), L.T("서버 연결이 변경되었습니다. 파일을 다시 선택해 주세요."));
                return;
            }
        }

        await SafeCommitRename(item, newName, isLocal);
    }

    /// <summary>
    /// Starts an inline rename on the selected item. Passing the item to ClearAllEditingState ends
    /// other edits before this one begins.
    /// </summary>
    private void MenuRename_Click(object sender, RoutedEventArgs e)
    {
        if (_lastActiveListView == lvRemote && IsRemoteTrashMode)
        {
            UiDialogHelper.ShowNotice(this, L.T("휴지통"), L.T("휴지통에서는 이름을 변경할 수 없습니다."));
            return;
        }
        FileItem? item = _lastActiveListView?.SelectedItem as FileItem;
        if (item != null && item.Name != "..")
        {
            ClearAllEditingState(item);
            item.StartRename();
        }
    }

    /// <summary>
    /// Does nothing if no list has been active yet.
    /// </summary>
    private void MenuSelectAll_Click(object sender, RoutedEventArgs e) => _lastActiveListView?.SelectAll();
    /// <summary>
    /// Queues an upload of each selected local item into the current remote folder as one transfer
    /// batch.
    /// </summary>
    private async void MenuLocalUpload_Click(object sender, RoutedEventArgs e)
    {
        // Needs a local selection, a known remote folder and upload permission. The `!` below
        // relies on this check of the remote path.
        if (lvLocal.SelectedItems.Count == 0 || string.IsNullOrEmpty(_currentRemotePath) || !EnsureRemoteUploadAllowed())
        {
            return;
        }
        _overwriteAll = false;
        _skipAll = false;
        _cancelAllTransfer = false;
        // OfType keeps only FileItem entries, and the snapshot is taken before the first await.
        FileItem[] selectedItems = lvLocal.SelectedItems.OfType<FileItem>().ToArray();
        string targetDirectory = _currentRemotePath!;
        // The queue build opens before try so that finally can close it on every path, including a
        // failure while preparing.
        long transferBatchVersion = BeginTransferQueueBuild();
        try
        {
            foreach (FileItem item in selectedItems)
            {
                if (item.Name == "..")
                {
                    continue;
                }
                await QueueUploadItemAsync(
                    item.FullPath,
                    targetDirectory.TrimEnd('/') + "/" + item.Name,
                    item.IsDirectory,
                    transferBatchVersion);
            }
        }
        catch (Exception ex)
        {
            Log(L.F($"전송 준비 오류: {ex.Message}"));
            UiDialogHelper.ShowNotice(GetTransferDialogOwner(), L.T("파일 전송"), L.T("전송을 준비하지 못했습니다. 로그에서 원인을 확인해 주세요."));
        }
        finally
        {
            TransferQueueBuildCompleted();
        }
    }

    /// <summary>
    /// Queues a download of each selected remote item into the current local folder as one batch,
    /// using the same build pairing as upload.
    /// </summary>
    private async void MenuRemoteDownload_Click(object sender, RoutedEventArgs e)
    {
        if (IsTrashSelectionExportBlocked(lvRemote))
        {
            return;
        }
        if (lvRemote.SelectedItems.Count == 0 || string.IsNullOrEmpty(_currentLocalPath))
        {
            return;
        }
        _overwriteAll = false;
        _skipAll = false;
        _cancelAllTransfer = false;
        FileItem[] selectedItems = lvRemote.SelectedItems.OfType<FileItem>().ToArray();
        string targetDirectory = _currentLocalPath!;
        long transferBatchVersion = BeginTransferQueueBuild();
        try
        {
            foreach (FileItem item in selectedItems)
            {
                if (item.Name == "..")
                {
                    continue;
                }
                // The local target is joined with Path.Combine. A negative Size is passed as null.
                await QueueDownloadItemAsync(
                    Path.Combine(targetDirectory, item.Name),
                    item.FullPath,
                    item.IsDirectory,
                    transferBatchVersion,
                    item.Size < 0 ? null : item.Size);
            }
        }
        catch (Exception ex)
        {
            Log(L.F($"전송 준비 오류: {ex.Message}"));
            UiDialogHelper.ShowNotice(GetTransferDialogOwner(), L.T("파일 전송"), L.T("전송을 준비하지 못했습니다. 로그에서 원인을 확인해 주세요."));
        }
        finally
        {
            TransferQueueBuildCompleted();
        }
    }

    /// <summary>
    /// Walks the exception and its inner exceptions. At each level the type checks run before the
    /// message checks. Local file errors are excluded before the walk starts.
    /// </summary>
    private static bool IsRecoverableFtpConnectionError(Exception ex)
    {
        // Don't retry local file IO failures
        if (TransferFailurePolicy.IsLocalFileError(ex))
            return false;

        // The walk starts at the outer exception, so an outer match decides even when a
        // cancellation is nested deeper.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // For example, a SocketException at any depth returns true unless a cancellation sits
            // above it.
            if (current is TimeoutException || current is IOException || current is System.Net.Sockets.SocketException || current is ObjectDisposedException)
            {
                return true;
            }
            // A TaskCanceledException, which derives from OperationCanceledException, returns
            // false at its own level before its message is read.
            if (current is OperationCanceledException)
            {
                return false;
            }

            string message = current.Message ?? string.Empty;
            // Message matching ignores case: an InvalidOperationException reading "Connection
            // reset" returns true. The FTP reply codes 421, 425 and 426 match anywhere in the
            // message text.
            if (message.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("timeout", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("socket", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("connection", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("not connected", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("no connection", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("unexpected eof", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("421", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("425", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("426", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Widens the connection test for read operations: a NullReferenceException anywhere in the
    /// chain also counts as retryable.
    /// </summary>
    private static bool IsRecoverableFtpReadError(Exception ex)
    {
        if (IsRecoverableFtpConnectionError(ex))
        {
            return true;
        }
        // This walk sees the whole chain again. An outer OperationCanceledException wrapping a
        // NullReferenceException returns false in the first test but true here.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is NullReferenceException)
            {
                return true;
            }
        }
        return false;
    }
}
