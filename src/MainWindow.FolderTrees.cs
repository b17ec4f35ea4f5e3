/*
 * Builds and refreshes the window's local and remote folder trees and decides which remote paths
 * are shown or reachable. Every tree node carries its path in Tag and, until loaded, one
 * placeholder child; expanding a node replaces the placeholder with its subfolders, which are
 * listed and sorted off the UI thread. Remote listings run under _ftpMutex with a 20-second budget
 * and are dropped if the transfer batch version has changed. Both trees key their in-flight loads
 * by node, so that only the newest load for a node fills it and clears its bookkeeping. Log
 * marshals every message to the dispatcher and keeps a bounded history for the log box.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FluentFTP;
using ZenveTro.Localization;
using System.Threading;
using System.Threading.Tasks;
using DrawingIcon = System.Drawing.Icon;

namespace ZenveTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Both paths are normalized and compared ordinally. For example, "/data/a" under "/data"
        /// is true because it starts with "/data/", but "/database" is false. Trimming the trailing
        /// slash turns "/" into the prefix "/", so every absolute path counts as under the root.
        /// </summary>
        private static bool IsSameOrChildRemotePath(string path, string parentPath)
        {
            var normalizedPath = NormalizeRemotePath(path);
            var normalizedParent = NormalizeRemotePath(parentPath);
            return string.Equals(normalizedPath, normalizedParent, StringComparison.Ordinal)
                || normalizedPath.StartsWith(normalizedParent.TrimEnd('/') + "/", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only a root login is restricted: the path must lie within RemoteRootPath and outside
        /// /home/admin and everything below it.
        /// </summary>
        private bool IsAllowedRemotePath(string path)
        {
            if (!IsRootLogin)
                return true;
            var normalizedPath = NormalizeRemotePath(path);
            if (!IsSameOrChildRemotePath(normalizedPath, RemoteRootPath))
                return false;
            return !IsSameOrChildRemotePath(normalizedPath, "/home/admin");
        }

        /// <summary>
        /// A null path falls back to RemoteRootPath. When NormalizeRemotePath throws
        /// ArgumentException, the out value is RemoteRootPath and the result is false. A
        /// normalizable but disallowed path still comes back normalized, with false.
        /// </summary>
        private bool TryGetAllowedRemotePath(string? path, out string normalizedPath)
        {
            try
            {
                normalizedPath = NormalizeRemotePath(path ?? RemoteRootPath);
                return IsAllowedRemotePath(normalizedPath);
            }
            catch (ArgumentException)
            {
                normalizedPath = RemoteRootPath;
                return false;
            }
        }

        /// <summary>
        /// FullName is preferred over Name. A relative result is joined to the parent: parent
        /// "/data/" and name "pics" give "/data" + "/" + "pics".
        /// </summary>
        internal static string GetRemoteItemPath(string parentPath, FtpListItem item)
        {
            var normalizedParent = NormalizeRemotePath(parentPath);
            var itemPath = string.IsNullOrWhiteSpace(item.FullName) ? item.Name : item.FullName;
            if (!itemPath.StartsWith('/'))
                return NormalizeRemotePath(normalizedParent.TrimEnd('/') + "/" + itemPath);
            return NormalizeRemotePath(itemPath);
        }

        /// <summary>
        /// Only the last segment counts, after backslashes become slashes and trailing slashes are
        /// trimmed. For example, "a/.cfg/" yields ".cfg", which is hidden. Blank names are never
        /// hidden.
        /// </summary>
        private static bool IsHiddenRemoteName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            var normalized = name.Replace('\\', '/').TrimEnd('/');
            var separator = normalized.LastIndexOf('/');
            var final = separator >= 0 ? normalized[(separator + 1)..] : normalized;
            return final.StartsWith(".", StringComparison.Ordinal);
        }

        /// <summary>
        /// True when any non-empty segment, at any depth, starts with a dot.
        /// </summary>
        private static bool HasHiddenRemotePathSegment(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            return path.Replace('\\', '/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries)
                .Any(x => x.StartsWith(".", StringComparison.Ordinal));
        }

        /// <summary>
        /// Dot-names are hidden for every login. A root login also hides anything outside the
        /// allowed area, plus the entries named admin and .trash directly under RemoteRootPath.
        /// </summary>
        private bool ShouldHideRemoteItem(string parentPath, FtpListItem item)
        {
            if (IsHiddenRemoteName(item.Name))
                return true;
            var normalizedParent = NormalizeRemotePath(parentPath);
            var itemPath = GetRemoteItemPath(normalizedParent, item);
            if (IsRootLogin)
            {
                if (!IsAllowedRemotePath(itemPath))
                    return true;
                if (normalizedParent == RemoteRootPath && (string.Equals(item.Name, "admin", StringComparison.Ordinal) || string.Equals(item.Name, ".trash", StringComparison.Ordinal)))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Null entries are dropped before the hide rules run.
        /// </summary>
        private FtpListItem[] FilterRemoteListing(string parentPath, IEnumerable<FtpListItem> listing)
            => listing.Where(x => x != null && !ShouldHideRemoteItem(parentPath, x)).ToArray();


        /// <summary>
        /// Refresh a specific local tree node.
        /// </summary>
        private async void RefreshLocalTreeNode(string path)
        {
            if (string.IsNullOrEmpty(path)) return;

            var node = FindTreeViewItem(tvLocal.Items, path, true);
            // A node still holding its placeholder has never been loaded and will load on
            // expansion, so there is nothing to refresh.
            if (node == null || IsDummyItem(node))
                return;

            await LoadLocalTreeChildrenAsync(node);
        }

        /// <summary>
        /// Refresh a specific remote tree node.
        /// </summary>
        private async Task RefreshRemoteTreeNode(string path)
        {
            if (string.IsNullOrEmpty(path) || _ftpClient == null) return;
            var normPath = NormalizeRemotePath(path);
            var node = FindTreeViewItem(tvRemote.Items, normPath, false);
            if (node != null && !IsDummyItem(node))
                await LoadRemoteTreeChildrenAsync(node);
            // For a non-root login, refreshing "/" also rebuilds the share tree; a failure there
            // is swallowed so the node refresh still counts as done.
            if (!IsRootLogin && normPath == "/")
            {
                try { await PopulateRemoteShareTreeAsync(); } catch { }
            }
        }

        // ---------------------------------------------------------------------
        // REMOTE TREE (async)
        // ---------------------------------------------------------------------
        private async Task LoadRemoteTreeChildrenAsync(TreeViewItem node)
        {
            // The virtual share node has no server folder behind it, so it is never listed.
            if (_ftpClient == null || node.Tag is not string nodePath || nodePath == RemoteShareVirtualTag) return;
            var path = NormalizeRemotePath(nodePath);
            if (!TryGetAllowedRemotePath(path, out path))
                return;
            // The batch version is captured before any await so a listing started under an earlier
            // transfer batch is abandoned rather than applied to the new connection state.
            var batchVersion = Volatile.Read(ref _transferBatchVersion);
            // A newer load for the same node cancels the older one. The older one then sees its
            // token cancelled and leaves the node alone.
            if (_remoteTreeLoads.TryGetValue(node, out var previous)) previous.Cancel();
            using var cancellation = new CancellationTokenSource();
            try
            {
                _remoteTreeLoads[node] = cancellation;
                node.Cursor = Cursors.AppStarting;
                var listing = await ReadRemoteTreeListingAsync(path, batchVersion, cancellation.Token);
                // Sorting runs on the thread pool. The ordinal ThenBy gives a fixed order to names
                // that FolderTreeNameComparer ranks as equal.
                var folders = await Task.Run(() => listing
                    .Where(x => x.Type == FtpObjectType.Directory)
                    .OrderBy(x => x.Name, FolderTreeNameComparer)
                    .ThenBy(x => x.Name, StringComparer.Ordinal)
                    .ToArray(), cancellation.Token);
                // The node may have been detached while the listing was read, for example by a
                // whole-tree rebuild; filling a detached node would be wasted work. A load that a
                // newer one has cancelled leaves the node to it.
                if (!IsAttachedRemoteTreeNode(node) || cancellation.IsCancellationRequested) return;
                // The counter is raised only around the clear and lowered in finally, so an
                // exception cannot leave it raised.
                _remoteTreeNavigationSuppression++;
                try { node.Items.Clear(); }
                finally { _remoteTreeNavigationSuppression--; }
                for (var i = 0; i < folders.Length; i++)
                {
                    // This is checked again on every pass because the Background yield below lets
                    // other work detach the node or start a newer load.
                    if (!IsAttachedRemoteTreeNode(node) || cancellation.IsCancellationRequested) return;
                    var folder = folders[i];
                    // The child's path comes from GetRemoteItemPath; its placeholder makes it
                    // expandable, and the shared handler loads it on demand.
                    var child = new TreeViewItem { Header = CreateTreeHeader(folder.Name, null), Tag = GetRemoteItemPath(path, folder) };
                    child.Items.Add(CreateDummyItem()); child.Expanded += TvRemote_Expanded; node.Items.Add(child);
                    // The loop yields to the dispatcher after every 64 children. With 200 folders
                    // it yields after the 64th, 128th and 192nd, keeping the UI responsive.
                    if ((i + 1) % 64 == 0) await Dispatcher.Yield(DispatcherPriority.Background);
                }
            }
            catch (Exception ex)
            {
                // Errors from a superseded or detached load are not logged. The 20-second budget
                // lives on a separate linked source, so a timeout leaves this token uncancelled
                // and is logged.
                if (!IsAttachedRemoteTreeNode(node) || cancellation.IsCancellationRequested) return;
                // An emptied node gets its placeholder back and is collapsed, so expanding it
                // again retries the listing.
                if (IsDummyItem(node) || node.Items.Count == 0)
                {
                    if (node.Items.Count == 0) node.Items.Add(CreateDummyItem());
                    node.IsExpanded = false;
                }
                Log(L.F($"원격 트리 로드 오류: {GetFtpExceptionDetails(ex)}"));
            }
            finally
            {
                // Only the load still registered for the node removes the entry and resets the
                // cursor. A newer load keeps its entry and its AppStarting cursor.
                if (_remoteTreeLoads.TryGetValue(node, out var latest) && ReferenceEquals(latest, cancellation))
                {
                    _remoteTreeLoads.Remove(node);
                    node.ClearValue(FrameworkElement.CursorProperty);
                }
            }
        }

        /// <summary>
        /// Walks up the item containers to the topmost ItemsControl. A node removed from the tree
        /// reaches null and is reported as detached.
        /// </summary>
        private bool IsAttachedRemoteTreeNode(TreeViewItem node)
        {
            var parent = ItemsControl.ItemsControlFromItemContainer(node);
            while (parent is TreeViewItem tree)
                parent = ItemsControl.ItemsControlFromItemContainer(tree);
            return ReferenceEquals(parent, tvRemote);
        }

        /// <summary>
        /// Runs on the thread pool under a 20-second budget linked to the caller's token. The batch
        /// version is compared inside the lock, so a listing queued behind a transfer batch change
        /// is abandoned before it touches the connection.
        /// </summary>
        private Task<FtpListItem[]> ReadRemoteTreeListingAsync(string path, long batchVersion, CancellationToken cancellationToken)
        {
            return Task.Run(async () =>
            {
                using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                budget.CancelAfter(TimeSpan.FromSeconds(20));
                var token = budget.Token;
                // The wait sits outside the try, so a wait that is cancelled never releases a slot
                // it did not take.
                await _ftpMutex.WaitAsync(token);
                var connectionTouched = false;
                try
                {
                    token.ThrowIfCancellationRequested();
                    if (batchVersion != Volatile.Read(ref _transferBatchVersion))
                        throw new OperationCanceledException();
                    // From here on, any failure, including cancellation mid-listing, disconnects
                    // the client while the lock is still held. Failures before this point leave
                    // the connection as it is.
                    connectionTouched = true;
                    await EnsureFtpConnectedLockedAsync();
                    token.ThrowIfCancellationRequested();
                    var listing = await _ftpClient!.GetListing(FtpPathPolicy.Checked(path), token);
                    // A null listing is treated as empty.
                    return FilterRemoteListing(path, listing ?? Array.Empty<FtpListItem>());
                }
                catch
                {
                    if (connectionTouched)
                        await DisconnectFtpLockedAsync();
                    throw;
                }
                finally { _ftpMutex.Release(); }
            }, cancellationToken);
        }

        /// <summary>
        /// Builds a 22-pixel horizontal header holding a 16-pixel icon, or a filled vector glyph
        /// when no icon is given, followed by the name.
        /// </summary>
        public static StackPanel CreateTreeHeader(string name, ImageSource? icon, bool isLabel = false)
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal, Height = 22 };
            if (icon != null)
            {
                panel.Children.Add(new Image { Source = icon, Width = 16, Height = 16, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            }
            else
            {
                panel.Children.Add(new System.Windows.Shapes.Path
                {
                    Width = 16, Height = 16,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    Fill = (SolidColorBrush)new BrushConverter().ConvertFrom("#FFB300")!,
                    Data = System.Windows.Media.Geometry.Parse("M10,4H4C2.89,4 2.01,4.89 2.01,6L2,18C2,19.11 2.89,20 4,20H20C21.11,20 22,19.11 22,18V8C22,6.89 21.11,6 20,6H12L10,4Z")
                });
            }
            var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = System.Windows.Media.Brushes.Black, FontSize = 12 };
            // A name from the disk or the server is data: it is bound, so WindowPolicy leaves it as
            // it is. Only the labels the code makes follow the display language.
            if (isLabel) text.Text = name;
            else text.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding { Source = name });
            panel.Children.Add(text);
            return panel;
        }

        // ---------------------------------------------------------------------
        // UI SETUP / EVENT HANDLERS
        // ---------------------------------------------------------------------

        private async void LoadDriveList()
        {
            // The Desktop comes first when it exists, then the drives from the snapshot.
            cbDrives.Items.Clear();
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            if (Directory.Exists(desktopPath))
            {
                cbDrives.Items.Add(new DriveItemInfo { DisplayName = L.T("바탕화면"), Path = desktopPath, Icon = ShellIconHelper.GetDesktopIcon() });
            }
            foreach (var drive in await ReadDriveSnapshotAsync())
                cbDrives.Items.Add(new DriveItemInfo { DisplayName = drive.Name, Path = drive.Path, Icon = drive.Icon });
            // The same flag that TvLocal_SelectedItemChanged checks is raised while the combo box
            // selection is set, and reset in finally. The match ignores trailing separators and
            // case.
            _isInternalSelection = true;
            try { cbDrives.SelectedItem = cbDrives.Items.OfType<DriveItemInfo>().FirstOrDefault(x => _currentLocalPath.TrimEnd('\\', '/').Equals(x.Path.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)); }
            finally { _isInternalSelection = false; }
        }

        private void Log(string message)
        {
            // Dispatcher.Invoke runs the body on the UI thread and blocks a calling background
            // thread until it finishes.
            Dispatcher.Invoke(() =>
            {
                var now = DateTime.Now;
                // Longer messages are cut to 4096 characters plus an ellipsis before being stored
                // anywhere.
                if (message.Length > 4096) message = message[..4096] + "…";
                // The diagnostic log gets a full date stamp and the display-language text, passed
                // through DiagnosticLog.Redact with _pass.
                _diagnosticLog.Append($"[{now:yyyy-MM-dd HH:mm:ss}] " + DiagnosticLog.Redact(L.Display(message), _pass));
                // The untranslated message is kept so the visible log can be rebuilt in the
                // current display language.
                _localizedLog.Add((now, message));
                // Once past 2000 entries, the oldest 200 are dropped and the whole text is
                // rebuilt. The 2001st entry therefore leaves 1801. Below that limit, lines are
                // simply appended.
                if (_localizedLog.Count > 2000)
                {
                    _localizedLog.RemoveRange(0, 200);
                    txtLog.Text = string.Concat(_localizedLog.Select(e => $"[{e.Time:HH:mm:ss}] {L.Display(e.Message)}{Environment.NewLine}"));
                }
                else txtLog.AppendText(L.F($"[{now:HH:mm:ss}] {L.Display(message)}{Environment.NewLine}"));
                txtLog.ScrollToEnd();
            });
        }

        private async void InitLocalTree()
        {
            tvLocal.Items.Clear();

            // Falls back to the icon of the System folder when the shell lookup returns null.
            var thisPcIcon = ShellIconHelper.GetIcon("shell:::20D04FE0-3AEA-1069-A2D8-08002B30309D", true)
                          ?? ShellIconHelper.GetIcon(Environment.GetFolderPath(Environment.SpecialFolder.System), true);
            // "THIS_PC" is a sentinel Tag that every loader and selection handler skips.
            var rootItem = new TreeViewItem { Header = CreateTreeHeader(L.T("내 PC"), thisPcIcon, isLabel: true), Tag = "THIS_PC", IsExpanded = true };

            // Quick folders are sorted by their localized names; Downloads is built from the user
            // profile because it has no SpecialFolder value here.
            foreach (var quickFolder in new[]
            {
                (Name: L.T("바탕화면"), Folder: Environment.SpecialFolder.Desktop, Path: (string?)null),
                (Name: L.T("다운로드"), Folder: Environment.SpecialFolder.UserProfile, Path: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")),
                (Name: L.T("문서"), Folder: Environment.SpecialFolder.MyDocuments, Path: (string?)null),
                (Name: L.T("사진"), Folder: Environment.SpecialFolder.MyPictures, Path: (string?)null),
                (Name: L.T("동영상"), Folder: Environment.SpecialFolder.MyVideos, Path: (string?)null),
                (Name: L.T("음악"), Folder: Environment.SpecialFolder.MyMusic, Path: (string?)null)
            }.OrderBy(x => x.Name, FolderTreeNameComparer))
            {
                var path = quickFolder.Path ?? Environment.GetFolderPath(quickFolder.Folder);
                // Folders that are unresolved or missing are left out.
                if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                {
                    var icon = ShellIconHelper.GetIcon(path, true);
                    var item = new TreeViewItem { Header = CreateTreeHeader(quickFolder.Name, icon, isLabel: true), Tag = path };
                    item.Items.Add(CreateDummyItem());
                    item.Expanded += TvLocal_Expanded;
                    rootItem.Items.Add(item);
                }
            }

            var drives = await ReadDriveSnapshotAsync();
            foreach (var drive in drives)
            {
                // A drive without a label gets a localized "local disk" label marked isLabel so it
                // follows the display language. A drive's own label is bound as data.
                var label = string.IsNullOrWhiteSpace(drive.Label) ? L.F($"로컬 디스크 ({drive.Name.TrimEnd('\\')})") : drive.Label + " (" + drive.Name.TrimEnd('\\') + ")";
                var item = new TreeViewItem { Header = CreateTreeHeader(label, drive.Icon, isLabel: string.IsNullOrWhiteSpace(drive.Label)), Tag = drive.Path };
                item.Items.Add(CreateDummyItem());
                item.Expanded += TvLocal_Expanded;
                rootItem.Items.Add(item);
            }
            // The root is attached only after the drive snapshot arrives, so the tree stays empty
            // until then.
            tvLocal.Items.Add(rootItem);
        }

        private void TvLocal_Expanded(object sender, RoutedEventArgs e)
        {
            // Each node subscribes to this handler and Expanded bubbles. Checking OriginalSource
            // and marking the event handled keeps ancestors from reacting to a child's expansion.
            if (e.OriginalSource is TreeViewItem item && IsDummyItem(item))
            {
                e.Handled = true;
                PopulateLocalNode(item);
            }
        }

        private async void PopulateLocalNode(TreeViewItem item)
        {
            // Once loading starts the placeholder is gone, so a second call is a no-op.
            if (!IsDummyItem(item))
                return;
            await LoadLocalTreeChildrenAsync(item);
        }

        private async Task LoadLocalTreeChildrenAsync(TreeViewItem item)
        {
            var path = item.Tag?.ToString() ?? "";
            if (string.IsNullOrEmpty(path) || path == "THIS_PC") return;

            // Each load takes a new global version and records it for the node. Only the load
            // whose version is still recorded may fill the node or clear the entry.
            var version = ++_localTreeLoadVersion;
            _localTreeLoads[item] = version;
            // Clearing first removes the placeholder, which also stops PopulateLocalNode from
            // starting a duplicate load.
            item.Items.Clear();

            try
            {
                var children = await Task.Run(() =>
                {
                    var folders = new List<(string Name, string Path, ImageSource? Icon)>();
                    // A failure while reading one entry only skips that entry. A failure of the
                    // enumeration itself, such as a drive not ready, reaches the outer catch.
                    foreach (var dir in new DirectoryInfo(path).EnumerateDirectories())
                    {
                        try
                        {
                            // Hidden and system folders are never shown.
                            if ((dir.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0)
                                continue;
                            folders.Add((dir.Name, dir.FullName, ShellIconHelper.GetIcon(dir.FullName, true)));
                        }
                        catch { }
                    }
                    return folders
                        .OrderBy(x => x.Name, FolderTreeNameComparer)
                        .ThenBy(x => x.Name, StringComparer.Ordinal)
                        .ToArray();
                });
                if (!_localTreeLoads.TryGetValue(item, out var latest) || latest != version) return;
                foreach (var folder in children)
                {
                    var child = new TreeViewItem { Header = CreateTreeHeader(folder.Name, folder.Icon), Tag = folder.Path };
                    child.Items.Add(CreateDummyItem());
                    child.Expanded += TvLocal_Expanded;
                    item.Items.Add(child);
                }
                // Re-running the sync lets a pending selection continue into the children that
                // have just been added.
                SyncLocalTreeSelection(_currentLocalPath);
            }
            catch (Exception ex)
            {
                // A failed listing (a drive not ready, no access) gives the still-current node its
                // placeholder back, collapsed, so expanding it again retries.
                if (_localTreeLoads.TryGetValue(item, out var latest) && latest == version && item.Items.Count == 0)
                {
                    item.Items.Add(CreateDummyItem());
                    item.IsExpanded = false;
                }
                Log(L.F($"로컬 트리 로드 오류: {ex.Message}"));
            }
            finally
            {
                if (_localTreeLoads.TryGetValue(item, out var current) && current == version)
                    _localTreeLoads.Remove(item);
            }
        }

        private void SyncLocalTreeSelection(string targetPath)
        {
            if (string.IsNullOrEmpty(targetPath) || tvLocal.Items.Count == 0) return;
            // The flag keeps TvLocal_SelectedItemChanged from reloading the directory that is
            // already shown.
            _isInternalSelection = true;
            try
            {
                if (tvLocal.Items[0] is TreeViewItem thisPc)
                    ExpandAndSelectNode(thisPc, Path.GetFullPath(targetPath).TrimEnd('\\', '/'));
            }
            finally { _isInternalSelection = false; }
        }

        /// <summary>
        /// Descends only through nodes whose full path is the target or a parent of it. Target
        /// "C:\Users\me" passes "C:\" (trimmed to "C:", prefix "C:\") and "C:\Users", but not
        /// "C:\Us". Quick folders precede drives, so a path under the Desktop is selected in the
        /// Desktop node.
        /// </summary>
        private bool ExpandAndSelectNode(TreeViewItem currentItem, string targetPath)
        {
            var path = currentItem.Tag?.ToString() ?? "";
            if (!string.IsNullOrEmpty(path) && path != "THIS_PC")
            {
                var fullPath = Path.GetFullPath(path).TrimEnd('\\', '/');
                if (string.Equals(fullPath, targetPath, StringComparison.OrdinalIgnoreCase))
                {
                    currentItem.IsSelected = true;
                    currentItem.BringIntoView();
                    return true;
                }

                if (!targetPath.StartsWith(fullPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
                    && !targetPath.Equals(fullPath, StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            if (!currentItem.IsExpanded)
            {
                currentItem.IsExpanded = true;
                // Loading a placeholder node is asynchronous, so the loop below finds only the
                // placeholder and returns false. The sync called at the end of that load resumes
                // the descent.
                if (IsDummyItem(currentItem))
                    PopulateLocalNode(currentItem);
            }

            foreach (var child in currentItem.Items)
            {
                if (child is TreeViewItem childTreeItem && ExpandAndSelectNode(childTreeItem, targetPath))
                    return true;
            }

            return false;
        }

        private void TvLocal_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (_isInternalSelection) return;
            // Selecting the folder that is already current does not reload it.
            if (tvLocal.SelectedItem is TreeViewItem item && item.Tag is string path && path != "THIS_PC" && path != _currentLocalPath)
            {
                LoadLocalDirectory(path);
            }
        }

        private void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ResetListDragGesture();
            // A right-click stops the rename timer so it does not fire.
            if (e.ChangedButton == MouseButton.Right) _renameTimer.Stop();
            if (e.OriginalSource is DependencyObject d)
            {
                var textBox = GetAncestorOfType<TextBox>(d);
                var menu = GetAncestorOfType<System.Windows.Controls.Menu>(d);
                var contextMenu = GetAncestorOfType<ContextMenu>(d);
                var comboBox = GetAncestorOfType<ComboBox>(d);
                var comboBoxItem = GetAncestorOfType<ComboBoxItem>(d);

                // Clicking anywhere outside a text box ends any editing in progress.
                if (textBox == null)
                {
                    ClearAllEditingState(null);
                }

                // Clicks inside menus, context menus and combo boxes leave the active pane
                // unchanged.
                if (textBox == null && menu == null && contextMenu == null && comboBox == null && comboBoxItem == null)
                {
                    var clickedList = GetAncestorOfType<ListView>(d);
                    if (clickedList != null)
                    {
                        ActivateFilePane(clickedList);
                    }
                    else
                    {
                        var clickedTree = GetAncestorOfType<TreeView>(d);
                        if (clickedTree != null)
                        {
                            // A click in a folder tree activates the file list that belongs to it.
                            if (clickedTree == tvLocal) ActivateFilePane(lvLocal);
                            else if (clickedTree == tvRemote) ActivateFilePane(lvRemote);
                        }
                    }
                }
            }
        }
    }
}
