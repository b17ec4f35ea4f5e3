using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using FluentFTP;
using Renci.SshNet;
using ZenveTro.Localization;
using WinForms = System.Windows.Forms;

namespace ZenveTro;

public partial class MainWindow
{
    #region Fields
    private TransferWindow? _transferWindow;
    private CancellationTokenSource? _transferCts;
    private long _transferBatchVersion;
    private int _activeTransferQueueBuilders;
    private bool _isProcessingQueue;
    private bool _cancelAllTransfer;
    private bool _transferRetiring;
    private bool _storageStopped;
    private bool _overwriteAll;
    private bool _skipAll;
    private int _transferCompletedBaseline;
    private bool _transferCompletionDialogShown;
    /// <summary>Targets whose overwrite was agreed to when they were queued; anything else found there later is not replaced.</summary>
    private readonly HashSet<(string Local, string Remote)> _approvedOverwrites = new();
    private SshClient? _capacitySsh;
    /// <summary>Set when the capacity session could not connect; the batch then goes on without reading free space.</summary>
    private bool _capacityUnavailable;
    private OwnedWindowBlock? _mainWindowBlock;
    private long _nextOwnUploadCleanupTick;

    private bool _isClipboardCut;
    private bool _localFileOperationInProgress;
    private bool _remoteCopyInProgress;
    private CancellationTokenSource? _remoteCopyCts;

    private readonly DispatcherTimer _renameTimer;
    private FileItem? _lastClickedItem;
    private int _lastClickTimestamp;
    private bool _isCommittingRename;
    private bool _isHandlingTextBoxEvent;
    #endregion

    #region Transfer batch state
    /// <summary>
    /// Every call is paired with TransferQueueBuildCompleted. The batch keeps its version; only
    /// closing the transfer window moves it on.
    /// </summary>
    private long BeginTransferQueueBuild()
    {
        if (_transferRetiring) Log(L.T("이전 전송을 정리하는 중입니다. 잠시 후 다시 시도해 주세요."));
        _storageStopped = false;
        Interlocked.Increment(ref _activeTransferQueueBuilders);
        return Interlocked.Read(ref _transferBatchVersion);
    }

    private void TransferQueueBuildCompleted()
    {
        Interlocked.Decrement(ref _activeTransferQueueBuilders);
        // A build that queued nothing, or the last builder of a drained batch, ends the batch here.
        TryCompleteTransferBatch();
    }

    /// <summary>A closed window (newer version), a stop, or a retiring worker all end the batch.</summary>
    private bool IsTransferBatchCancelled(long batchVersion) =>
        _cancelAllTransfer || _transferRetiring || batchVersion != Interlocked.Read(ref _transferBatchVersion);

    private bool HasActiveTransfers() =>
        TransferQueue.Any(t => t.Status == L.K("대기") || (t.Status ?? "").StartsWith(L.K("전송 중"), StringComparison.Ordinal));

    private bool TransferWorkBusy =>
        HasActiveTransfers() || _isProcessingQueue || Volatile.Read(ref _activeTransferQueueBuilders) > 0 ||
        _remoteCopyInProgress || _localFileOperationInProgress;

    private Window GetTransferDialogOwner() =>
        _transferWindow is { IsLoaded: true, IsVisible: true } ? _transferWindow : this;

    /// <summary>The main window stays disabled until the given window closes or the lease is disposed.</summary>
    private IDisposable BlockMainWhileOpen(Window window) =>
        (_mainWindowBlock ??= new OwnedWindowBlock(this)).Block(window);

    /// <summary>A worker or builder left running when the window closed has now stopped.</summary>
    private void TryFinishRetiredTransfer()
    {
        if (!_transferRetiring || _isProcessingQueue || Volatile.Read(ref _activeTransferQueueBuilders) > 0) return;
        _transferRetiring = false;
        CleanUpTransferQueue();
        _ = DisposeCapacitySessionAsync();
    }

    /// <summary>The rows and the tasks not started belong to the closed window's batch.</summary>
    private void CleanUpTransferQueue()
    {
        lock (_transferTaskQueue)
        {
            foreach (var task in _transferTaskQueue)
                _activeTransferIndex.Remove(task.LocalPath, task.RemotePath, task.QItem!);
            _transferTaskQueue.Clear();
        }
        TransferQueue.Clear();
        _approvedOverwrites.Clear();
        _storageStopped = false;
        ClearUploadRemoteListingCache();
    }

    /// <summary>A failure that later files would repeat (no space, no write) stops the rest of the batch.</summary>
    private void StopTransferBatch(string message)
    {
        _storageStopped = true;
        _cancelAllTransfer = true;
        Log(message);
        Dispatcher.BeginInvoke(() => UiDialogHelper.ShowNotice(GetTransferDialogOwner(), L.T("파일 전송"), message, isError: true));
        TryCompleteTransferBatch();
    }

    /// <summary>Asks once per conflict unless an earlier answer was applied to all.</summary>
    private bool ConfirmTransferOverwrite(string name)
    {
        if (_skipAll) return false;
        if (_overwriteAll) return true;
        bool? answer = ShowOverwriteDialog(name, out bool applyToAll);
        if (applyToAll)
        {
            if (answer == true) _overwriteAll = true;
            else _skipAll = true;
        }
        return answer == true;
    }

    /// <summary>True to overwrite, false to skip, null when closed without an answer.</summary>
    private bool? ShowOverwriteDialog(string name, out bool applyToAll, Window? owner = null)
    {
        var all = new CheckBox { Content = L.T("이후 항목에도 같은 선택 적용"), Margin = new Thickness(0, 12, 0, 0) };
        int choice = UiDialogHelper.Show(owner ?? GetTransferDialogOwner(), L.K("덮어쓰기 확인"),
            L.KF($"같은 이름의 항목이 이미 있습니다.\n{name}\n\n덮어쓰시겠습니까?"), null, all, true,
            [(L.K("덮어쓰기"), true), (L.K("건너뛰기"), false)]);
        applyToAll = all.IsChecked == true;
        return choice switch { 0 => true, 1 => false, _ => null };
    }
    #endregion

    #region Queue building
    private async Task QueueUploadItemAsync(string localPath, string remotePath, bool isDirectory, long batchVersion)
    {
        if (IsTransferBatchCancelled(batchVersion)) return;
        if (isDirectory)
        {
            if (!await UploadRemotePathExistsCachedAsync(remotePath))
            {
                using (_ownFileOperations.Begin(remotePath, true))
                {
                    RegisterOwnUploadedEvent(remotePath, true);
                    await ExecuteFtpAsync(() => _ftpClient!.CreateDirectory(FtpPathPolicy.Checked(remotePath)));
                }
                MarkUploadRemotePathInCache(remotePath);
            }
            // Links are not followed, so a junction back to a parent cannot loop.
            var entries = await Task.Run(() => new DirectoryInfo(localPath).EnumerateFileSystemInfos()
                .Where(x => (x.Attributes & FileAttributes.ReparsePoint) == 0).ToArray());
            foreach (var entry in entries)
            {
                if (IsTransferBatchCancelled(batchVersion)) return;
                await QueueUploadItemAsync(entry.FullName, remotePath.TrimEnd('/') + "/" + entry.Name,
                    entry is DirectoryInfo, batchVersion);
            }
            return;
        }

        bool exists = await UploadRemotePathExistsCachedAsync(remotePath);
        if (exists && !ConfirmTransferOverwrite(Path.GetFileName(localPath))) return;
        long size = new FileInfo(localPath).Length;
        long existing = exists ? await ExecuteFtpAsync(() => _ftpClient!.GetFileSize(FtpPathPolicy.Checked(remotePath))) : 0;
        var (parent, _) = SplitRemoteUploadPath(remotePath);
        if (!await ReserveRemoteCapacityAsync(parent, TransferFailurePolicy.RequiredGrowth(size, existing)))
        {
            StopTransferBatch(L.F($"남은 전송을 중지했습니다 ({L.T("서버 공간 부족")}): {Path.GetFileName(localPath)}"));
            return;
        }
        if (IsTransferBatchCancelled(batchVersion)) return;
        if (exists) _approvedOverwrites.Add((localPath, remotePath));
        StartTransfer(localPath, remotePath, true, false, batchVersion);
    }

    private async Task QueueDownloadItemAsync(string localPath, string remotePath, bool isDirectory, long batchVersion, long? sizeHint)
    {
        if (IsTransferBatchCancelled(batchVersion)) return;
        if (isDirectory)
        {
            await Task.Run(() => Directory.CreateDirectory(localPath));
            var listing = FilterRemoteListing(remotePath, await GetRemoteListingAsync(remotePath));
            foreach (var entry in listing)
            {
                if (IsTransferBatchCancelled(batchVersion)) return;
                // Links are not followed, and a name this disk cannot hold is left out.
                if (entry.Type is not (FtpObjectType.File or FtpObjectType.Directory) || entry.Name is "." or ".."
                    || entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) continue;
                bool directory = entry.Type == FtpObjectType.Directory;
                await QueueDownloadItemAsync(Path.Combine(localPath, entry.Name), GetRemoteItemPath(remotePath, entry),
                    directory, batchVersion, directory ? null : entry.Size);
            }
            return;
        }

        bool exists = File.Exists(localPath);
        if (exists && !ConfirmTransferOverwrite(Path.GetFileName(localPath))) return;
        long size = sizeHint ?? await ExecuteFtpAsync(() => _ftpClient!.GetFileSize(FtpPathPolicy.Checked(remotePath)));
        if (TransferFailurePolicy.Insufficient(LocalFreeSpace(localPath),
                TransferFailurePolicy.RequiredGrowth(size, exists ? new FileInfo(localPath).Length : 0)))
        {
            StopTransferBatch(L.F($"남은 전송을 중지했습니다 ({L.T("로컬 공간 부족")}): {Path.GetFileName(localPath)}"));
            return;
        }
        if (IsTransferBatchCancelled(batchVersion)) return;
        if (exists) _approvedOverwrites.Add((localPath, remotePath));
        StartTransfer(localPath, remotePath, false, false, batchVersion, size);
    }

    private static long? LocalFreeSpace(string path)
    {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch { return null; }
    }

    /// <summary>
    /// Free space of a server folder (df over an SSH session of its own, kept until the batch
    /// ends), less what this batch already queued there. False when the file would not fit; an
    /// unknown free space lets it through.
    /// </summary>
    private async Task<bool> ReserveRemoteCapacityAsync(string folder, long growth)
    {
        var (room, error) = await Task.Run(() =>
        {
            lock (_remoteCapacity)
            {
                Exception? failure = null;
                bool found = _remoteCapacity.TryGetValue(folder, out var known);
                // Unknown free space (-1) never stops a file.
                if (_capacityUnavailable) known = (-1, DateTime.UtcNow);
                // A reading older than a minute is taken again; a failed one (-1) waits as long.
                else if (!found || DateTime.UtcNow - known.ObservedUtc > TimeSpan.FromMinutes(1))
                {
                    try
                    {
                        if (_capacitySsh is not { IsConnected: true })
                        {
                            _capacitySsh?.Dispose();
                            _capacityUnavailable = true;
                            // Off the UI thread, so waiting here blocks nothing; the login's host key must match.
                            _capacitySsh = ConnectLoginSshAsync(CancellationToken.None).GetAwaiter().GetResult();
                            _capacityUnavailable = false;
                        }
                        using var cmd = SshReadCommand.Run(_capacitySsh, "df -P -B1 -- " + RemoteCopy.SshServerCopySession.Quote(folder) + " | tail -n 1");
                        // Filesystem, size, used, available, capacity, mount point.
                        known = (long.Parse(cmd.Result.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)[3]), DateTime.UtcNow);
                        _remoteCapacity[folder] = known;
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                        _remoteCapacity[folder] = known = (-1, DateTime.UtcNow);
                    }
                }
                if (TransferFailurePolicy.Insufficient(known.Bytes, growth)) return (false, failure);
                if (known.Bytes >= 0) _remoteCapacity[folder] = (known.Bytes - growth, known.ObservedUtc);
                return (true, failure);
            }
        });
        if (error != null) Log(L.F($"서버 남은 공간 확인 실패: {error.Message}"));
        return room;
    }

    private Task DisposeCapacitySessionAsync()
    {
        return Task.Run(() =>
        {
            lock (_remoteCapacity)
            {
                try { _capacitySsh?.Dispose(); } catch { }
                _capacitySsh = null;
                _capacityUnavailable = false;
                _remoteCapacity.Clear();
            }
        });
    }
    #endregion

    #region Transfer
    private async Task ProcessSingleTransferAsync(TransferTaskInfo task)
    {
        var item = task.QItem!;
        var token = _transferCts?.Token ?? CancellationToken.None;
        bool overwrite = _approvedOverwrites.Remove((task.LocalPath, task.RemotePath));
        // A task queued under another login is not sent over this one.
        if (IsTransferBatchCancelled(task.BatchVersion) || token.IsCancellationRequested || task.Host != _host || task.User != _user)
        {
            item.Status = L.K("취소됨");
            item.SpeedStr = L.K("취소됨");
            return;
        }

        item.Status = L.K("전송 중");
        bool wrote = false;
        var progress = new ThrottledProgress<FtpProgress>(p =>
        {
            if (p.TransferredBytes > 0) wrote = true;
            if (p.Progress >= 0) item.Progress = p.Progress;
            item.SpeedStr = p.TransferSpeedToString();
        }, p => p.Progress >= 100, TimeSpan.FromMilliseconds(250));
        try
        {
            if (!task.IsUpload && task.SizeHint is long size && TransferFailurePolicy.Insufficient(LocalFreeSpace(task.LocalPath),
                    TransferFailurePolicy.RequiredGrowth(size, File.Exists(task.LocalPath) ? new FileInfo(task.LocalPath).Length : 0)))
                throw new TransferCapacityException(L.T("로컬 공간 부족"), false);

            _ = task.IsUpload
                ? await UploadStagedAsync(task, overwrite, progress, token)
                : await DownloadStagedAsync(task, overwrite, progress, token);
            if (task.IsUpload)
            {
                RegisterOwnUploadedEvent(task.RemotePath, false);
                MarkUploadRemotePathInCache(task.RemotePath);
            }
            item.Progress = 100;
            item.Status = L.K("완료");
            item.SpeedStr = "";
        }
        catch (Exception) when (token.IsCancellationRequested || IsTransferBatchCancelled(task.BatchVersion))
        {
            item.Status = L.K("취소됨");
            item.SpeedStr = L.K("취소됨");
        }
        catch (Exception ex)
        {
            // A 550/451 before any byte went out is a refusal of the path, not a failed write.
            var kind = TransferFailurePolicy.Classify(ex, task.IsUpload, wrote);
            item.Status = L.K("실패");
            item.SpeedStr = kind switch
            {
                TransferFailureKind.LocalAccess => L.K("로컬 접근 거부"),
                TransferFailureKind.LocalCapacity => L.K("로컬 공간 부족"),
                TransferFailureKind.RemoteAccess => L.K("서버 접근 거부"),
                TransferFailureKind.RemoteCapacity => L.K("서버 공간 부족"),
                TransferFailureKind.RemoteWrite => L.K("서버 쓰기 실패"),
                _ => L.K("오류")
            };
            Log(L.F($"전송 실패 ({item.FileName}): {GetFtpExceptionDetails(ex)}"));
            if (TransferFailurePolicy.StopsBatch(kind))
                StopTransferBatch(L.F($"남은 전송을 중지했습니다 ({L.Display(item.SpeedStr)}): {item.FileName}"));
        }
    }
    #endregion

    #region Own uploads
    /// <summary>The key has the shape IsOwnUploadedEvent builds ("|F|/a/b.txt", "|D|/a"); it expires after ten minutes.</summary>
    private void RegisterOwnUploadedEvent(string remotePath, bool isDirectory)
    {
        var key = string.Join("|", string.Empty, isDirectory ? "D" : "F", NormalizeRemotePath(remotePath));
        lock (_ownUploadSuppressionWriteLock)
        lock (_ownUploadSuppressionLock)
        {
            CleanupOwnUploadedSuppressions_NoLock();
            _ownUploadedEventSuppressions[key] = DateTime.Now.AddMinutes(10);
        }
    }

    /// <summary>At the end of a batch the expired keys go at once, without the ten-second throttle.</summary>
    private void FlushOwnUploadedSuppressions()
    {
        lock (_ownUploadSuppressionWriteLock)
        lock (_ownUploadSuppressionLock)
        {
            _nextOwnUploadCleanupTick = 0;
            CleanupOwnUploadedSuppressions_NoLock();
        }
    }
    #endregion

    #region Local copy and move
    private async Task RunLocalCopyWithProgressAsync(string[] paths, string target, bool move)
    {
        if (paths.Length == 0 || _localFileOperationInProgress) return;
        var scope = new CopyScope
        {
            selected = paths,
            target = target,
            move = move,
            owner = this,
            cancel = new CancellationTokenSource()
        };
        scope.window = new RemoteCopyProgressWindow(target, local: true, move)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        scope.window.CancellationRequested += scope.cancel.Cancel;
        scope.progress = new Progress<LocalFileCopy.Status>(scope.ReportProgress);
        _localFileOperationInProgress = true;
        WindowPolicy.Prepare(scope.window).Show();
        string operation = move ? L.T("이동") : L.T("복사");
        try
        {
            // Planning and copying touch the disk, so both run off the UI thread; overwrite
            // prompts come back to it through the scope.
            var plan = new CopyPlanScope { scope = scope, plan = await Task.Run(scope.BuildPlan) };
            var result = await Task.Run(plan.ExecuteAsync);
            scope.finished = true;
            scope.window.Finish(true, false, L.C(L.F($"{result.CompletedFiles}개 파일 {operation} 완료"),
                result.SkippedFiles > 0 ? L.F($" · {result.SkippedFiles}개 건너뜀") : ""));
        }
        catch (OperationCanceledException)
        {
            scope.finished = true;
            scope.window.Finish(false, true, L.T("작업을 중지했습니다. 이미 처리한 항목은 되돌리지 않습니다."));
        }
        catch (Exception ex)
        {
            scope.finished = true;
            Log(L.F($"로컬 {operation} 실패: {ex.Message}"));
            scope.window.Finish(false, false, ex.Message);
        }
        finally
        {
            _localFileOperationInProgress = false;
            scope.cancel.Dispose();
            // Moved items leave the clipboard; skipped ones stay for another paste.
            if (move) _clipboardItems.RemoveAll(scope.WasRemoved);
            LoadLocalDirectory(_currentLocalPath);
            RefreshLocalTreeNode(target);
            if (move) RefreshLocalTreeNode(Path.GetDirectoryName(paths[0]) ?? "");
        }
    }
    #endregion

    #region Drag and drop
    private void ResetListDragGesture() => _pointerDrag.Cancel();

    /// <summary>
    /// The first move with the left button down arms the row under the pointer; a move past the
    /// system drag distance while that row is still selected starts the drag.
    /// </summary>
    private void ListView_MouseMove(object sender, MouseEventArgs e)
    {
        var list = (ListView)sender;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _pointerDrag.Cancel();
            return;
        }
        var position = e.GetPosition(list);
        var source = e.OriginalSource as DependencyObject;
        if (_pointerDrag.Item == null)
        {
            if (GetAncestorOfType<TextBox>(source) == null && GetAncestorOfType<ScrollBar>(source) == null
                && GetAncestorOfType<ListViewItem>(source) is { DataContext: FileItem pressed })
                _pointerDrag.Arm(list, pressed, position.X, position.Y);
            return;
        }
        bool selected = list.ItemContainerGenerator.ContainerFromItem(_pointerDrag.Item) is ListViewItem { IsSelected: true };
        if (!_pointerDrag.TryStart(list, true, e.RightButton == MouseButtonState.Pressed, selected, list.ContextMenu?.IsOpen == true,
                position.X, position.Y, SystemParameters.MinimumHorizontalDragDistance, SystemParameters.MinimumVerticalDragDistance))
            return;
        var items = list.SelectedItems.OfType<FileItem>().Where(x => x.Name != ".." && !x.IsRenaming).ToList();
        if (items.Count == 0 || IsTrashSelectionExportBlocked(list)) return;

        _renameTimer.Stop();
        _lastClickedItem = null;
        var data = new DataObject();
        data.SetData("SourceListView", list == lvLocal ? "lvLocal" : "lvRemote");
        data.SetData("FtpFileItems", items);
        DragDrop.DoDragDrop(list, data, DragDropEffects.Copy);
    }

    /// <summary>The system cursors show whether the place under the pointer takes the drop.</summary>
    private void ListView_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
        e.UseDefaultCursors = true;
        e.Handled = true;
    }

    /// <summary>Local rows go to the server, server rows to this computer, Explorer files to the server.</summary>
    private void ListView_DragOver(object sender, DragEventArgs e)
    {
        string? source = e.Data.GetData("SourceListView") as string;
        bool accepted = !IsTrashExportDrag(e) && (sender == lvRemote
            ? !IsTrashDragBlocked() && (source == "lvLocal" || (source == null && e.Data.GetDataPresent(DataFormats.FileDrop)))
            : source == "lvRemote");
        e.Effects = accepted ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>The dragged rows are the remote selection, so this is the download menu.</summary>
    private void LvLocal_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (IsTrashExportDrag(e) || e.Data.GetData("SourceListView") as string != "lvRemote") return;
        MenuRemoteDownload_Click(sender, e);
    }

    private async void LvRemote_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        string? source = e.Data.GetData("SourceListView") as string;
        string[] paths = source == "lvLocal" && e.Data.GetData("FtpFileItems") is List<FileItem> items
            ? items.Select(x => x.FullPath).ToArray()
            : source == null && e.Data.GetData(DataFormats.FileDrop) is string[] files ? files : [];
        if (paths.Length == 0 || IsTrashExportDrag(e) || !EnsureRemoteUploadAllowed() || string.IsNullOrEmpty(_currentRemotePath)) return;

        _overwriteAll = false;
        _skipAll = false;
        _cancelAllTransfer = false;
        string targetDirectory = _currentRemotePath;
        long transferBatchVersion = BeginTransferQueueBuild();
        try
        {
            foreach (string path in paths)
            {
                string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
                string name = Path.GetFileName(full);
                // A dropped drive root has no name to upload under.
                if (name.Length == 0) continue;
                await QueueUploadItemAsync(full, targetDirectory.TrimEnd('/') + "/" + name, Directory.Exists(full), transferBatchVersion);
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
    #endregion

    #region Rename
    /// <summary>
    /// A second, slow click on the row that is already the only selection starts the inline
    /// rename after the timer; a double click does not.
    /// </summary>
    private void ListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var list = (ListView)sender;
        var source = e.OriginalSource as DependencyObject;
        if (GetAncestorOfType<TextBox>(source) != null) return;
        var item = GetAncestorOfType<ListViewItem>(source)?.DataContext as FileItem;
        bool slow = e.Timestamp - _lastClickTimestamp > WinForms.SystemInformation.DoubleClickTime;
        _lastClickTimestamp = e.Timestamp;
        _renameTimer.Stop();
        if (item != null && item == _lastClickedItem && slow && Keyboard.Modifiers == ModifierKeys.None
            && list.SelectedItems.Count == 1 && list.SelectedItem == item)
        {
            _renameTimer.Start();
            return;
        }
        _lastClickedItem = item;
    }

    private void ListView_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        ResetListDragGesture();
        _renameTimer.Stop();
        _lastClickedItem = null;
    }

    private void RenameTimer_Tick(object? sender, EventArgs e)
    {
        _renameTimer.Stop();
        var item = _lastClickedItem;
        _lastClickedItem = null;
        if (item == null || item.Name == ".." || _isCommittingRename || _isHandlingTextBoxEvent) return;
        // The row must still be the only selection of a list showing it (a folder may have opened meanwhile).
        var list = _localFiles.Contains(item) ? lvLocal : _remoteFiles.Contains(item) ? lvRemote : null;
        if (list == null || list.SelectedItems.Count != 1 || list.SelectedItem != item || (list == lvRemote && IsRemoteTrashMode)) return;
        ClearAllEditingState(item);
        item.StartRename();
    }

    /// <summary>Ends every inline edit but keep's; a changed name is committed unless a dialog is taking over.</summary>
    private void ClearAllEditingState(FileItem? keep)
    {
        _renameTimer.Stop();
        foreach (var item in _localFiles.Concat(_remoteFiles).Where(x => x.IsRenaming && x != keep).ToList())
        {
            bool commit = !_isHandlingTextBoxEvent && item.EditName != item.Name;
            item.IsRenaming = false;
            if (commit) _ = SafeCommitRename(item, item.EditName, _localFiles.Contains(item));
        }
    }

    private async void RenameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox { DataContext: FileItem item }) return;
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            item.IsRenaming = false;
        }
        else if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await CommitInlineRenameAsync(item);
        }
    }

    private async void RenameTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox { DataContext: FileItem item }) await CommitInlineRenameAsync(item);
    }

    /// <summary>Hiding the box makes it lose focus again; IsRenaming, already false then, keeps that from committing twice.</summary>
    private async Task CommitInlineRenameAsync(FileItem item)
    {
        if (!item.IsRenaming || _isCommittingRename || _isHandlingTextBoxEvent) return;
        await SafeCommitRename(item, item.EditName, _localFiles.Contains(item));
    }

    /// <summary>
    /// Renames in the item's own folder. An existing name is refused on both sides; the remote
    /// rename checks it again on the server (RemoteRenameScope.RenameAsync).
    /// </summary>
    private async Task SafeCommitRename(FileItem item, string newName, bool isLocal)
    {
        if (_isCommittingRename) return;
        _isCommittingRename = true;
        item.IsRenaming = false;
        try
        {
            newName = (newName ?? "").Trim();
            if (newName.Length == 0 || newName == item.Name || item.Name == "..") return;
            if (newName is "." or ".." || newName.IndexOfAny(new[] { '/', '\\', '\0', '\r', '\n' }) >= 0
                || (isLocal && newName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            {
                UiDialogHelper.ShowNotice(this, L.T("이름 변경"), L.T("이름에 사용할 수 없는 문자가 있습니다."));
                return;
            }

            if (isLocal)
            {
                string parent = Path.GetDirectoryName(item.FullPath)!;
                string target = Path.Combine(parent, newName);
                await Task.Run(() =>
                {
                    // Only a change of letter case may land on the same entry.
                    if (!string.Equals(target, item.FullPath, StringComparison.OrdinalIgnoreCase)
                        && (File.Exists(target) || Directory.Exists(target)))
                        throw new RenameNameConflictException();
                    if (item.IsDirectory) Directory.Move(item.FullPath, target);
                    else File.Move(item.FullPath, target);
                });
                Log(L.F($"이름 변경: {item.Name} → {newName}"));
                LoadLocalDirectory(_currentLocalPath);
                RefreshLocalTreeNode(parent);
                return;
            }

            string remoteParent = GetRemoteParentDirectory(item.FullPath);
            var rename = new RemoteRenameScope
            {
                renameHost = _host,
                renameUser = _user,
                renamePassword = _pass,
                parent = remoteParent,
                oldPath = item.FullPath,
                newPath = remoteParent.TrimEnd('/') + "/" + newName,
                nameScope = new NewNameScope { owner = this, newName = newName }
            };
            using (_ownFileOperations.Begin(rename.newPath, item.IsDirectory))
            {
                RegisterOwnUploadedEvent(rename.newPath, item.IsDirectory);
                await ExecuteFtpAsync(rename.RenameAsync);
            }
            Log(L.F($"이름 변경: {item.Name} → {newName}"));
            if (item.IsDirectory) UpdateRenamedRemoteTreeNode(rename.oldPath, rename.newPath, newName);
            await LoadRemoteDirectory(_currentRemotePath);
        }
        catch (RenameNameConflictException ex)
        {
            UiDialogHelper.ShowNotice(this, L.T("이름 변경"), ex.Message);
        }
        catch (Exception ex)
        {
            Log(L.F($"이름 변경 오류: {ex.Message}"));
            UiDialogHelper.ShowNotice(this, L.T("이름 변경"), ex.Message, isError: true);
        }
        finally
        {
            _isCommittingRename = false;
        }
    }
    #endregion
}
