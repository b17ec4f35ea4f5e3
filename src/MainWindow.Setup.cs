/*
 * Sets up the main file-transfer window and its web share manager. The constructor wires both file
 * lists, both trees, drag handling and the toolbar commands, copies saved settings into the menus
 * and layout, and then starts an automatic login. An online update can ask whether any transfer or
 * file operation is still running and can close the window for real. The web share manager opens
 * only after login checks pass. It receives the remote selection, the current remote path split
 * into share and directory, and a host name that prefers a domain read from the server over a raw
 * IP address.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Collections;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using Renci.SshNet;
using ZenveTro.Localization;
namespace ZenveTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true if any flag or counter shows work in flight: a remote copy, a local file
        /// operation, a general operation, active transfers, more than zero queue builders, or
        /// queue processing. The builder count is read with Volatile.Read so the latest written
        /// value is seen instead of a cached one.
        /// </summary>
        public bool HasTransfersForOnlineUpdate()
        {
            return _remoteCopyInProgress ||
                   _localFileOperationInProgress ||
                   _isOperationInProgress ||
                   HasActiveTransfers() ||
                   Volatile.Read(ref _activeTransferQueueBuilders) > 0 ||
                   _isProcessingQueue;
        }

        /// <summary>
        /// The flag is set before Close() so it is already true when the Closing event runs inside
        /// that call.
        /// </summary>
        public void CloseForOnlineUpdate()
        {
            _allowRealClose = true;
            Close();
        }

        /// <summary>
        /// The toolbar button and the menu item both open the manager with the current selection
        /// included.
        /// </summary>
        private async void BtnWebShareManage_Click(object sender, RoutedEventArgs e)
        {
            await OpenWebShareManagerAsync(includeCurrentSelection: true);
        }

        private async void MenuWebShare_Click(object sender, RoutedEventArgs e)
        {
            await OpenWebShareManagerAsync(includeCurrentSelection: true);
        }

        /// <summary>
        /// The guards run in a fixed order. A root login is refused, then a missing host or user is
        /// refused, then an already loaded manager window is activated and reused. Only after these
        /// checks are the selection gathered and a new window built.
        /// </summary>
        private async Task OpenWebShareManagerAsync(bool includeCurrentSelection)
        {
            if (IsRootLogin)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), L.T("root 계정은 Webhard 웹공유 기능을 사용할 수 없습니다."));
                return;
            }

            if (string.IsNullOrWhiteSpace(_host) || string.IsNullOrWhiteSpace(_user))
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), L.T("먼저 BRIRAVAN Station 서버에 로그인해 주세요."));
                return;
            }

            if (_webShareWindow is not null && _webShareWindow.IsLoaded)
            {
                _webShareWindow.Activate();
                return;
            }

            // Only this flag is passed for the local side, and no local names are collected. It is
            // true only when the local list was the last one active and has selected items.
            bool localSelection = includeCurrentSelection && ReferenceEquals(_lastActiveListView, lvLocal) && lvLocal.SelectedItems.Count > 0;
            IReadOnlyList<string> selectedNames = Array.Empty<string>();
            string? shareName = null;
            string? directory = null;
            // Remote names are taken only outside trash mode and only when the remote list was
            // last active. The ".." parent entry is dropped and duplicates are removed with
            // ordinal comparison.
            if (includeCurrentSelection && !IsRemoteTrashMode && ReferenceEquals(_lastActiveListView, lvRemote) && lvRemote.SelectedItems.Count > 0)
            {
                selectedNames = lvRemote.SelectedItems
                    .Cast<FileItem>()
                    .Where(x => x.Name != "..")
                    .Select(x => x.Name)
                    .Distinct(StringComparer.Ordinal)
                    .ToList();

                // A null current path is treated as root, which yields no share and no directory.
                GetWebShareLocation(_currentRemotePath ?? "/", out shareName, out directory);
            }

            try
            {
                // Any exception from building the service or the window, or from showing it,
                // becomes a notice instead of escaping this async method. The stored user name and
                // password are passed on to the service.
                var service = new WebShareService(await ResolveWebShareHostAsync(), _user, _pass);
                _webShareWindow = new WebShareWindow(service, selectedNames, shareName, directory, localSelection)
                {
                    Owner = this
                };
                // Clearing the field lets the next call build a fresh window instead of activating
                // a closed one. The restore is queued at ApplicationIdle, so it runs after the
                // close and other pending dispatcher work have finished.
                _webShareWindow.Closed += (_, _) =>
                {
                    _webShareWindow = null;
                    Dispatcher.BeginInvoke(new Action(RestoreFromTrayOrActivate), DispatcherPriority.ApplicationIdle);
                };

                WindowPolicy.Prepare(_webShareWindow).ShowDialog();
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), ex.Message);
            }
        }

        /// <summary>
        /// A login host that is not an IP address is returned as is. For an IP login, the method
        /// reads a server configuration file over SSH and parses its "key: value" lines. It prefers
        /// userdomain, then ddns, and falls back to the login host when both are blank or when any
        /// step throws.
        /// </summary>
        private async Task<string> ResolveWebShareHostAsync()
        {
            string loginHost = NormalizeHostName(_host);

            if (!IPAddress.TryParse(loginHost, out _))
            {
                return loginHost;
            }

            try
            {
                // The SSH login uses the same credentials as the storage login but a fixed port,
                // and the host key recorded for this login must match before the password goes.
                // The 5-second timeout keeps an unreachable server from stalling the share manager
                // for long. The command blocks, so it runs on a worker thread.
                using var client = await ConnectLoginSshAsync(CancellationToken.None);
                string address = await Task.Run(() =>
                {
                    if (!client.IsConnected)
                    {
                        // A disconnected client yields empty text, which parses to no keys and so
                        // falls back to the login host.
                        return string.Empty;
                    }

                    using var cmd = SshReadCommand.Run(client, "cat /var/briravan/sys_address.conf 2>/dev/null");

                    // A nonzero exit status, such as for a missing file, gives empty text. Error
                    // output is already discarded by the command.
                    string addressText = cmd.ExitStatus == 0 ? cmd.Result : string.Empty;

                    client.Disconnect();

                    return addressText;
                });

                string userDomain = string.Empty;
                string ddns = string.Empty;

                // CRLF and lone CR are turned into LF before splitting, so files with any
                // line-ending style parse the same way.
                foreach (string rawLine in address.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
                {
                    string line = rawLine.Trim();
                    int separatorIndex = line.IndexOf(':');

                    // Lines with no colon, or with the colon first (an empty key), are skipped.
                    // Only the first colon splits the line, so the value keeps any later colons.
                    if (separatorIndex <= 0)
                    {
                        continue;
                    }

                    string key = line[..separatorIndex].Trim();
                    string value = line[(separatorIndex + 1)..].Trim();

                    if (key.Equals("userdomain", StringComparison.OrdinalIgnoreCase))
                    {
                        userDomain = NormalizeHostName(value);
                    }
                    else if (key.Equals("ddns", StringComparison.OrdinalIgnoreCase))
                    {
                        ddns = NormalizeHostName(value);
                    }
                }

                // A non-blank userdomain always wins over ddns.
                string candidate = !string.IsNullOrWhiteSpace(userDomain)
                    ? userDomain
                    : ddns;

                if (!string.IsNullOrWhiteSpace(candidate))
                {
                    Log(L.F($"웹공유 접속 주소: {candidate} (HTTPS 우선, 필요 시 HTTP 재시도)"));
                    return candidate;
                }
            }
            catch (Exception ex)
            {
                Log(L.F($"웹공유 도메인 조회 오류: {ex.Message}"));
            }

            return loginHost;
        }

        private static string NormalizeHostName(string? value)
        {
            string text = (value ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                return string.Empty;
            }

            if (Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) &&
                !string.IsNullOrWhiteSpace(uri.Host))
            {
                return uri.Host;
            }

            if (Uri.TryCreate("https://" + text, UriKind.Absolute, out Uri? httpsUri) &&
                !string.IsNullOrWhiteSpace(httpsUri.Host))
            {
                return httpsUri.Host;
            }

            return text.Trim('/', '\\');
        }

        /// <summary>
        /// Splits a remote path into a share and a directory. With "docs" accessible, "/docs/a/b"
        /// gives ("docs", "a/b") and "/docs" gives ("docs", null). With "other" not accessible,
        /// "/other/a" gives (null, "other/a"). Root gives (null, null).
        /// </summary>
        private void GetWebShareLocation(string remotePath, out string? shareName, out string? directory)
        {
            shareName = null;
            directory = null;

            string normalized = NormalizeRemotePath(remotePath);
            if (normalized == "/")
            {
                return;
            }

            string trimmed = normalized.Trim('/');
            string[] segments = trimmed.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
            {
                return;
            }

            if (IsAccessibleShareName(segments[0]))
            {
                shareName = segments[0];
                if (segments.Length > 1)
                {
                    directory = string.Join("/", segments.Skip(1));
                }
                return;
            }

            directory = trimmed;
        }

        /// <summary>
        /// Does nothing before the window has loaded. Otherwise the fit check is queued at Loaded
        /// priority, so it runs after the size change that triggered it has been laid out. Each
        /// size change queues its own call.
        /// </summary>
        private void ScheduleToolbarWidthUpdate()
        {
            if (!IsLoaded) return;
            Dispatcher.BeginInvoke(new Action(EnsureToolbarFits), DispatcherPriority.Loaded);
        }

        private void EnsureToolbarFits()
        {
            // Returns early if any of the three toolbar elements is missing; otherwise it forces a
            // layout pass.
            if (toolbarButtonPanel is null || borderLoginInfo is null || borderQuotaInfo is null) return;
            UpdateLayout();
        }

        public ICommand SearchCommand { get; }
        public ICommand MoveCommand { get; }
        public ICommand CopyCommand { get; }
        public ICommand CutCommand { get; }
        public ICommand PasteCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand NewFolderCommand { get; }
        public ICommand SelectAllCommand { get; }
        public ICommand RenameCommand { get; }
        public ICommand RefreshCommand { get; }

        #region Fields
        private readonly ObservableCollection<NewFileEvent> _newFileEvents = new();
        /// <summary>
        /// Both key sets use ordinal comparison, so event keys that differ only in case count as
        /// different events.
        /// </summary>
        private readonly HashSet<string> _seenNewFileEventKeys = new(StringComparer.Ordinal);
        private readonly HashSet<string> _dismissedNewFileEventKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// A semaphore with a single slot lets only one new-file poll run at a time.
        /// </summary>
        private readonly SemaphoreSlim _newFilePollLock = new(1, 1);
        /// <summary>
        /// Maps each suppression key to a time. Access goes through the lock objects that follow.
        /// </summary>
        private readonly Dictionary<string, DateTime> _ownUploadedEventSuppressions = new(StringComparer.Ordinal);
        private readonly object _ownUploadSuppressionLock = new();
        private readonly object _ownUploadSuppressionWriteLock = new();
        private readonly OwnFileOperationAlerts _ownFileOperations = new();
        private string _loginSshHostKey = "";
        private readonly HashSet<string> _accessibleShareNames = new(StringComparer.Ordinal);
        private readonly HashSet<string> _configuredShareNames = new(StringComparer.Ordinal);
        private readonly DiagnosticLog _diagnosticLog = new();
        /// <summary>
        /// Each remote capacity value is stored with the UTC time it was observed.
        /// </summary>
        private readonly Dictionary<string, (long Bytes, DateTime ObservedUtc)> _remoteCapacity = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds sets of remote names per key for uploads. It is guarded by the lock object that
        /// follows.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _uploadRemoteListingCache = new(StringComparer.Ordinal);
        private readonly object _uploadRemoteListingCacheLock = new();
        private readonly ActiveTransferIndex<TransferItem> _activeTransferIndex = new();
        private readonly List<(DateTime Time, string Message)> _localizedLog = new();
        private readonly Dictionary<TreeViewItem, long> _localTreeLoads = new();
        /// <summary>
        /// A semaphore with a single slot serializes the operations that take it.
        /// </summary>
        private readonly SemaphoreSlim _ftpMutex = new(1, 1);
        
        // Connection Info
        private string _host = string.Empty;
        /// <summary>
        /// The user name and password are kept for the whole session and are reused to build the
        /// web share service.
        /// </summary>
        private string _user = string.Empty;
        private string _pass = string.Empty;
        
        private string _currentLocalPath = string.Empty;
        private string _currentRemotePath = string.Empty;

        // File Lists
        private readonly ObservableCollection<FileItem> _localFiles = new BulkObservableCollection<FileItem>();
        private readonly ObservableCollection<FileItem> _remoteFiles = new BulkObservableCollection<FileItem>();
        // Transfer Queue
        public ObservableCollection<TransferItem> TransferQueue { get; set; } = new ObservableCollection<TransferItem>();

        // Queue System
        private readonly Queue<TransferTaskInfo> _transferTaskQueue = new();
        // Clipboard for Copy/Cut/Paste
        private readonly List<FileItem> _clipboardItems = new();
        private bool _isClipboardLocal = true; // Source location (true=Local, false=Remote)
        /// <summary>
        /// The source directory of the copied or cut items, read together with _isClipboardLocal
        /// when pasting.
        /// </summary>
        private string _clipboardSourceDir = "";

        // Tree Cancellation - track cancel tokens per TreeViewItem
        private readonly Dictionary<TreeViewItem, CancellationTokenSource> _remoteTreeLoads = new();

        // Mouse Drag
        private readonly PointerDragSession _pointerDrag = new();

        // Sort State
        private string _localSortColumn = "Name";

        // Sort State
        private string _remoteSortColumn = "Name";
        #endregion

        #region Constructor
        /// <summary>
        /// InitializeComponent must run first so the named controls exist before handlers are
        /// attached. DataContext is set to the window itself so bindings can reach the command
        /// properties. Those properties are get-only, so they can be assigned only here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            L.Changed += OnDisplayLanguageChanged;
            // L.Changed is a static event, so unsubscribing on Closed keeps it from holding a
            // closed window.
            Closed += (_, _) => L.Changed -= OnDisplayLanguageChanged;
            menuKoreanLanguage.IsChecked = !L.IsEnglish;
            menuEnglishLanguage.IsChecked = L.IsEnglish;
            
            // Global mouse flag reset
            this.PreviewMouseDown += MainWindow_PreviewMouseDown;

            this.Closing += MainWindow_Closing;
            this.Closed += MainWindow_Closed;
            this.Closed += (_, _) =>
            {
                foreach (var cts in _remoteTreeLoads.Values) cts.Cancel();
                _remoteTreeLoads.Clear();
            };

            lvLocal.ItemsSource = _localFiles;
            lvRemote.ItemsSource = _remoteFiles;
            
            // Setup Drag & Drop
            lvLocal.SelectionMode = SelectionMode.Extended;
            lvRemote.SelectionMode = SelectionMode.Extended;
            
            lvLocal.AllowDrop = true;
            lvRemote.AllowDrop = true;
            // Only the local list gets a Drop handler here. Both lists get DragOver and MouseMove,
            // and only the remote list gets GiveFeedback.
            lvLocal.Drop += LvLocal_Drop;
            lvLocal.DragOver += ListView_DragOver;
            lvRemote.DragOver += ListView_DragOver;
            
            lvLocal.MouseMove += ListView_MouseMove;
            lvRemote.MouseMove += ListView_MouseMove;
            lvRemote.GiveFeedback += ListView_GiveFeedback;

            // Finish an internal file drag whenever Windows reports that the
            // mouse button was released.
            this.AddHandler(Mouse.MouseUpEvent, new MouseButtonEventHandler((_, _) => ResetListDragGesture()), true);
            // Losing activation and opening or closing a context menu also reset the drag gesture,
            // because the button release may not reach this window in those cases.
            this.Deactivated += (_, _) => ResetListDragGesture();
            lvLocal.ContextMenuOpening += (_, _) => ResetListDragGesture();
            lvRemote.ContextMenuOpening += (_, _) => ResetListDragGesture();
            lvLocal.ContextMenuClosing += (_, _) => ResetListDragGesture();
            lvRemote.ContextMenuClosing += (_, _) => ResetListDragGesture();
            
            lvLocal.SelectionChanged += ListView_SelectionChanged;
            lvRemote.SelectionChanged += ListView_SelectionChanged;
            lvLocal.PreviewMouseLeftButtonUp += ListView_PreviewMouseLeftButtonUp;
            lvRemote.PreviewMouseLeftButtonUp += ListView_PreviewMouseLeftButtonUp;
            lvLocal.PreviewMouseRightButtonDown += ListView_PreviewMouseRightButtonDown;
            lvRemote.PreviewMouseRightButtonDown += ListView_PreviewMouseRightButtonDown;

            tvLocal.SelectedItemChanged += TvLocal_SelectedItemChanged;
            tvRemote.SelectedItemChanged += TvRemote_SelectedItemChanged;
            cbDrives.SelectionChanged += CbDrives_SelectionChanged;
            cbDrives.DropDownClosed += CbDrives_DropDownClosed;

            // Toolbar Commands
            SearchCommand = new RelayCommand(_ => MenuSearch_Click(null, null));
            // Each command calls its menu handler with a null sender and null event args, so those
            // handlers must not rely on either.
            MoveCommand = new RelayCommand(_ => MenuMove_Click(null, null));
            CopyCommand = new RelayCommand(_ => MenuCopy_Click(null, null));
            CutCommand = new RelayCommand(_ => MenuCut_Click(null, null));
            PasteCommand = new RelayCommand(_ => MenuPaste_Click(null, null));
            DeleteCommand = new RelayCommand(_ => MenuDelete_Click(null, null));
            NewFolderCommand = new RelayCommand(_ => MenuNewFolder_Click(null, null));
            SelectAllCommand = new RelayCommand(_ => MenuSelectAll_Click(null, null));
            RenameCommand = new RelayCommand(_ => MenuRename_Click(null, null));
            RefreshCommand = new RelayCommand(_ => MenuRefresh_Click(null, null));

            // Delayed Rename Timer
            _renameTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
            // Only the Tick handler is attached here; this code does not start the timer.
            _renameTimer.Tick += RenameTimer_Tick;

            // Load Local Settings before Connect
            LoadSettingsToUI();

            this.Loaded += (_, _) => ScheduleToolbarWidthUpdate();
            this.Loaded += MainWindow_OnlineUpdateLoaded;
            txtNewFileButtonText.SizeChanged += (_, _) => ScheduleToolbarWidthUpdate();
            txtLoginInfo.SizeChanged += (_, _) => ScheduleToolbarWidthUpdate();
            txtQuotaInfo.SizeChanged += (_, _) => ScheduleToolbarWidthUpdate();

            // A non-manual login with logging suppressed starts from the constructor, before the
            // window is shown and after the settings are already on the menus.
            ConnectLogin(isManual: false, suppressLog: true);
        }
        #endregion

        #region Helper Methods
        private static TreeViewItem CreateDummyItem()
        {
            // A single placeholder child marks a tree node whose children have not been loaded
            // yet.
            return new TreeViewItem { Header = "Loading...", Tag = "DUMMY" };
        }

        private static bool IsDummyItem(TreeViewItem node)
        {
            // True only when the node has exactly one child and that child's Tag text is "DUMMY".
            // A loaded node with one real child therefore returns false.
            if (node.Items.Count == 1)
            {
                var child = node.Items[0] as TreeViewItem;
                return child?.Tag?.ToString() == "DUMMY";
            }
            return false;
        }

        private void LoadSettingsToUI()
        {
            var settings = AppSettings.Config;
            
            menuAutoCloseTransfer.IsChecked = settings.AutoCloseTransferWindow;
            
            // Auto Login (IP/ID/PW save): User Setting
            menuAutoLogin.IsChecked = settings.AutoLogin;
            
            // UI Layout Settings
            menuToggleLog.IsChecked = settings.ShowMessageLog;
            menuToggleStatus.IsChecked = settings.ShowStatus;
            menuNewFileNotification.IsChecked = settings.NewFileNotificationEnabled;
            menuRunOnStartup.IsChecked = settings.RunOnWindowsStartup;
            
            // The log row is 100 pixels high when shown. Both status rows share one height, Auto
            // when shown, and a height of 0 hides a row.
            rowLog.Height = settings.ShowMessageLog ? new GridLength(100) : new GridLength(0);
            GridLength statusHeight = settings.ShowStatus ? GridLength.Auto : new GridLength(0);
            rowLocalStatus.Height = statusHeight;
            rowRemoteStatus.Height = statusHeight;

            SyncTrayNotificationMenuState();
        }
        #endregion
    }
}
