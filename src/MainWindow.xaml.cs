/*
 * Manages the remote recycle bin, the system tray icon and remote tree path handling for the main
 * window. Restoring moves an item out of the bin under a name that does not collide with an
 * existing entry. Permanent delete and emptying both go through ShowTrashOperation, which owns the
 * `_isOperationInProgress` flag, runs the load-then-operate work inside a modal window and
 * refreshes the remote views afterwards. A set of predicates blocks exporting, dragging and
 * uploading anything tied to the bin. The tray icon is created lazily, shown for balloon notices
 * and hidden again once the window is visible. The tree helpers rebase node tags after a rename
 * and resolve remote paths into a single normalized form.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Text.Json;
using FluentFTP;
using ZenveTro.Localization;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace ZenveTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decodes the bin entry's last path segment into an original directory and name, and
        /// throws InvalidOperationException if decoding or the allowed-path check fails. An empty
        /// directory restores into RemoteRootPath. The probe loop checks for a file, then a
        /// directory, and appends `_restored` before the extension until the name is free: if
        /// "report.pdf" is taken, it tries "report_restored.pdf", then "report_restored2.pdf". A
        /// leading dot is not treated as an extension, so ".env" becomes ".env_restored".
        /// RegisterOwnUploadedEvent is called both before and after the rename while scopes on the
        /// source and destination are held.
        /// </summary>
        private async Task RestoreTrashItemAsync(FileItem item) { string originalDir, originalName; if (!TryDecodePhpTrashName(item.FullPath.Split('/').Last(), out originalDir, out originalName)) { Log(L.F($"복원 정보 해석 실패: {item.Name}")); throw new InvalidOperationException(L.T("복원 정보 또는 경로를 확인할 수 없습니다.")); } string destDir = string.IsNullOrEmpty(originalDir) ? RemoteRootPath : "/" + originalDir; if (!TryGetAllowedRemotePath(destDir, out destDir)) { Log(L.F($"복원 경로 제한: {item.Name}")); throw new InvalidOperationException(L.T("복원 정보 또는 경로를 확인할 수 없습니다.")); } using var ownTrashSource = _ownFileOperations.Begin(item.FullPath, item.IsDirectory); await EnsureRemoteDirectoryAsync(destDir); await ExecuteFtpAsync(async () => { string candidate = destDir == "/" ? "/" + originalName : destDir.TrimEnd('/') + "/" + originalName; int counter = 0; while (true) { bool exists = await _ftpClient.FileExists(FtpPathPolicy.Checked(candidate)); if (!exists) { exists = await _ftpClient.DirectoryExists(FtpPathPolicy.Checked(candidate)); } if (!exists) { break; } counter++; if (item.IsDirectory) { string name = originalName + "_restored" + (counter > 1 ? counter.ToString() : ""); candidate = destDir == "/" ? "/" + name : destDir.TrimEnd('/') + "/" + name; } else { int dot = originalName.LastIndexOf('.'); string baseName = dot > 0 ? originalName.Substring(0, dot) : originalName; string ext = dot > 0 ? originalName.Substring(dot) : ""; string name = baseName + "_restored" + (counter > 1 ? counter.ToString() : "") + ext; candidate = destDir == "/" ? "/" + name : destDir.TrimEnd('/') + "/" + name; } } using var ownRestoredDestination = _ownFileOperations.Begin(candidate, item.IsDirectory); RegisterOwnUploadedEvent(candidate, item.IsDirectory); await _ftpClient.Rename(FtpPathPolicy.Checked(item.FullPath), FtpPathPolicy.Checked(candidate)); RegisterOwnUploadedEvent(candidate, item.IsDirectory); }); }

        /// <summary>
        /// Shared driver for the bin's destructive actions. It returns immediately if another
        /// operation is running. The browse path is captured before the dialog opens, so the
        /// refresh afterwards goes back to that location.
        /// </summary>
        private void ShowTrashOperation(
            string title,
            Func<Task<List<FileItem>>> loadItems,
            Func<FileItem, Task> operation,
            string preferredBrowsePath = null)
        {
            if (_isOperationInProgress) return;
            string browsingPath = preferredBrowsePath ?? _currentRemotePath ?? RemoteRootPath;

            var window = new TrashOperationWindow(title) { Owner = this };
            _isOperationInProgress = true;
            bool started = false;
            // The FTP work runs from Loaded, so the dialog is already on screen while it proceeds.
            // The `started` guard keeps the work from running twice if Loaded is raised again.
            window.Loaded += async (_, __) =>
            {
                if (started) return;
                started = true;
                try
                {
                    await EnsureRemoteFtp();
                    await window.RunAsync(loadItems, operation);
                }
                catch (Exception ex)
                {
                    // Failures are reported inside the dialog instead of being thrown, because
                    // nothing above this async handler would observe the exception.
                    window.ShowFailure(L.F($"휴지통 작업 실패\n\n{ex.Message}"));
                }
                finally
                {
                    // The flag is cleared and the views are refreshed whether the work succeeded
                    // or failed.
                    _isOperationInProgress = false;
                    await RefreshAfterTrashChangeAsync(browsingPath);
                }
            };
            try
            {
                // ShowDialog blocks until the window closes. Clearing the flag here as well covers
                // the case where the dialog closes before the Loaded work reaches its own finally
                // block.
                WindowPolicy.Prepare(window).ShowDialog();
            }
            finally
            {
                _isOperationInProgress = false;
            }
        }

        /// <summary>
        /// Makes sure the bin exists, then lists it. Only files and directories are kept, so any
        /// other listing type is left out of an empty-bin run.
        /// </summary>
        private async Task<List<FileItem>> LoadTrashOperationItemsAsync()
        {
            await EnsureRemoteTrashExistsAsync();
            return (await GetRemoteListingAsync(RemoteTrashPath))
                .Where(x => x.Type == FtpObjectType.File ||
                            x.Type == FtpObjectType.Directory)
                .Select(x => new FileItem
                {
                    Name = GetTrashDisplayName(x.Name),
                    FullPath = GetRemoteItemPath(RemoteTrashPath, x),
                    IsDirectory = x.Type == FtpObjectType.Directory
                })
                .ToList();
        }

        private Task DeleteTrashItemAsync(FileItem item)
        {
            // The path is normalized before the containment test, so a path that uses ".." to
            // climb out of the bin resolves outside it and is rejected. The bin root itself is
            // also rejected. Because this method is not async, the exception is thrown when the
            // method is called, not stored in the returned task.
            string path = NormalizeRemotePath(item.FullPath);
            if (!IsSameOrChildRemotePath(path, RemoteTrashPath) || path == NormalizeRemotePath(RemoteTrashPath))
                throw new InvalidOperationException(L.T("휴지통 외부 경로는 삭제할 수 없습니다."));

            return ExecuteFtpAsync(async () =>
            {
                if (item.IsDirectory)
                    await _ftpClient.DeleteDirectory(FtpPathPolicy.Checked(path));
                else
                    await _ftpClient.DeleteFile(FtpPathPolicy.Checked(path));
            });
        }

        /// <summary>
        /// Runs from ShowTrashOperation's finally block, so errors are logged rather than rethrown.
        /// </summary>
        private async Task RefreshAfterTrashChangeAsync(string browsingPath)
        {
            // This is a counter rather than a bool, so overlapping refreshes each add and remove
            // their own suppression. While it is above zero, selecting a tree node here does not
            // trigger navigation.
            _remoteTreeNavigationSuppression++;
            try
            {
                await RefreshRemoteTreeNode(RemoteRootPath);
                // A share-tree failure is ignored so that the remaining refresh steps still run.
                try { await PopulateRemoteShareTreeAsync(); }
                catch { }
                SelectRemoteTreePathWithoutNavigation(browsingPath);
                await LoadRemoteDirectory(browsingPath);
                await CheckUserQuotaAsync();
            }
            catch (Exception ex)
            {
                Log(L.F($"휴지통 작업 후 새로고침 오류: {ex.Message}"));
            }
            finally
            {
                _remoteTreeNavigationSuppression--;
            }
        }

        private void BtnTrashPermanentDelete_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing outside bin mode, with no selection, or while another operation is
            // running.
            if (_isOperationInProgress || !IsRemoteTrashMode || lvRemote.SelectedItems.Count == 0) return;

            // Removes the ".." parent entry. The selection is copied into a list now, so later
            // changes to the selection do not alter what gets deleted.
            var selected = lvRemote.SelectedItems.Cast<FileItem>()
                .Where(x => x.Name != "..")
                .ToList();
            if (selected.Count == 0) return;

            if (!UiDialogHelper.ShowConfirmation(
                    this,
                    L.T("휴지통 영구 삭제"),
                    L.T("선택한 항목을 영구 삭제하시겠습니까?\n이 작업은 되돌릴 수 없습니다."),
                    L.T("영구 삭제"),
                    L.T("취소"),
                    isDestructive: true))
                return;

            // Passes the bin path as the browse path, so the bin listing is the view that reloads
            // afterwards.
            ShowTrashOperation(
                L.T("휴지통 영구 삭제"),
                () => Task.FromResult(selected),
                DeleteTrashItemAsync,
                RemoteTrashPath);
        }

        /// <summary>
        /// The main toolbar button can empty the bin from any view.
        /// </summary>
        private void BtnMainTrashEmpty_Click(object sender, RoutedEventArgs e)
        {
            StartTrashEmptyOperation();
        }

        private void BtnTrashEmpty_Click(object sender, RoutedEventArgs e)
        {
            // The bin toolbar button only acts while the bin is being browsed.
            if (!IsRemoteTrashMode) return;
            StartTrashEmptyOperation();
        }

        private void StartTrashEmptyOperation()
        {
            // Confirmation is asked only when no other operation is running.
            if (_isOperationInProgress) return;

            if (!UiDialogHelper.ShowConfirmation(
                    this,
                    L.T("휴지통 비우기"),
                    L.T("휴지통을 모두 비우시겠습니까?\n이 작업은 되돌릴 수 없습니다."),
                    L.T("비우기"),
                    L.T("취소"),
                    isDestructive: true))
                return;

            // No browse path is passed here, so the refresh returns to the current remote path, or
            // to the root.
            ShowTrashOperation(
                L.T("휴지통 비우기"),
                LoadTrashOperationItemsAsync,
                DeleteTrashItemAsync);
        }

        private bool IsRemoteTrashExportPath(string path)
        {
            return RemoteTrashExportPolicy.IsBlocked(path, RemoteTrashPath);
        }

        /// <summary>
        /// Export from the remote list is blocked while browsing the bin, or when any selected
        /// item lies under the bin path.
        /// </summary>
        private bool IsTrashSelectionExportBlocked(ListView list)
        {
            return ReferenceEquals(list, lvRemote) &&
                   (IsRemoteTrashMode ||
                    list.SelectedItems.OfType<FileItem>().Any(item => IsRemoteTrashExportPath(item.FullPath)));
        }

        private bool ClipboardContainsRemoteTrash()
        {
            // Only remote clipboards are checked. Copying is blocked if the clipboard's source
            // directory or any copied item lies under the bin.
            return !_isClipboardLocal &&
                   (IsRemoteTrashExportPath(_clipboardSourceDir) ||
                    _clipboardItems.Any(item => IsRemoteTrashExportPath(item.FullPath)));
        }

        private bool IsTrashExportDrag(DragEventArgs e)
        {
            // Applies to drags that did not come from lvLocal and that carry an FtpFileItems list
            // in which at least one item falls under the bin.
            return e.Data.GetData("SourceListView") as string != "lvLocal" &&
                   e.Data.GetData("FtpFileItems") is List<FileItem> draggedItems &&
                   draggedItems.Any(item => IsRemoteTrashExportPath(item.FullPath));
        }

        private bool IsTrashDragBlocked()
        {
            return IsRemoteTrashMode;
        }

        /// <summary>
        /// Returns true outside bin mode. In the bin it tells the user that uploading is not
        /// allowed and returns false.
        /// </summary>
        private bool EnsureRemoteUploadAllowed()
        {
            if (!IsRemoteTrashMode) return true;
            UiDialogHelper.ShowNotice(
                this,
                L.T("휴지통"),
                L.T("휴지통에는 파일이나 폴더를 업로드할 수 없습니다."));
            return false;
        }

        /// <summary>
        /// A new menu is built each time it is applied. Restore, permanent delete and empty are the
        /// same handlers the toolbar buttons use.
        /// </summary>
        private ContextMenu CreateTrashContextMenu()
        {
            var menu = new ContextMenu();

            var restore = new MenuItem { Header = L.T("복원") };
            restore.Click += BtnTrashRestore_Click;
            menu.Items.Add(restore);

            var permanentDelete = new MenuItem { Header = L.T("영구삭제") };
            permanentDelete.Click += BtnTrashPermanentDelete_Click;
            menu.Items.Add(permanentDelete);

            menu.Items.Add(new Separator());
            var empty = new MenuItem { Header = L.T("휴지통 전체 비우기") };
            empty.Click += BtnTrashEmpty_Click;
            menu.Items.Add(empty);

            menu.Items.Add(new Separator());
            var info = new MenuItem { Header = L.T("삭제정보") };
            info.Click += BtnTrashDeleteInfo_Click;
            menu.Items.Add(info);
            return menu;
        }

        private void ApplyRemoteTrashContextMenu()
        {
            if (IsRemoteTrashMode)
            {
                lvRemote.ContextMenu = CreateTrashContextMenu();
            }
            else
            {
                RestoreNormalRemoteContextMenu();
            }
        }

        private void RestoreNormalRemoteContextMenu()
        {
            lvRemote.ContextMenu = remoteNormalContextMenu;
        }

        private void UpdateRemoteTrashUi()
        {
            bool isTrash = IsRemoteTrashMode;

            // The button that opens the bin is hidden while browsing it, and the three bin actions
            // are shown only there. The context menu is switched in the same call so the buttons
            // and the menu stay in step.
            btnRemoteTrash.Visibility = isTrash ? Visibility.Collapsed : Visibility.Visible;
            btnTrashRestore.Visibility = isTrash ? Visibility.Visible : Visibility.Collapsed;
            btnTrashPermanentDelete.Visibility = isTrash ? Visibility.Visible : Visibility.Collapsed;
            btnTrashEmpty.Visibility = isTrash ? Visibility.Visible : Visibility.Collapsed;
            ApplyRemoteTrashContextMenu();
        }

        private void EnsureTrayIcon()
        {
            // The icon is created only once, and stays hidden until a notice or SendToTray shows
            // it.
            if (_trayIcon != null) return;

            System.Drawing.Icon icon = null;
            try
            {
                // Uses the executable's own icon. If it cannot be extracted, the generic
                // application icon is used instead.
                if (!string.IsNullOrEmpty(Environment.ProcessPath))
                    icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath);
            }
            catch { }

            _trayIcon = new WinForms.NotifyIcon
            {
                Text = L.T("BRIRAVAN 접속기"),
                Icon = icon ?? System.Drawing.SystemIcons.Application,
                Visible = false
            };

            var menu = new WinForms.ContextMenuStrip();

            var openItem = new WinForms.ToolStripMenuItem(L.T("열기"));
            // Tray menu events are passed through Dispatcher.Invoke so that the window's members
            // are accessed on its own thread.
            openItem.Click += (_, __) => Dispatcher.Invoke(RestoreFromTrayOrActivate);

            _trayNewFileNotificationItem = new WinForms.ToolStripMenuItem(L.T("신규파일 알림"))
            {
                CheckOnClick = true,
                Checked = AppSettings.Config.NewFileNotificationEnabled
            };
            // CheckOnClick flips Checked before Click is raised, so `Checked` already holds the
            // new state here.
            _trayNewFileNotificationItem.Click += (_, __) => Dispatcher.Invoke(() =>
            {
                bool enabled = _trayNewFileNotificationItem?.Checked == true;
                SetNewFileNotificationEnabled(enabled);
            });

            var exitItem = new WinForms.ToolStripMenuItem(L.T("프로그램 종료"));
            exitItem.Click += (_, __) => Dispatcher.Invoke(ExitFromTray);

            menu.Items.Add(openItem);
            menu.Items.Add(_trayNewFileNotificationItem);
            menu.Items.Add(new WinForms.ToolStripSeparator());
            menu.Items.Add(exitItem);

            _trayIcon.ContextMenuStrip = menu;
            _trayIcon.DoubleClick += (_, __) => Dispatcher.Invoke(RestoreFromTrayOrActivate);
        }

        /// <summary>
        /// Keeps the window menu and the tray menu in agreement, then persists the setting.
        /// </summary>
        private void SetNewFileNotificationEnabled(bool isEnabled)
        {
            AppSettings.Config.NewFileNotificationEnabled = isEnabled;
            if (menuNewFileNotification != null)
            {
                menuNewFileNotification.IsChecked = isEnabled;
            }
            if (_trayNewFileNotificationItem != null)
            {
                _trayNewFileNotificationItem.Checked = isEnabled;
            }
            AppSettings.SaveConfig();
        }

        private void SyncTrayNotificationMenuState()
        {
            // Copies the saved setting onto the tray item, if the tray item has been created.
            if (_trayNewFileNotificationItem != null)
            {
                _trayNewFileNotificationItem.Checked = AppSettings.Config.NewFileNotificationEnabled;
            }
        }

        private void ShowNewFileTrayNotification(IReadOnlyList<NewFileEvent> items)
        {
            if (!AppSettings.Config.NewFileNotificationEnabled || items == null || items.Count == 0) return;

            // Collapses duplicate events that share an identity key, keeping the newest timestamp
            // for each key.
            var latestEvents = items
                .GroupBy(GetNewFileIdentityKey, StringComparer.Ordinal)
                .Select(group => group.OrderByDescending(x => x.Timestamp).First())
                .ToList();
            if (latestEvents.Count == 0) return;

            EnsureTrayIcon();
            if (_trayIcon == null) return;

            bool wasVisibleToUser = IsVisible && ShowInTaskbar;
            _trayIcon.Visible = true;
            _trayIcon.BalloonTipTitle = L.T("BRIRAVAN 접속기 - 신규 파일");
            // Names at most three files. With five events, for example, the text lists three names
            // followed by a count of the other 2.
            string names = string.Join(", ", latestEvents.Take(3).Select(x => x.Name));
            if (latestEvents.Count > 3) names += L.F($" 외 {latestEvents.Count - 3}개");
            _trayIcon.BalloonTipText = latestEvents.Count == 1
                ? L.F($"신규 파일이 올라왔습니다.\n{latestEvents[0].Name}")
                : L.F($"신규 파일 {latestEvents.Count}개가 올라왔습니다.\n{names}");
            _trayIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(6000);

            // If the window was visible when the notice appeared, the icon is hidden again after 7
            // seconds. It is hidden only if the window is still shown in the taskbar at that
            // point, so an icon for a window sent to the tray meanwhile stays visible.
            if (wasVisibleToUser)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(7000);
                    Dispatcher.Invoke(() =>
                    {
                        if (_trayIcon != null && IsVisible && ShowInTaskbar)
                            _trayIcon.Visible = false;
                    });
                });
            }
        }

        private void ShowTransferCompleteTrayNotification(int completedCount, bool stopped = false)
        {
            // Negative counts are ignored. A count of zero is reported only when the transfer was
            // stopped.
            if (completedCount < 0) return;
            if (completedCount == 0 && !stopped) return;

            EnsureTrayIcon();
            if (_trayIcon == null) return;

            bool wasVisibleToUser = IsVisible && ShowInTaskbar;
            _trayIcon.Visible = true;
            _trayIcon.BalloonTipTitle = stopped ? L.T("BRIRAVAN 접속기 - 파일 전송 중지") : L.T("BRIRAVAN 접속기 - 파일 전송 완료");
            _trayIcon.BalloonTipText = stopped
                ? L.F($"{completedCount}개 파일 완료 · 전송을 중지했습니다.")
                : L.F($"{completedCount}개의 파일이 전송 되었습니다.");
            _trayIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
            _trayIcon.ShowBalloonTip(6000);

            if (wasVisibleToUser)
            {
                _ = Task.Run(async () =>
                {
                    await Task.Delay(7000);
                    Dispatcher.Invoke(() =>
                    {
                        if (_trayIcon != null && IsVisible && ShowInTaskbar)
                            _trayIcon.Visible = false;
                    });
                });
            }
        }

        private void SendToTray()
        {
            // Sending to the tray is refused while a transfer is running, and the user is told to
            // stop the transfer first.
            if (TransferWorkBusy)
            {
                UiDialogHelper.ShowNotice(
                    GetTransferDialogOwner(),
                    L.T("파일 전송"),
                    L.T("전송 중에는 프로그램을 트레이로 내릴 수 없습니다.\n전송창에서 먼저 전송을 중지해 주세요."),
                    isError: false);
                return;
            }

            EnsureTrayIcon();
            if (_trayIcon != null)
            {
                _trayIcon.Visible = true;
                _trayIcon.BalloonTipTitle = L.T("BRIRAVAN 접속기");
                _trayIcon.BalloonTipText = L.T("프로그램이 계속 실행 중입니다. 종료하시려면 트레이 우클릭 메뉴를 이용하세요.");
                _trayIcon.BalloonTipIcon = WinForms.ToolTipIcon.Info;
                _trayIcon.ShowBalloonTip(5000);
            }

            // Hides the window from both the taskbar and the screen. RestoreFromTrayOrActivate
            // reverses both.
            ShowInTaskbar = false;
            Hide();
        }

        public void RestoreFromTrayOrActivate()
        {
            // Can be called from any thread; the call is re-entered on the window's dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(RestoreFromTrayOrActivate);
                return;
            }

            EnsureTrayIcon();
            if (_trayIcon != null)
                _trayIcon.Visible = false;

            ShowInTaskbar = true;
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;

            Activate();
            // Setting Topmost on and then off brings the window to the front without leaving it
            // pinned above other windows.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        private void ExitFromTray()
        {
            // Exiting is refused during a transfer. The window is restored first so the notice has
            // a visible owner.
            if (TransferWorkBusy)
            {
                RestoreFromTrayOrActivate();
                UiDialogHelper.ShowNotice(
                    GetTransferDialogOwner(),
                    L.T("파일 전송"),
                    L.T("전송 중에는 프로그램을 종료할 수 없습니다.\n전송창에서 먼저 전송을 중지해 주세요."),
                    isError: false);
                return;
            }

            // The flag is set before Close runs. The window is made visible first, so Close acts
            // on a shown window.
            _allowRealClose = true;
            if (_trayIcon != null)
                _trayIcon.Visible = false;

            ShowInTaskbar = true;
            if (!IsVisible) Show();
            Close();
        }

        private void DisposeTrayIcon()
        {
            try
            {
                if (_trayIcon != null)
                {
                    _trayIcon.Visible = false;
                    _trayIcon.ContextMenuStrip?.Dispose();
                    _trayIcon.Dispose();
                    // Setting the field to null lets EnsureTrayIcon create a fresh icon later. Any
                    // exception during disposal is swallowed.
                    _trayIcon = null;
                }
            }
            catch { }
        }

        private void UpdateRenamedRemoteTreeNode(string oldPath, string newPath, string newName)
        {
            // Returns without changes if the renamed node is not in the remote tree.
            var node = FindTreeViewItem(tvRemote.Items, oldPath, false);
            if (node == null) return;
            string oldRoot = NormalizeRemotePath(oldPath), newRoot = NormalizeRemotePath(newPath);
            // Rewrites the tag of the node and every descendant. Placeholder "DUMMY" tags are
            // skipped. For example, renaming "/a/b" to "/a/c" turns a child tag "/a/b/x" into
            // "/a/c/x", keeping everything after the old root.
            void Rebase(TreeViewItem entry)
            {
                if (entry.Tag is string raw && raw != "DUMMY")
                {
                    string normalized = NormalizeRemotePath(raw);
                    if (IsSameOrChildRemotePath(normalized, oldRoot)) entry.Tag = newRoot + normalized[oldRoot.Length..];
                }
                foreach (var child in entry.Items.OfType<TreeViewItem>()) Rebase(child);
            }
            Rebase(node);
            node.Header = CreateTreeHeader(newName, null);
            var parent = ItemsControl.ItemsControlFromItemContainer(node) as TreeViewItem;
            if (parent != null)
            {
                // Re-sorts the siblings by their last path segment using FolderTreeNameComparer,
                // then by full tag in ordinal order, so the renamed node moves to its new
                // position.
                var sorted = parent.Items.OfType<TreeViewItem>().OrderBy(x => (x.Tag?.ToString() ?? "").TrimEnd('/').Split('/').Last(), FolderTreeNameComparer).ThenBy(x => x.Tag?.ToString(), StringComparer.Ordinal).ToArray();
                parent.Items.Clear();
                foreach (var item in sorted) parent.Items.Add(item);
            }
        }

        /// <summary>
        /// Depth-first search that returns the first match. Local paths ignore trailing separators
        /// and compare case-insensitively. Remote paths are normalized and compare ordinally.
        /// </summary>
        private static TreeViewItem FindTreeViewItem(ItemCollection items, string path, bool isLocal)
        {
            if (string.IsNullOrEmpty(path)) return null;
            string normalized = isLocal ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : NormalizeRemotePath(path);

            foreach (var entry in items)
            {
                if (entry is TreeViewItem item)
                {
                    string tag = item.Tag?.ToString() ?? "";
                    string itemNorm = isLocal ? tag.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : NormalizeRemotePath(tag);

                    if (string.Equals(itemNorm, normalized, isLocal ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
                        return item;

                    // Passes the original path down, so each level normalizes it again.
                    var childMatch = FindTreeViewItem(item.Items, path, isLocal);
                    if (childMatch != null) return childMatch;
                }
            }
            return null;
        }

        private static string NormalizeRemotePath(string path)
        {
            // Empty or whitespace input means the root. The share virtual tag is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(path)) return "/";
            if (string.Equals(path, RemoteShareVirtualTag, StringComparison.Ordinal)) return path;
            // Called only for its validation; the returned value is not used.
            FtpPathPolicy.Checked(path);
            string normalized = path.Trim().Replace('\\', '/');
            if (!normalized.StartsWith('/')) normalized = "/" + normalized;

            var parts = new List<string>();
            // Folds "." and ".." segments, and ".." never climbs above the root. For example,
            // "a\\b/../c/." becomes "/a/c", and "../.." becomes "/".
            foreach (string part in normalized.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (part == ".") continue;
                if (part == "..")
                {
                    if (parts.Count > 0) parts.RemoveAt(parts.Count - 1);
                }
                else parts.Add(part);
            }

            return parts.Count == 0 ? "/" : "/" + string.Join("/", parts);
        }

        /// <summary>
        /// The "root" user is matched case-insensitively. That login's remote root is "/home",
        /// while every other user's is "/".
        /// </summary>
        private bool IsRootLogin => string.Equals(_user, "root", StringComparison.OrdinalIgnoreCase);
        private string RemoteRootPath => IsRootLogin ? "/home" : "/";
    }
}
