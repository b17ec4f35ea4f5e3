/*
 * Builds a progress window in code for trash restore or empty runs and drives the run through
 * RunAsync. Two flags rule it: running keeps the window open and turns the button and any close
 * request into a stop request, while allowStop decides whether such a request is still accepted.
 * RunAsync loads the items and passes them to BatchOperation together with Report and a
 * StopRequested check, then calls SetRefreshing and Finish. A timer updates the elapsed time every
 * half second until Finish or close.
 */
using ZenveTro.Localization;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenveTro
{
    /// <summary>
    /// 휴지통 복원/비우기 진행을 보여 주는 창입니다. 처리 중에는 닫기 요청을 중지 요청으로 바꾸고,
    /// 작업이 끝나면 [닫기] 버튼으로 닫거나 자동 닫기 옵션에 따라 닫힙니다.
    /// </summary>
    public sealed class TrashOperationWindow : Window
    {
        private readonly TextBlock current = new() { TextWrapping = TextWrapping.Wrap, FontSize = 14, Margin = new Thickness(0, 12, 0, 8) };
        private readonly TextBlock state = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) };
        private readonly TextBlock counts = new() { TextWrapping = TextWrapping.Wrap };
        private readonly TextBlock elapsed = new() { Margin = new Thickness(0, 12, 0, 8), Foreground = Brushes.DimGray };
        private readonly ProgressBar progress = new()
        {
            Height = 12,
            Minimum = 0,
            Maximum = 100,
            IsIndeterminate = true,
            Margin = new Thickness(0, 10, 0, 4)
        };
        private readonly ProgressBar activity = new()
        {
            Height = 3,
            IsIndeterminate = true,
            Margin = new Thickness(0, 4, 0, 10)
        };
        private readonly Button button = new() { MinWidth = 110, Height = 34, HorizontalAlignment = HorizontalAlignment.Right };
        private readonly CheckBox autoClose = new() { Margin = new Thickness(0, 4, 0, 12) };
        private readonly System.Windows.Threading.DispatcherTimer timer;
        private readonly System.Diagnostics.Stopwatch clock;
        /// <summary>
        /// True from construction until Finish, and while it is set every attempt to close the
        /// window is refused.
        /// </summary>
        private bool running;
        /// <summary>
        /// Cleared by SetRefreshing and Finish; after that, stop requests are ignored.
        /// </summary>
        private bool allowStop;

        public bool StopRequested { get; private set; }

        /// <summary>지정한 제목으로 작업 창을 엽니다.</summary>
        public TrashOperationWindow(string title)
        {
            clock = System.Diagnostics.Stopwatch.StartNew();
            // Both flags start true, so a close or click before RunAsync begins already counts as
            // a stop request.
            running = true;
            allowStop = true;
            Title = title;
            Width = 600;
            Height = 450;
            MinWidth = 520;
            MinHeight = 410;
            ResizeMode = ResizeMode.CanResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(241, 245, 249));
            var panel = new StackPanel { Margin = new Thickness(24) };
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 21,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216))
            });
            panel.Children.Add(new TextBlock
            {
                Text = L.T("선택한 최상위 항목 기준입니다. 폴더 내부 개수는 포함하지 않습니다."),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 4),
                Foreground = Brushes.DimGray
            });
            panel.Children.Add(current);
            panel.Children.Add(progress);
            panel.Children.Add(activity);
            panel.Children.Add(counts);
            panel.Children.Add(state);
            panel.Children.Add(elapsed);
            panel.Children.Add(autoClose);
            panel.Children.Add(button);
            var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            Content = scroll;
            autoClose.Content = L.T("작업 완료 후 창 닫기");
            autoClose.IsChecked = AppSettings.Config.AutoCloseTrashOperationWindow;
            // The handlers are attached after IsChecked is set, so loading the saved value does
            // not write the settings again.
            autoClose.Checked += SaveAutoClose;
            autoClose.Unchecked += SaveAutoClose;
            button.Content = L.T("중지");
            button.Click += delegate
            {
                // The same button stops the run while it is running and closes the window
                // afterwards; Finish changes its label.
                if (running) RequestStop(); else Close();
            };
            Closing += OnClosing;
            timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            timer.Tick += delegate { UpdateElapsed(); };
            timer.Start();
            Closed += delegate { timer.Stop(); };
            SetPreparing();
            UpdateElapsed();
        }

        /// <summary>자동 닫기 체크 상태를 설정 파일에 저장합니다.</summary>
        private void SaveAutoClose(object sender, RoutedEventArgs e)
        {
            AppSettings.Config.AutoCloseTrashOperationWindow = autoClose.IsChecked == true;
            AppSettings.SaveConfig();
        }

        /// <summary>경과 시간 표시를 갱신합니다.</summary>
        private void UpdateElapsed()
        {
            // Shows hours, minutes and seconds from the stopwatch, which Finish stops.
            elapsed.Text = L.F($"경과 시간: {clock.Elapsed.ToString("hh\\:mm\\:ss")}");
        }

        /// <summary>작업 중지를 요청합니다. 현재 항목 처리가 끝난 뒤 다음 항목부터 중지됩니다.</summary>
        private void RequestStop()
        {
            // A second request, or a request after refreshing has begun, does nothing.
            if (!allowStop || StopRequested) return;
            StopRequested = true;
            button.IsEnabled = false;
            state.Text = L.T("중지 요청됨. 현재 항목 처리가 끝나면 다음 항목부터 중지합니다.");
        }

        private void OnClosing(object? sender, CancelEventArgs e)
        {
            if (!running) return;
            // The close is cancelled while running. During refreshing, RequestStop also does
            // nothing, so the window stays open until Finish.
            e.Cancel = true;
            RequestStop();
        }

        public void SetPreparing()
        {
            current.Text = L.T("휴지통 항목을 확인하고 있습니다…");
            state.Text = L.T("서버 응답을 기다리는 동안에도 진행 표시가 유지됩니다.");
        }

        /// <summary>진행 창(UI 스레드에서 호출)의 항목/개수를 갱신합니다.</summary>
        public void Report(BatchOperationStep<FileItem> step)
        {
            current.Text = step.Item.Name;
            progress.IsIndeterminate = false;
            // Example: 3 of 12 processed sets 25, and a total of 0 leaves the bar at 0.
            progress.Value = step.Total == 0 ? 0 : 100.0 * step.Processed / step.Total;
            counts.Text = L.F($"전체 {step.Total:N0}개 · 처리 {step.Processed:N0}개 · 성공 {step.Succeeded:N0}개 · 실패 {step.Failed:N0}개");
            // Once a stop has been requested, its message stays instead of being replaced on each
            // step.
            if (!StopRequested)
            {
                state.Text = step.Active && step.Item.IsDirectory
                    ? L.T("폴더 처리 중입니다. 내부 항목이 많으면 시간이 걸릴 수 있습니다.")
                    : L.T("휴지통 작업을 처리하고 있습니다…");
            }
        }

        /// <summary>항목을 불러와 하나씩 처리합니다. 실패한 항목은 세고 진단 로그에 남긴 뒤 다음 항목으로 넘어가며,
        /// 중지 요청은 항목 사이에서 받습니다. 끝나면 목록 갱신 단계를 거쳐 Finish로 결과를 보입니다.</summary>
        public async Task RunAsync(Func<Task<List<FileItem>>> loadItems, Func<FileItem, Task> operation)
        {
            var items = await loadItems();
            var log = new DiagnosticLog();
            // The stop check is a lambda, so the flag is read again each time it is called. Each
            // failure adds one timestamped line with the window title, item name and message.
            var result = await BatchOperation.RunAsync(items, operation, Report, () => StopRequested,
                (item, ex) => log.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Title}: {item.Name} - {ex.Message}"));
            SetRefreshing();
            Finish(result);
        }

        /// <summary>작업을 끝내고 오류 문장을 그대로 보입니다.</summary>
        public void ShowFailure(string text)
        {
            // Finish ends the run with no result, so the counts stay as last reported and the
            // given text becomes the state.
            Finish(null);
            state.Text = text;
        }

        public void SetRefreshing()
        {
            // From here on, stop requests are no longer accepted, and the button stays disabled
            // until Finish turns it into Close.
            allowStop = false;
            button.IsEnabled = false;
            state.Text = L.T("처리 결과와 서버 목록을 갱신하고 있습니다…");
        }

        public void Finish(BatchOperationResult? result, Exception? error = null)
        {
            running = false;
            allowStop = false;
            clock.Stop();
            timer.Stop();
            UpdateElapsed();
            activity.IsIndeterminate = false;
            progress.IsIndeterminate = false;
            if (result != null)
            {
                // Unlike Report, a total of 0 shows a full bar at the end.
                progress.Value = result.Total == 0 ? 100 : 100.0 * result.Processed / result.Total;
                counts.Text = L.F($"전체 {result.Total:N0}개 · 처리 {result.Processed:N0}개 · 성공 {result.Succeeded:N0}개 · 실패 {result.Failed:N0}개");
                state.Text = result.Stopped
                    ? L.T("작업을 중지했습니다. 이미 처리한 항목은 되돌리지 않습니다.")
                    : result.Failed > 0
                        ? L.T("일부 항목을 처리하지 못했습니다. 로그와 휴지통 목록을 확인해 주세요.")
                        : L.T("휴지통 작업을 완료했습니다.");
            }

            // An error message replaces the result text set just above.
            if (error != null)
                state.Text = L.C(L.T("휴지통 작업 오류: "), error.Message);

            button.Content = L.T("닫기");
            button.IsEnabled = true;
            // The window closes itself only after a full run with no stop, no failure and no
            // error, and only when the option is checked. Because running is already false,
            // OnClosing lets the close go through.
            if (result != null && !result.Stopped && result.Failed == 0 && error == null)
            {
                if (autoClose.IsChecked == true) Close();
            }
        }
    }
}
