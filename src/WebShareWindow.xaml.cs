/*
 * Provides a WPF dialog for listing, creating, re-dating, copying and deleting web share links
 * through a WebShareService. The constructor stores the selected names and wires the HTTP-fallback
 * prompt, and Window_Loaded then fills the list through RefreshAsync. Each handler that changes
 * data checks _busy, calls SetBusy(true), awaits the service, calls SetBusy(false) in finally, and
 * only then refreshes. SetBusy works out every button's enabled state from _busy, the selection
 * count and _selectedShare. Closing the window disposes the service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ZenveTro.Localization;

namespace ZenveTro
{
    public partial class WebShareWindow : Window
    {
        private readonly WebShareService _service;
        private readonly IReadOnlyList<string> _selectedNames;
        private readonly string _shareName;
        private readonly string _directory;
        /// <summary>
        /// The list row the manage controls act on; it is null when nothing is selected or after a
        /// successful delete.
        /// </summary>
        private WebShareItem _selectedShare;

        /// <summary>
        /// Re-entrancy flag set by SetBusy; RefreshAsync and the data-changing handlers return
        /// early while it is true.
        /// </summary>
        private bool _busy;

        internal WebShareWindow(
            WebShareService service,
            IReadOnlyList<string> selectedNames,
            string shareName,
            string directory,
            bool localSelection = false)
        {
            InitializeComponent();

            // Handled in the tunnelling preview event, so Escape closes the dialog before any
            // focused child control sees the key, even while a request is running.
            PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };

            DialogTitleBar.HideSystemButtons(this);
            _service = service;
            // Login data goes over plain HTTP only once the user has agreed here.
            _service.ConfirmHttpFallback = () => UiDialogHelper.ShowConfirmation(this, L.T("웹공유 관리"),
                L.T("HTTPS로 연결할 수 없습니다. 로그인 정보와 웹공유 통신을 암호화하지 않고 HTTP로 연결할까요?"), L.T("HTTP 연결"), L.T("취소"));
            _selectedNames = selectedNames ?? Array.Empty<string>();
            _shareName = shareName;
            _directory = directory;

            bool hasSelection = _selectedNames.Count > 0;
            // A local selection with no names still shows the panel, but only so the notice text
            // can explain that linking is impossible; creating stays disabled because the
            // selection count is zero.
            createPanel.Visibility = (hasSelection || localSelection) ? Visibility.Visible : Visibility.Collapsed;
            btnCreate.IsEnabled = hasSelection;
            dpCreateExpiry.IsEnabled = hasSelection;
            txtSelectedInfo.Text = localSelection
                ? L.T("서버 데이터만 웹공유 링크가 가능합니다.")
                : hasSelection
                    ? L.F($"✓ 선택된 항목 {_selectedNames.Count}개")
                    : string.Empty;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async System.Threading.Tasks.Task RefreshAsync()
        {
            // Returns silently instead of queuing, so a refresh asked for during another operation
            // is dropped.
            if (_busy) return;

            SetBusy(true, L.T("웹공유 목록을 불러오는 중..."));
            try
            {
                WebShareListResult result = await _service.GetSharesAsync();
                // Called after the request because the service may have switched to HTTP during
                // it.
                UpdateConnectionMode();
                // The ordinal string sort puts the newest first only when CreatedAt has a
                // fixed-width layout with the largest unit first, such as yyyy-MM-dd HH:mm:ss.
                lvShares.ItemsSource = result.Shares
                    .OrderByDescending(x => x.CreatedAt, StringComparer.Ordinal)
                    .ToList();

                // Uses the date supplied by the service, not the local clock, as the earliest
                // pickable expiry; if it fails to parse, the previous limits stay.
                if (DateTime.TryParse(result.Today, out var today))
                {
                    dpCreateExpiry.DisplayDateStart = today;
                    dpManageExpiry.DisplayDateStart = today;
                }

                txtStatus.Text = result.Shares.Count == 0
                    ? L.T("생성된 웹공유 링크가 없습니다.")
                    : L.F($"웹공유 {result.Shares.Count}개");
            }
            catch (Exception ex)
            {
                txtStatus.Text = L.T("웹공유 조회 실패");
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), ex.Message, "확인");
            }
            finally
            {
                // Passing a null status keeps the count or failure text set above.
                SetBusy(false, null);
            }
        }

        private void UpdateConnectionMode()
        {
            if (_service.IsUsingHttp)
            {
                txtConnectionMode.Text = L.T("HTTP 연결");
                txtConnectionMode.Foreground = new SolidColorBrush(Color.FromRgb(180, 83, 9));
                borderConnectionMode.Background = new SolidColorBrush(Color.FromRgb(255, 247, 237));
                borderConnectionMode.ToolTip = L.T("HTTPS 연결이 되지 않아 HTTP로 연결되었습니다. 로그인 정보와 웹공유 통신이 암호화되지 않습니다.");
            }
            else
            {
                txtConnectionMode.Text = L.T("HTTPS 연결");
                txtConnectionMode.Foreground = new SolidColorBrush(Color.FromRgb(4, 120, 87));
                borderConnectionMode.Background = new SolidColorBrush(Color.FromRgb(236, 253, 245));
                borderConnectionMode.ToolTip = L.T("암호화된 HTTPS 연결을 사용 중입니다.");
            }
        }

        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            // Repeats the constructor's rule that creating needs at least one selected name.
            btnCreate.IsEnabled = !busy && _selectedNames.Count > 0;

            bool hasShare = !busy && _selectedShare != null;
            btnApplyExpiry.IsEnabled = hasShare;
            btnCopy.IsEnabled = hasShare;
            btnDelete.IsEnabled = hasShare;
            dpManageExpiry.IsEnabled = hasShare;
            // Disabling the list while busy keeps _selectedShare fixed across the awaits in the
            // expiry and delete handlers.
            lvShares.IsEnabled = !busy;

            if (!string.IsNullOrWhiteSpace(status)) txtStatus.Text = status;
        }

        private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync();
        }

        private async void BtnCreate_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _selectedNames.Count == 0) return;

            // An empty string means no expiry; the success notice shows it as unlimited.
            string expiresDate = dpCreateExpiry.SelectedDate.HasValue
                ? dpCreateExpiry.SelectedDate.Value.ToString("yyyy-MM-dd")
                : string.Empty;

            SetBusy(true, L.T("웹공유 링크를 생성하는 중..."));
            try
            {
                List<WebShareCreatedLink> links = await _service.CreateSharesAsync(_selectedNames, expiresDate, _shareName, _directory);
                if (links.Count == 0)
                {
                    UiDialogHelper.ShowNotice(
                        this,
                        L.T("웹공유 관리"),
                        L.T("생성된 웹공유 링크가 없습니다. 선택한 파일 또는 폴더를 확인해 주세요."),
                        "확인");
                    return;
                }
                UiDialogHelper.ShowNotice(
                    this,
                    L.T("웹공유 관리"),
                    L.F($"{links.Count}개의 웹공유 링크가 생성되었습니다.\n만료일: {(string.IsNullOrWhiteSpace(expiresDate) ? L.T("무기한") : expiresDate)}"),
                    "확인");
                // The picker is cleared only after success, so a failed attempt keeps the chosen
                // date.
                dpCreateExpiry.SelectedDate = null;
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), ex.Message, "확인");
            }
            finally
            {
                SetBusy(false, null);
            }

            // Runs after the finally block has cleared _busy; called inside the try, RefreshAsync
            // would see _busy and return without reloading.
            await RefreshAsync();
        }

        private void LvShares_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            _selectedShare = lvShares.SelectedItem as WebShareItem;
            if (_selectedShare == null)
            {
                dpManageExpiry.SelectedDate = null;
                // Passing the current _busy value leaves busy state unchanged and only
                // re-evaluates the manage buttons against the new selection.
                SetBusy(_busy, null);
                return;
            }

            // A missing or unparseable ExpiresDate shows an empty picker, so pressing apply
            // without picking a date sends an empty string and makes the link unlimited.
            dpManageExpiry.SelectedDate = DateTime.TryParse(_selectedShare.ExpiresDate, out var expiry)
                ? expiry
                : null;
            SetBusy(_busy, null);
        }

        private async void BtnApplyExpiry_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _selectedShare == null) return;

            string expiresDate = dpManageExpiry.SelectedDate.HasValue
                ? dpManageExpiry.SelectedDate.Value.ToString("yyyy-MM-dd")
                : string.Empty;

            // The message depends on whether a date is picked, so the user confirms exactly which
            // change will be sent.
            string confirmMessage = string.IsNullOrWhiteSpace(expiresDate)
                ? L.T("이 웹공유 링크의 만료일을 해제하고 무기한으로 변경하시겠습니까?")
                : L.F($"이 웹공유 링크의 만료일을 {expiresDate}로 변경하시겠습니까?");

            if (!UiDialogHelper.ShowConfirmation(
                this,
                L.T("웹공유 관리"),
                confirmMessage,
                L.T("변경"),
                L.T("취소")))
            {
                return;
            }

            SetBusy(true, L.T("만료일을 변경하는 중..."));
            try
            {
                // If this throws, the notice is shown and the list is still refreshed below.
                await _service.UpdateExpiryAsync(_selectedShare.Token, expiresDate);
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), ex.Message, "확인");
            }
            finally
            {
                SetBusy(false, null);
            }

            await RefreshAsync();
        }

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Not checked against _busy, but SetBusy disables this button whenever it is busy or
            // no share is selected.
            if (_selectedShare == null || string.IsNullOrWhiteSpace(_selectedShare.Url)) return;
            try
            {
                Clipboard.SetText(_selectedShare.Url);
                txtStatus.Text = L.T("공유 링크가 클립보드에 복사되었습니다.");
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), L.C(L.T("클립보드 복사에 실패했습니다.\n"), ex.Message), "확인");
            }
        }

        private async void BtnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (_busy || _selectedShare == null) return;
            if (!UiDialogHelper.ShowConfirmation(
                this,
                L.T("웹공유 관리"),
                L.F($"[{_selectedShare.Name}] 웹공유를 해제하시겠습니까?\n외부 사용자가 더 이상 접근할 수 없게 됩니다."),
                L.T("공유 해제"),
                L.T("취소")))
            {
                return;
            }

            SetBusy(true, L.T("웹공유를 해제하는 중..."));
            try
            {
                await _service.DeleteShareAsync(_selectedShare.Token);
                // Cleared only on success, so the manage buttons are disabled after SetBusy; on
                // failure the selection stays for another try.
                _selectedShare = null;
            }
            catch (Exception ex)
            {
                UiDialogHelper.ShowNotice(this, L.T("웹공유 관리"), ex.Message, "확인");
            }
            finally
            {
                SetBusy(false, null);
            }

            await RefreshAsync();
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The window owns the service passed into it, so callers must not use that instance
            // after the dialog closes.
            _service.Dispose();
            base.OnClosed(e);
        }
    }
}
