using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using FluentFTP;
using FluentFTP.Exceptions;
using Microsoft.Win32;
using ZenveTro.Localization;
using WinForms = System.Windows.Forms;

namespace ZenveTro;

public partial class MainWindow
{
    /// <summary>Tag of the tree node that holds the accessible shares of a non-root account.</summary>
    private const string RemoteShareVirtualTag = "SHARES";

    private AsyncFtpClient? _ftpClient;
    private bool _ftpConnectionReady;
    private bool _allowRealClose;
    private bool _isInternalSelection;
    private bool _drivePickedInDropDown;
    private bool _isOperationInProgress;
    private bool _loginInProgress;
    private ListView? _lastActiveListView;
    private long _localTreeLoadVersion;
    private int _remoteTreeNavigationSuppression;
    private long _localListVersion;
    private long _remoteListVersion;
    private string _quotaText = "";
    private WinForms.NotifyIcon? _trayIcon;
    private WinForms.ToolStripMenuItem? _trayNewFileNotificationItem;

    #region Start and close
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The start window does not come through the code's WindowPolicy.Prepare calls.
        WindowPolicy.Prepare(this);
        // The local side starts on the desktop; the drive box and the tree select it.
        _currentLocalPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        InitLocalTree();
        LoadDriveList();
        LoadLocalDirectory(_currentLocalPath);
        UpdateLoginInfo();
        ActivateFilePane(lvLocal);
    }

    /// <summary>
    /// The close box sends the window to the tray; only ExitFromTray and CloseForOnlineUpdate
    /// (through _allowRealClose) end the program. SendToTray refuses while a transfer runs.
    /// </summary>
    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_allowRealClose) return;
        e.Cancel = true;
        SendToTray();
    }

    /// <summary>Minimising goes to the tray as well, except while a transfer keeps the window in the taskbar.</summary>
    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && !TransferWorkBusy) SendToTray();
    }

    private void MainWindow_Closed(object? sender, EventArgs e)
    {
        DisposeTrayIcon();
        _ftpConnectionReady = false;
        // Disposing says goodbye to the server, which must not hold up the exit.
        var client = _ftpClient;
        _ftpClient = null;
        if (client != null) _ = Task.Run(() => { try { client.Dispose(); } catch { } });
        DisposeNewFileSsh();
    }

    private void MenuExit_Click(object sender, RoutedEventArgs e) => ExitFromTray();
    #endregion

    #region Login and the FTP connection
    private void BorderLoginInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) => ConnectLogin(isManual: true, suppressLog: false);

    private void MenuLogin_Click(object sender, RoutedEventArgs e) => ConnectLogin(isManual: true, suppressLog: false);

    /// <summary>
    /// At start with auto login and a saved server, account and password it connects without
    /// asking. Otherwise it asks for the server address and lets ReloginWindow log in.
    /// </summary>
    private async void ConnectLogin(bool isManual, bool suppressLog)
    {
        // The prompts need an owner on screen, so a call from the constructor waits until the
        // window has been drawn.
        if (!IsLoaded)
        {
            EventHandler? later = null;
            later = (_, _) => { ContentRendered -= later; ConnectLogin(isManual, suppressLog); };
            ContentRendered += later;
            return;
        }
        if (_loginInProgress || LoginBlockedByTransfers()) return;
        _loginInProgress = true;
        try
        {
            var config = AppSettings.Config;
            string host = config.ServerHost, user = config.UserId, pass = config.GetPassword();
            AsyncFtpClient? client = null;
            if (!isManual && config.AutoLogin && host.Length > 0 && user.Length > 0 && pass.Length > 0)
            {
                try
                {
                    client = CreateFtpClient(host, user, pass);
                    await client.Connect();
                }
                catch (Exception ex)
                {
                    try { client?.Dispose(); } catch { }
                    client = null;
                    Log(L.F($"자동 로그인 실패: {GetFtpExceptionDetails(ex)}"));
                }
            }
            if (client == null)
            {
                string? address = UiDialogHelper.ShowTextInput(this, L.T("서버 접속"), L.T("접속할 서버 주소를 입력하세요."),
                    L.T("다음"), L.T("취소"), _host.Length > 0 ? _host : host, true);
                if (string.IsNullOrWhiteSpace(address)) return;
                host = address.Trim();
                var login = new ReloginWindow(host, _user.Length > 0 ? _user : user) { Owner = this };
                if (WindowPolicy.Prepare(login).ShowDialog() != true || login.ConnectedClient == null) return;
                (client, user, pass) = (login.ConnectedClient, login.User, login.Pass);
            }
            await CompleteLoginAsync(host, user, pass, client, suppressLog);
        }
        catch (Exception ex)
        {
            Log(L.F($"오류: {GetFtpExceptionDetails(ex)}"));
        }
        finally
        {
            _loginInProgress = false;
        }
    }

    /// <summary>"다른 계정으로 로그인": the same server, another account.</summary>
    private async void MenuRelogin_Click(object sender, RoutedEventArgs e)
    {
        if (_host.Length == 0)
        {
            ConnectLogin(isManual: true, suppressLog: false);
            return;
        }
        if (_loginInProgress || LoginBlockedByTransfers()) return;
        var login = new ReloginWindow(_host, _user) { Owner = this };
        if (WindowPolicy.Prepare(login).ShowDialog() != true || login.ConnectedClient == null) return;
        try { await CompleteLoginAsync(_host, login.User, login.Pass, login.ConnectedClient, false); }
        catch (Exception ex) { Log(L.F($"오류: {GetFtpExceptionDetails(ex)}")); }
    }

    private bool LoginBlockedByTransfers()
    {
        if (!HasTransfersForOnlineUpdate()) return false;
        UiDialogHelper.ShowNotice(this, L.T("로그인"), L.T("전송 중에는 다시 로그인할 수 없습니다.\n전송창에서 먼저 전송을 중지해 주세요."));
        return true;
    }

    private async Task CompleteLoginAsync(string host, string user, string pass, AsyncFtpClient client, bool suppressLog)
    {
        AsyncFtpClient? previous;
        var otherAccount = (host, user) != (_host, _user);
        await _ftpMutex.WaitAsync();
        try
        {
            previous = _ftpClient;
            (_ftpClient, _host, _user, _pass) = (client, host, user, pass);
            // A new login records the SSH host key again on its first SSH connection.
            _loginSshHostKey = "";
            _ftpConnectionReady = true;
        }
        finally { _ftpMutex.Release(); }
        if (previous != null) _ = Task.Run(() => { try { previous.Dispose(); } catch { } });

        if (AppSettings.Config.AutoLogin)
        {
            SaveLogin();
            AppSettings.SaveConfig();
        }
        UpdateLoginInfo();
        if (!suppressLog) Log(L.F($"로그인 성공: {user}@{host}"));

        InitRemoteTree();
        try { await PopulateRemoteShareTreeAsync(); }
        catch (Exception ex) { Log(L.F($"공유 폴더 목록 오류: {GetFtpExceptionDetails(ex)}")); }
        await LoadRemoteDirectory(RemoteRootPath);
        await CheckUserQuotaAsync();
        StartNewFileChecks(otherAccount);
    }

    private void SaveLogin()
    {
        var config = AppSettings.Config;
        config.ServerHost = _host;
        config.UserId = _user;
        config.SetPassword(_pass);
    }

    private void UpdateLoginInfo()
    {
        txtLoginInfo.Text = _ftpConnectionReady ? _user + "@" + _host : L.T("로그인하려면 클릭하세요");
    }

    /// <summary>Same settings as ReloginWindow's connection.</summary>
    private static AsyncFtpClient CreateFtpClient(string host, string user, string pass)
    {
        var client = new AsyncFtpClient(host, user, pass);
        FtpClientSettings.Apply(client);
        if (!host.Contains(':')) client.Port = 21;
        return client;
    }

    /// <summary>Caller holds _ftpMutex. Connects the logged-in account again if the connection dropped.</summary>
    private async Task EnsureFtpConnectedLockedAsync()
    {
        if (_ftpClient == null || !_ftpConnectionReady) throw new InvalidOperationException(L.T("FTP 연결이 없습니다."));
        if (!_ftpClient.IsConnected) await _ftpClient.Connect();
    }

    /// <summary>
    /// Caller holds _ftpMutex. Drops a connection that may be left half-used; a fresh client with
    /// the same account takes its place and connects on the next use.
    /// </summary>
    private Task DisconnectFtpLockedAsync()
    {
        var old = _ftpClient;
        if (old == null) return Task.CompletedTask;
        _ftpClient = CreateFtpClient(_host, _user, _pass);
        _ = Task.Run(() => { try { old.Dispose(); } catch { } });
        return Task.CompletedTask;
    }

    private async Task EnsureRemoteFtp()
    {
        await _ftpMutex.WaitAsync();
        try { await EnsureFtpConnectedLockedAsync(); }
        finally { _ftpMutex.Release(); }
    }

    private Task ExecuteFtpAsync(Func<Task> operation) =>
        ExecuteFtpAsync(async () => { await operation(); return true; });

    private Task<T> ExecuteFtpAsync<T>(Func<Task<T>> operation) =>
        RunOnFtpAsync(operation, IsRecoverableFtpConnectionError, CancellationToken.None, "FTP");

    /// <summary>Reads retry in more cases than writes, and only while keepTrying holds.</summary>
    private Task<T> ExecuteFtpReadAsync<T>(Func<Task<T>> operation, Func<bool> keepTrying) =>
        RunOnFtpAsync(operation, ex => IsRecoverableFtpReadError(ex) && keepTrying(), CancellationToken.None, "FTP");

    /// <summary>A transfer holds the connection for the whole file; its retry resumes it unless it was cancelled.</summary>
    private Task ExecuteFtpTransferAsync(Func<Task> operation, CancellationToken token, string name) =>
        RunOnFtpAsync(async () => { await operation(); return true; },
            ex => !token.IsCancellationRequested && IsRecoverableFtpConnectionError(ex), token, name);

    /// <summary>
    /// Runs one operation on the shared connection under _ftpMutex, and once more after
    /// reconnecting when the failure says the connection broke.
    /// </summary>
    private async Task<T> RunOnFtpAsync<T>(Func<Task<T>> operation, Func<Exception, bool> retry, CancellationToken token, string name)
    {
        await _ftpMutex.WaitAsync(token);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await EnsureFtpConnectedLockedAsync();
                    return await operation();
                }
                catch (Exception ex) when (attempt == 0 && retry(ex))
                {
                    Log(L.F($"연결 재시도 ({name}): {GetFtpExceptionDetails(ex)}"));
                    await DisconnectFtpLockedAsync();
                }
            }
        }
        finally { _ftpMutex.Release(); }
    }

    /// <summary>The messages of the exception and its inner ones, with the server's reply code.</summary>
    private static string GetFtpExceptionDetails(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            string text = current is FtpCommandException command && !string.IsNullOrEmpty(command.CompletionCode)
                ? command.CompletionCode + " " + current.Message
                : current.Message;
            if (!parts.Contains(text)) parts.Add(text);
        }
        return string.Join(" / ", parts);
    }

    /// <summary>The quota shows the used and free space of the account's storage (df over SSH).</summary>
    private async Task CheckUserQuotaAsync()
    {
        if (_ftpClient == null || !_ftpConnectionReady)
        {
            _quotaText = "";
            UpdateQuotaInfo();
            return;
        }
        string place = IsRootLogin ? "/home" : "~";
        try
        {
            using var client = await ConnectLoginSshAsync(CancellationToken.None);
            var (used, free) = await Task.Run(() =>
            {
                using var cmd = SshReadCommand.Run(client, "df -P -B1 " + place + " | tail -n 1");
                // Filesystem, size, used, available, capacity, mount point.
                var fields = cmd.Result.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                return (long.Parse(fields[2]), long.Parse(fields[3]));
            });
            // Sizes are written the way the lists write them.
            static string Text(long bytes) => new FileItem { Size = bytes }.SizeText;
            _quotaText = L.KF($"사용 {Text(used)} · 남은 공간 {Text(free)}");
        }
        catch (Exception ex)
        {
            _quotaText = "";
            Log(L.F($"용량 확인 오류: {ex.Message}"));
        }
        UpdateQuotaInfo();
    }

    private void UpdateQuotaInfo()
    {
        txtQuotaInfo.Text = L.Display(_quotaText);
        borderQuotaInfo.Visibility = _quotaText.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }
    #endregion

    #region Local side
    private Task<DriveSnapshot[]> ReadDriveSnapshotAsync()
    {
        return Task.Run(() => DriveInfo.GetDrives()
            .Where(drive => { try { return drive.IsReady; } catch { return false; } })
            .Select(drive =>
            {
                string label;
                try { label = drive.VolumeLabel; } catch { label = ""; }
                return new DriveSnapshot(drive.Name, drive.RootDirectory.FullName, label, ShellIconHelper.GetIcon(drive.RootDirectory.FullName, true));
            })
            .ToArray());
    }

    /// <summary>
    /// Opening the drop-down waits for it to close before loading; keyboard changes load at once.
    /// </summary>
    private void CbDrives_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInternalSelection) return;
        if (cbDrives.IsDropDownOpen) _drivePickedInDropDown = true;
        else OpenSelectedDrive();
    }

    /// <summary>Closing the drop-down without a choice (click outside, Esc) leaves the current folder.</summary>
    private void CbDrives_DropDownClosed(object? sender, EventArgs e)
    {
        if (!_drivePickedInDropDown) return;
        _drivePickedInDropDown = false;
        OpenSelectedDrive();
    }

    private void OpenSelectedDrive()
    {
        if (cbDrives.SelectedItem is DriveItemInfo drive && !string.Equals(drive.Path, _currentLocalPath, StringComparison.OrdinalIgnoreCase))
            LoadLocalDirectory(drive.Path);
    }

    /// <summary>".." first, then folders and files sorted by _localSortColumn. Hidden and system entries stay out.</summary>
    private async void LoadLocalDirectory(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "THIS_PC") return;
        // Only the newest request fills the list.
        var version = ++_localListVersion;
        try
        {
            var full = Path.GetFullPath(path);
            // A drive root keeps its separator (C:\) and has no "..".
            if (full.Length > Path.GetPathRoot(full)!.Length) full = full.TrimEnd('\\', '/');
            var items = await Task.Run(() =>
            {
                var list = new List<FileItem>();
                var parent = Directory.GetParent(full);
                if (parent != null)
                    list.Add(new FileItem { Name = "..", FullPath = parent.FullName, IsDirectory = true, Size = -1 });
                foreach (var entry in new DirectoryInfo(full).EnumerateFileSystemInfos())
                {
                    try
                    {
                        if ((entry.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue;
                        bool isDirectory = entry is DirectoryInfo;
                        list.Add(new FileItem
                        {
                            Name = entry.Name,
                            FullPath = entry.FullName,
                            IsDirectory = isDirectory,
                            Size = entry is FileInfo file ? file.Length : -1,
                            Modified = entry.LastWriteTime,
                            Icon = ShellIconHelper.GetIcon(entry.FullName, isDirectory)
                        });
                    }
                    catch { }
                }
                return list;
            });
            if (version != _localListVersion) return;
            _currentLocalPath = full;
            ShowFiles(_localFiles, items, _localSortColumn);
            SyncLocalTreeSelection(full);
            UpdatePaneStatus();
        }
        catch (Exception ex)
        {
            Log(L.F($"로컬 폴더 열기 오류: {ex.Message}"));
        }
    }
    #endregion

    #region Remote side
    private Task<FtpListItem[]> GetRemoteListingAsync(string path) =>
        ExecuteFtpReadAsync(async () => await _ftpClient!.GetListing(FtpPathPolicy.Checked(path)) ?? [], () => true);

    private static string GetRemoteParentDirectory(string path)
    {
        var normalized = NormalizeRemotePath(path);
        var slash = normalized.LastIndexOf('/');
        return slash <= 0 ? "/" : normalized[..slash];
    }

    private bool IsAccessibleShareName(string name) => _accessibleShareNames.Contains(name);

    /// <summary>
    /// Lists an allowed folder (a refused one falls back to the root), ".." first, then folders
    /// and files sorted by _remoteSortColumn; the trash shows its items' original names.
    /// </summary>
    private async Task LoadRemoteDirectory(string path)
    {
        if (_ftpClient == null || !_ftpConnectionReady || path == RemoteShareVirtualTag) return;
        if (!TryGetAllowedRemotePath(path, out var target))
        {
            Log(L.F($"접근할 수 없는 경로입니다: {path}"));
            target = RemoteRootPath;
        }
        var version = ++_remoteListVersion;
        try
        {
            var listing = FilterRemoteListing(target, await GetRemoteListingAsync(target));
            if (version != _remoteListVersion) return;
            bool trash = string.Equals(target, RemoteTrashPath, StringComparison.Ordinal);
            var items = new List<FileItem>();
            if (target != RemoteRootPath)
                items.Add(new FileItem { Name = "..", FullPath = GetRemoteParentDirectory(target), IsDirectory = true, Size = -1 });
            foreach (var entry in listing)
            {
                if (entry.Type is not (FtpObjectType.File or FtpObjectType.Directory) || entry.Name is "." or "..") continue;
                bool isDirectory = entry.Type == FtpObjectType.Directory;
                string name = trash ? GetTrashDisplayName(entry.Name) : entry.Name;
                items.Add(new FileItem
                {
                    Name = name,
                    FullPath = GetRemoteItemPath(target, entry),
                    IsDirectory = isDirectory,
                    Size = isDirectory ? -1 : entry.Size,
                    Modified = entry.Modified == DateTime.MinValue ? null : entry.Modified,
                    Icon = ShellIconHelper.GetIcon(name, isDirectory)
                });
            }
            _currentRemotePath = target;
            ShowFiles(_remoteFiles, items, _remoteSortColumn);
            UpdateRemoteTrashUi();
            SelectRemoteTreePathWithoutNavigation(target);
            UpdatePaneStatus();
        }
        catch (Exception ex)
        {
            Log(L.F($"원격 폴더 열기 오류: {GetFtpExceptionDetails(ex)}"));
        }
    }

    private void InitRemoteTree()
    {
        foreach (var cts in _remoteTreeLoads.Values) cts.Cancel();
        _remoteTreeLoads.Clear();
        _remoteTreeNavigationSuppression++;
        try
        {
            tvRemote.Items.Clear();
            var root = new TreeViewItem { Header = CreateTreeHeader(L.T("원격 서버"), null, isLabel: true), Tag = RemoteRootPath };
            root.Items.Add(CreateDummyItem());
            root.Expanded += TvRemote_Expanded;
            tvRemote.Items.Add(root);
            // Expanding after the node is in the tree starts the load of its children.
            root.IsExpanded = true;
        }
        finally { _remoteTreeNavigationSuppression--; }
    }

    /// <summary>
    /// For accounts other than root: the folders the server lists at its root are the configured
    /// shares; those the account can list are accessible and appear under the share node.
    /// </summary>
    private async Task PopulateRemoteShareTreeAsync()
    {
        if (_ftpClient == null || !_ftpConnectionReady || IsRootLogin) return;
        var shares = FilterRemoteListing("/", await GetRemoteListingAsync("/"))
            .Where(x => x.Type == FtpObjectType.Directory)
            .Select(x => x.Name)
            .OrderBy(x => x, FolderTreeNameComparer)
            .ToArray();
        var accessible = await ExecuteFtpAsync(async () =>
        {
            var names = new List<string>();
            foreach (var name in shares)
            {
                try
                {
                    await _ftpClient!.GetListing(FtpPathPolicy.Checked("/" + name));
                    names.Add(name);
                }
                catch (FtpCommandException) { }
            }
            return names;
        });
        _configuredShareNames.Clear();
        _configuredShareNames.UnionWith(shares);
        _accessibleShareNames.Clear();
        _accessibleShareNames.UnionWith(accessible);

        var node = tvRemote.Items.OfType<TreeViewItem>().FirstOrDefault(x => x.Tag as string == RemoteShareVirtualTag);
        _remoteTreeNavigationSuppression++;
        try
        {
            if (node == null)
            {
                node = new TreeViewItem { Header = CreateTreeHeader(L.T("공유 폴더"), null, isLabel: true), Tag = RemoteShareVirtualTag, IsExpanded = true };
                tvRemote.Items.Add(node);
            }
            node.Items.Clear();
            foreach (var name in accessible)
            {
                var child = new TreeViewItem { Header = CreateTreeHeader(name, null), Tag = "/" + name };
                child.Items.Add(CreateDummyItem());
                child.Expanded += TvRemote_Expanded;
                node.Items.Add(child);
            }
        }
        finally { _remoteTreeNavigationSuppression--; }
    }

    private void TvRemote_Expanded(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is TreeViewItem item && IsDummyItem(item))
        {
            e.Handled = true;
            _ = LoadRemoteTreeChildrenAsync(item);
        }
    }

    private async void TvRemote_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_remoteTreeNavigationSuppression > 0 || _isInternalSelection) return;
        if (tvRemote.SelectedItem is TreeViewItem { Tag: string path } && path is not (RemoteShareVirtualTag or "DUMMY")
            && !string.Equals(NormalizeRemotePath(path), _currentRemotePath, StringComparison.Ordinal))
            await LoadRemoteDirectory(path);
    }
    #endregion

    #region Lists
    private void ActivateFilePane(ListView list) => _lastActiveListView = list;

    private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.AddedItems.Count > 0 && sender is ListView list) ActivateFilePane(list);
    }

    private static T? GetAncestorOfType<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current != null && current is not T)
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
        return current as T;
    }

    private async void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source || GetAncestorOfType<TextBox>(source) != null) return;
        _renameTimer.Stop();
        if (GetAncestorOfType<ListViewItem>(source)?.DataContext is FileItem item)
            await OpenListFolderAsync((ListView)sender, item);
    }

    private async void ListView_KeyDown(object sender, KeyEventArgs e)
    {
        var list = (ListView)sender;
        if (e.Key != Key.Enter || e.OriginalSource is TextBox || list.SelectedItems.Count != 1 || list.SelectedItem is not FileItem item) return;
        e.Handled = true;
        await OpenListFolderAsync(list, item);
    }

    /// <summary>Folders open in place; inside the trash only ".." leads out.</summary>
    private async Task OpenListFolderAsync(ListView list, FileItem item)
    {
        if (!item.IsDirectory) return;
        if (list == lvLocal) LoadLocalDirectory(item.FullPath);
        else if (!IsRemoteTrashMode || item.Name == "..") await LoadRemoteDirectory(item.FullPath);
    }

    /// <summary>A header click sorts by its column; a second click on the same column reverses it.</summary>
    private void ColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not GridViewColumnHeader { Column: { } clicked } || ((ListView)sender).View is not GridView view) return;
        // The columns are name, size and modified, in that order.
        string column = view.Columns.IndexOf(clicked) switch { 1 => "Size", 2 => "Modified", _ => "Name" };
        if (sender == lvLocal)
        {
            _localSortColumn = _localSortColumn == column ? "-" + column : column;
            ShowFiles(_localFiles, _localFiles.ToList(), _localSortColumn);
        }
        else
        {
            _remoteSortColumn = _remoteSortColumn == column ? "-" + column : column;
            ShowFiles(_remoteFiles, _remoteFiles.ToList(), _remoteSortColumn);
        }
    }

    /// <summary>".." first, then folders before files, each sorted by the column ("-" in front: descending).</summary>
    private static void ShowFiles(ObservableCollection<FileItem> target, List<FileItem> items, string sortColumn)
    {
        bool descending = sortColumn.StartsWith('-');
        var ordered = items.OrderBy(x => x.Name != "..").ThenBy(x => !x.IsDirectory);
        ordered = sortColumn.TrimStart('-') switch
        {
            "Size" => descending ? ordered.ThenByDescending(x => x.Size) : ordered.ThenBy(x => x.Size),
            "Modified" => descending ? ordered.ThenByDescending(x => x.Modified) : ordered.ThenBy(x => x.Modified),
            _ => descending ? ordered.ThenByDescending(x => x.Name, FolderTreeNameComparer) : ordered.ThenBy(x => x.Name, FolderTreeNameComparer)
        };
        var sorted = ordered.ToList();
        target.Clear();
        ((BulkObservableCollection<FileItem>)target).AddRange(sorted);
    }

    private void UpdatePaneStatus()
    {
        txtLocalStatus.Text = L.F($"{_localFiles.Count(x => x.Name != "..")}개 항목 · {_currentLocalPath}");
        txtRemoteStatus.Text = _ftpConnectionReady ? L.F($"{_remoteFiles.Count(x => x.Name != "..")}개 항목 · {_currentRemotePath}") : "";
    }

    private async void MenuRefresh_Click(object? sender, RoutedEventArgs? e)
    {
        if (!string.IsNullOrEmpty(_currentLocalPath))
        {
            LoadLocalDirectory(_currentLocalPath);
            RefreshLocalTreeNode(_currentLocalPath);
        }
        if (_ftpClient == null || !_ftpConnectionReady) return;
        try
        {
            await LoadRemoteDirectory(_currentRemotePath);
            await RefreshRemoteTreeNode(_currentRemotePath);
            await CheckUserQuotaAsync();
        }
        catch (Exception ex)
        {
            Log(L.F($"새로고침 오류: {GetFtpExceptionDetails(ex)}"));
        }
    }

    private void RenameTextBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Like the rename dialog: a file's name is selected without its extension.
        if (sender is not TextBox { IsVisible: true } box) return;
        Dispatcher.BeginInvoke(() =>
        {
            box.Focus();
            int dot = box.Text.LastIndexOf('.');
            box.Select(0, box.DataContext is FileItem { IsDirectory: false } && dot > 0 ? dot : box.Text.Length);
        }, DispatcherPriority.Input);
    }
    #endregion

    #region Settings menu and language
    /// <summary>Each checkable settings item saves its value; LoadSettingsToUI then applies them all.</summary>
    private void MenuSetting_Click(object sender, RoutedEventArgs e)
    {
        var config = AppSettings.Config;
        if (sender == menuNewFileNotification)
        {
            SetNewFileNotificationEnabled(menuNewFileNotification.IsChecked);
            return;
        }
        if (sender == menuAutoCloseTransfer)
        {
            config.AutoCloseTransferWindow = menuAutoCloseTransfer.IsChecked;
            if (_transferWindow != null) _transferWindow.AutoCloseChecked = config.AutoCloseTransferWindow;
        }
        else if (sender == menuAutoLogin)
        {
            // Turning auto login off forgets the saved password.
            config.AutoLogin = menuAutoLogin.IsChecked;
            if (!config.AutoLogin) config.SetPassword("");
            else if (_ftpConnectionReady) SaveLogin();
        }
        else if (sender == menuToggleLog) config.ShowMessageLog = menuToggleLog.IsChecked;
        else if (sender == menuToggleStatus) config.ShowStatus = menuToggleStatus.IsChecked;
        else if (sender == menuRunOnStartup)
        {
            try
            {
                using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
                if (menuRunOnStartup.IsChecked) run.SetValue("ZenveTro", "\"" + Environment.ProcessPath + "\"");
                else run.DeleteValue("ZenveTro", false);
                config.RunOnWindowsStartup = menuRunOnStartup.IsChecked;
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("오류"), ex.Message, isError: true);
            }
        }
        AppSettings.SaveConfig();
        LoadSettingsToUI();
    }

    private void MenuLanguage_Click(object sender, RoutedEventArgs e) => L.SetEnglish(sender == menuEnglishLanguage);

    /// <summary>Puts the window's texts in the new language and rebuilds the log from its keys.</summary>
    private void OnDisplayLanguageChanged(object? sender, EventArgs e)
    {
        ZenveTro.Localization.WindowPolicy.Apply(this);
        // The normal remote menu is not attached to the list while the trash is shown.
        ZenveTro.Localization.WindowPolicy.Apply(remoteNormalContextMenu);
        // Windows left open meanwhile (copy progress, preview) follow too.
        foreach (Window owned in OwnedWindows) ZenveTro.Localization.WindowPolicy.Apply(owned);
        menuKoreanLanguage.IsChecked = !L.IsEnglish;
        menuEnglishLanguage.IsChecked = L.IsEnglish;
        txtLog.Text = string.Concat(_localizedLog.Select(x => $"[{x.Time:HH:mm:ss}] {L.Display(x.Message)}{Environment.NewLine}"));
        txtLog.ScrollToEnd();
        UpdateLoginInfo();
        UpdateQuotaInfo();
        UpdatePaneStatus();
        UpdateNewFileButton();
        // The drive box shows its items through a template the walk above does not reach.
        LoadDriveList();
        // The tray menu is built with the language of the moment; it is made again when needed.
        if (_trayIcon is { Visible: false }) DisposeTrayIcon();
    }
    #endregion
}
