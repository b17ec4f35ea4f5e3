/*
 * Progress dialog for a remote or local copy or move. The worker updates it through SetPlanning,
 * Report or ReportLocal and ends it with Finish. While _isRunning is true, the Close button and
 * the window's close box only request cancellation, which raises CancellationRequested once. The
 * window therefore cannot close until Finish has been called. After a cancel request, most updates
 * are dropped so the cancelling text stays visible; only Report calls in the cleanup phase still
 * go through.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using ZenveTro.Localization;

namespace ZenveTro;

public partial class RemoteCopyProgressWindow : Window
{
    /// <summary>
    /// Set once by RequestCancel and never reset; it blocks repeated cancel requests and most later
    /// progress updates.
    /// </summary>
    private bool _cancelRequested;
    /// <summary>
    /// Highest step reported so far, used to drop out-of-order reports so progress never moves
    /// backwards.
    /// </summary>
    private int _latestStep;
    private readonly bool _local;
    private readonly string _operation;

    public RemoteCopyProgressWindow(string destination, bool local = false, bool move = false)
    {
        _local = local;
        _operation = move ? L.T("이동") : L.T("복사");
        InitializeComponent();
        if (local)
        {
            Title = L.C(L.T("BRIRAVAN 전용 접속기 · 로컬 파일 "), _operation);
            OperationTitleText.Text = L.C(L.T("로컬 파일 · 폴더 "), _operation);
            OperationSubtitleText.Text = L.C(L.C(L.T("내 컴퓨터의 파일을 다른 폴더 또는 드라이브로 "), _operation), L.T("합니다."));
            DetailText.Text = L.T("준비 중… 창을 닫거나 취소 버튼을 누르면 작업 취소를 요청합니다.");
            CancelButton.Content = L.C(_operation, L.T(" 취소"));
            AutoCloseCheck.Content = L.C(_operation, L.T(" 완료 시 창 닫기"));
        }
        DestinationText.Text = L.C(L.T("대상 폴더: "), destination);
        AutoCloseCheck.IsChecked = AppSettings.Config.AutoCloseRemoteCopyWindow;
    }

    private void AutoCloseCheck_Changed(object sender, RoutedEventArgs e)
    {
        // Each toggle writes the setting and saves the config at once, so the choice carries over
        // to later windows.
        AppSettings.Config.AutoCloseRemoteCopyWindow = AutoCloseCheck.IsChecked == true;
        AppSettings.SaveConfig();
    }

    public event Action? CancellationRequested;
    /// <summary>
    /// True from construction until Finish; it decides whether a close attempt cancels the work or
    /// really closes.
    /// </summary>
    private bool _isRunning = true;

    private void RequestCancel()
    {
        // Makes the request idempotent: subscribers see CancellationRequested at most once, and
        // nothing happens after Finish.
        if (!_isRunning || _cancelRequested) return;

        _cancelRequested = true;
        CancelButton.IsEnabled = false;
        CancelButton.Content = L.T("취소 요청됨");
        StatusText.Text = L.T("진행 중인 작업을 취소하고 있습니다.");
        DetailText.Text = L.T("미완성 파일을 정리합니다. 정리가 끝날 때까지 기다려 주세요.");
        CancellationRequested?.Invoke();
    }
    private void CancelButton_Click(object sender, RoutedEventArgs e) => RequestCancel();

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRunning) RequestCancel();
        else Close();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (!_isRunning) return;
        // Closing is vetoed while work runs; after Finish has cleared _isRunning, a later close,
        // or auto-close, succeeds.
        e.Cancel = true;
        RequestCancel();
    }

    public void SetPlanning(string itemName)
    {
        if (_cancelRequested) return;
        CurrentFileText.Text = itemName;
        PhaseText.Text = L.T("폴더 및 파일 목록 확인 중");
        StatusText.Text = L.T("복사할 파일을 확인하고 있습니다.");
    }

    public void Report(int step, int totalSteps, string fileName, string phase, double currentPercent)
    {
        // After a cancel request, only reports whose phase, passed through L.Original, equals the
        // cleanup text still update the display.
        if (_cancelRequested && L.Original(phase) != "정리 중") return;
        if (step < _latestStep) return;
        _latestStep = step;
        currentPercent = Math.Clamp(currentPercent, 0, 100);
        int total = Math.Max(1, totalSteps);
        // Example: step 2 of 4 with the current file at 50% gives 100 × (2 + 0.5) / 4 = 62.5%
        // overall; total is at least 1, so a zero total cannot divide by zero.
        double overall = Math.Clamp(100.0 * (step + currentPercent / 100.0) / total, 0, 100);

        CurrentFileText.Text = fileName;
        PhaseText.Text = phase;
        FileProgress.Value = currentPercent;
        FilePercentText.Text = L.F($"{currentPercent:F0}%");
        OverallProgress.Value = overall;
        OverallPercentText.Text = L.F($"{overall:F0}%");
        OverallText.Text = L.F($"전체 {total:N0}개 작업 · {step:N0}개 완료");
        StatusText.Text = L.T("서버에서 파일을 복사하는 중입니다.");
    }

    internal void ReportLocal(LocalFileCopy.Status status)
    {
        if (!_isRunning || _cancelRequested) return;
        CurrentFileText.Text = status.Name;
        PhaseText.Text = status.Phase;
        double filePercent = status.FileLength > 0 ? 100.0 * status.FileBytes / status.FileLength : 0;
        // Overall progress prefers bytes; with no byte total it falls back to file counts, and
        // with neither it stays at 0.
        double overall = status.TotalBytes > 0 ? 100.0 * status.Bytes / status.TotalBytes
            : status.TotalFiles > 0 ? 100.0 * status.Files / status.TotalFiles : 0;
        FileProgress.Value = Math.Clamp(filePercent, 0, 100);
        OverallProgress.Value = Math.Clamp(overall, 0, 100);
        FilePercentText.Text = L.F($"{FileProgress.Value:F0}%");
        OverallPercentText.Text = L.F($"{OverallProgress.Value:F0}%");
        OverallText.Text = L.F($"전체 파일 {status.TotalFiles:N0}개 · {status.Files:N0}개 처리");
        StatusText.Text = L.C(L.C(L.T("내 컴퓨터에서 파일을 "), _operation), L.T("하는 중입니다."));
        // 1048576 bytes make one MB here, so 5242880 bytes show as 5.0.
        DetailText.Text = L.F($"{status.Bytes / 1048576.0:N1} / {status.TotalBytes / 1048576.0:N1} MB 처리 (건너뜀 포함) · {status.Seconds:N0}초 경과");
    }

    public void Finish(bool successful, bool cancelled, string message)
    {
        _isRunning = false;
        CancelButton.IsEnabled = false;
        CancelButton.Visibility = Visibility.Collapsed;
        CloseButton.IsEnabled = true;
        StatusText.Text = cancelled ? L.T("작업이 취소되었습니다.")
            : L.C(L.C(_local ? L.T("로컬 ") : L.T("원격 "), _operation), successful ? L.T(" 작업이 완료되었습니다.") : L.T(" 작업을 완료하지 못했습니다."));
        DetailText.Text = message;
        PhaseText.Text = cancelled ? L.T("취소됨") : (successful ? L.T("완료") : L.T("오류"));
        if (successful)
        {
            // Only success forces both bars to 100; a failed or cancelled run keeps the last
            // reported values.
            OverallProgress.Value = FileProgress.Value = 100;
            OverallPercentText.Text = FilePercentText.Text = "100%";
        }
        // Auto-close applies only to success and runs after _isRunning is cleared, so
        // Window_Closing lets it through.
        if (successful && AutoCloseCheck.IsChecked == true) Close();
    }
}
