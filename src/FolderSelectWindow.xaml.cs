using System.Windows;
using System.Windows.Controls;
using FluentFTP;
using ZenveTro.Localization;

namespace ZenveTro;

/// <summary>
/// Picks a folder from a tree of the local disks, or of the server below rootPath. Folders load
/// when expanded; the tree opens at startPath, which is also the answer until another is chosen.
/// </summary>
public partial class FolderSelectWindow : Window
{
    private const string Placeholder = "…";
    private readonly bool _isLocal;
    private readonly Func<string, Task<FtpListItem[]>> _listRemote;

    public string? SelectedPath { get; private set; }

    public FolderSelectWindow(bool isLocal, Func<string, Task<FtpListItem[]>> listRemote, string startPath, string rootPath)
    {
        InitializeComponent();
        _isLocal = isLocal;
        _listRemote = listRemote;
        SelectedPath = startPath;
        txtPath.Text = startPath;
        if (isLocal)
        {
            foreach (var drive in DriveInfo.GetDrives().Where(d => { try { return d.IsReady; } catch { return false; } }))
                tvFolders.Items.Add(CreateNode(drive.Name, drive.RootDirectory.FullName));
        }
        else
        {
            tvFolders.Items.Add(CreateNode(rootPath, rootPath));
        }
        Loaded += async (_, _) => await OpenAtAsync(startPath);
    }

    private TreeViewItem CreateNode(string name, string path)
    {
        var node = new TreeViewItem { Header = MainWindow.CreateTreeHeader(name, null), Tag = path };
        node.Items.Add(Placeholder);
        node.Expanded += async (_, e) =>
        {
            if (e.OriginalSource == node) await LoadChildrenAsync(node);
        };
        return node;
    }

    /// <summary>Hidden folders (a leading dot on the server; hidden or system ones here) are left out.</summary>
    private async Task LoadChildrenAsync(TreeViewItem node)
    {
        if (node.Items.Count != 1 || node.Items[0] is not Placeholder) return;
        string path = (string)node.Tag;
        try
        {
            var folders = _isLocal
                ? await Task.Run(() => new DirectoryInfo(path).EnumerateDirectories()
                    .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    .Select(d => (d.Name, Path: d.FullName)).ToArray())
                : (await _listRemote(path))
                    .Where(x => x.Type == FtpObjectType.Directory && !x.Name.StartsWith('.'))
                    .Select(x => (x.Name, Path: path.TrimEnd('/') + "/" + x.Name)).ToArray();
            node.Items.Clear();
            foreach (var folder in folders.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                node.Items.Add(CreateNode(folder.Name, folder.Path));
        }
        catch (Exception ex)
        {
            node.Items.Clear();
            txtPath.Text = L.C(L.T("폴더를 읽지 못했습니다: "), ex.Message);
        }
    }

    /// <summary>Expands the nodes on the way to path and selects it; a path outside the tree leaves it closed.</summary>
    private async Task OpenAtAsync(string path)
    {
        string target = Trim(path);
        ItemsControl level = tvFolders;
        while (level.Items.OfType<TreeViewItem>().FirstOrDefault(x => Contains(Trim((string)x.Tag), target)) is { } node)
        {
            if (string.Equals(Trim((string)node.Tag), target, Comparison))
            {
                node.IsSelected = true;
                node.BringIntoView();
                return;
            }
            await LoadChildrenAsync(node);
            node.IsExpanded = true;
            level = node;
        }
    }

    private StringComparison Comparison => _isLocal ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private string Trim(string path) => _isLocal ? Path.TrimEndingDirectorySeparator(path) : path.TrimEnd('/');

    /// <summary>The separator after the parent keeps "/ab" out of "/a".</summary>
    private bool Contains(string parent, string path) =>
        string.Equals(parent, path, Comparison)
        || path.StartsWith(parent.TrimEnd('\\', '/') + (_isLocal ? "\\" : "/"), Comparison);

    private void TvFolders_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (tvFolders.SelectedItem is TreeViewItem { Tag: string path })
        {
            SelectedPath = path;
            txtPath.Text = path;
        }
    }

    private void BtnOk_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(SelectedPath)) DialogResult = true;
    }
}
