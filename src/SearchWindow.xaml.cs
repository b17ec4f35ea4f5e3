/*
 * Modal picker that runs a caller-supplied async search, shows the results in a list and hands one
 * chosen entry back. The constructor stores the search delegate and binds the list to
 * SearchResults. The Search button or Enter in the keyword box starts a query. Double-click or
 * Select copies the chosen item's path and kind into SelectedPath and SelectedIsDirectory, then
 * closes with DialogResult true. A _closed flag, set by the Closed event, lets a search that
 * finishes after the window has closed drop its results instead of filling the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;

namespace ZenveTro;

public class SearchItem
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    /// <summary>
    /// Calls the shell icon helper on every read and passes only Name and IsDirectory, so the icon
    /// follows the entry's name rather than FullPath.
    /// </summary>
    public System.Windows.Media.ImageSource? FileIcon => ShellIconHelper.GetIcon(Name, IsDirectory);
}

public partial class SearchWindow : Window
{
    private bool _closed;
    private readonly Func<string, Task<IReadOnlyList<SearchItem>>> _searchAsync;
    public ObservableCollection<SearchItem> SearchResults { get; set; } = [];
    public string? SelectedPath { get; private set; }
    public bool SelectedIsDirectory { get; private set; }

    public SearchWindow(Func<string, Task<IReadOnlyList<SearchItem>>> searchAsync)
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
        DialogTitleBar.HideSystemButtons(this);
        Closed += (_, _) => _closed = true;

        _searchAsync = searchAsync;
        lvResults.ItemsSource = SearchResults;
    }

    private async void BtnSearch_Click(object sender, RoutedEventArgs e)
    {
        // Enter in the keyword box calls this handler directly, so the button's IsEnabled state is
        // what stops a second search from starting while one is still being awaited.
        if (_closed || !btnSearch.IsEnabled) return;

        var keyword = txtKeyword.Text.Trim();
        // Counts text elements rather than chars, so a one-letter keyword such as "a" is rejected,
        // while two characters that each take a surrogate pair count as two, not four.
        if (new System.Globalization.StringInfo(keyword).LengthInTextElements < 2)
        {
            txtResultInfo.Text = Localization.L.T("검색어를 두 글자 이상 입력해 주세요.");
            txtKeyword.Focus();
            return;
        }

        SearchResults.Clear();
        btnSearch.IsEnabled = false;
        txtKeyword.IsEnabled = false;
        btnSearch.Content = Localization.L.T("검색중...");
        SetSearchingState(true, Localization.L.T("검색 중입니다."), Localization.L.T("WebHard SQLite 검색 인덱스에서 조회하고 있습니다."));
        txtResultInfo.Text = Localization.L.T("검색 중...");

        try
        {
            var results = await _searchAsync(keyword);
            // The window may have closed during the await; the results are then discarded, though
            // the finally block still runs.
            if (_closed)
                return;
            foreach (var item in results)
                SearchResults.Add(item);

            if (SearchResults.Count == 0)
            {
                txtResultInfo.Text = Localization.L.T("검색 결과가 없습니다.");
                UiDialogHelper.ShowNotice(this, Localization.L.T("검색"), Localization.L.T("파일이나 폴더가 존재 하지 않습니다."), Localization.L.T("확인"), false);
            }
            else
            {
                txtResultInfo.Text = Localization.L.F($"검색 결과 {SearchResults.Count:N0}건");
            }
        }
        catch (Exception ex)
        {
            if (_closed)
                return;
            txtResultInfo.Text = Localization.L.T("검색 중 오류가 발생했습니다.");
            UiDialogHelper.ShowNotice(this, Localization.L.T("검색"), ex.Message, Localization.L.T("확인"), false);
        }
        finally
        {
            // Runs after success, failure and the early return alike, restoring the button text
            // and re-enabling input.
            SetSearchingState(false, string.Empty, string.Empty);
            btnSearch.Content = Localization.L.T("검색");
            btnSearch.IsEnabled = true;
            txtKeyword.IsEnabled = true;
        }
    }

    private void SetSearchingState(bool isSearching, string title, string summary)
    {
        searchStateCard.Visibility = isSearching ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        searchProgress.Visibility = isSearching ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        txtSearchState.Text = title;
        txtSearchSummary.Text = summary;
    }

    private void TxtKeyword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter)
            BtnSearch_Click(sender, e);
    }

    private void LvResults_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        SelectAndClose();
    }

    private void BtnSelect_Click(object sender, RoutedEventArgs e)
    {
        SelectAndClose();
    }

    private void SelectAndClose()
    {
        // With nothing selected this does nothing and the dialog stays open.
        if (lvResults.SelectedItem is SearchItem item)
        {
            SelectedPath = item.FullPath;
            SelectedIsDirectory = item.IsDirectory;
            DialogResult = true;
            Close();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
