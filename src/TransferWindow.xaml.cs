/*
 * Shows a progress view for a shared queue of transfer items and keeps running counts in an
 * aggregate instead of rescanning the queue. Queue changes and item property changes update that
 * aggregate one item at a time. They then request a refresh through a 100 ms dispatcher timer, so
 * a burst of events turns into one UI redraw on the dispatcher thread. Each refresh picks a focus
 * item, fills the current-file panel, computes overall progress and counts, and can scroll to the
 * focus item. Closing asks for confirmation while anything is active or waiting, and after close
 * every handler is removed and later events are ignored.
 */
using FluentFTP;
using ZenveTro.Localization;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;



namespace ZenveTro
{
    /// <summary>
    /// 선택한 파일/폴더를 로컬로 다운로드하거나 로컬 항목을 FTP로 업로드할 때 표시하는 모달
    /// 진행 창입니다. 진행이 끝나면 사용자가 닫거나 자동 닫기 옵션을 켜 두면 잠시 후 닫힙니다.
    /// </summary>
    public partial class TransferWindow : Window
    {
        /// <summary>
        /// The same collection the caller owns and keeps filling; this window only reads it and
        /// listens to its changes.
        /// </summary>
        private readonly ObservableCollection<TransferItem> _transferQueue;
        /// <summary>
        /// Set after the user confirms stopping, so a repeated Close on the same window does not
        /// show the prompt again.
        /// </summary>
        private bool _allowCloseWithoutPrompt;
        /// <summary>
        /// The item shown in the current-file panel; it is the only one this window marks with
        /// IsCurrent = true.
        /// </summary>
        private TransferItem? _currentItem;
        /// <summary>
        /// Guards RefreshTransferSummary against a nested call while it is still updating controls.
        /// </summary>
        private bool _isRefreshingSummary;
        private readonly System.Windows.Threading.DispatcherTimer _summaryTimer;
        /// <summary>
        /// Set once the window has closed; from then on, refresh requests and item events are
        /// dropped.
        /// </summary>
        private bool _summaryClosed;
        /// <summary>
        /// Supplied by the caller; without it the close button stays hidden even when the queue is
        /// idle.
        /// </summary>
        private bool _batchCompleted;

        /// <summary>일괄 다운로드/업로드한 모든 항목이 끝났는지를 설정합니다.</summary>
        public void SetBatchCompleted(bool completed)
        {
            _batchCompleted = completed;
            UpdateCloseButton();
        }

        private void UpdateCloseButton()
        {
            // 일괄 전송이 완료되고 더 이상 활성/대기 중인 항목이 없을 때만 닫기 버튼 노출
            btnCloseTransfer.Visibility = _batchCompleted && !HasActiveTransfer()
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void BtnCloseTransfer_Click(object sender, RoutedEventArgs e)
        {
            // Checks the same condition again in case the button's visibility has not caught up
            // with a new item.
            if (_batchCompleted && !HasActiveTransfer())
            {
                Close();
            }
        }


        /// <summary>큐 항목을 완료/활성/실패/대기 중 어디에 넣을지 단일 출처로 결정합니다.</summary>
        private static TransferPhase PhaseOf(TransferItem item) =>
            IsTransferActive(item) ? TransferPhase.Active
            : item.Status == L.K("완료") ? TransferPhase.Completed
            : IsTerminal(item) ? TransferPhase.Terminal
            : TransferPhase.Waiting;

        /// <summary>단일 UI 타이머에 재계산을 예약합니다. 창이 닫힌 뒤 들어온 큐/진행률 이벤트는 버려서
        /// 닫힌 창을 되살리지 않습니다. 이미 예약돼 있으면 추가 예약하지 않습니다.</summary>
        private void RequestSummary()
        {
            // A closed window must not restart its timer.
            if (_summaryClosed) return;
            // Requests made while the timer is already running are merged into the pending tick,
            // so at most one refresh runs per 100 ms.
            if (!_summaryTimer.IsEnabled) _summaryTimer.Start();
        }

        /// <summary>사용자가 전송 중지를 확인해 창을 닫았음을 나타내는 플래그</summary>
        public bool UserCancelledTransfer { get; private set; }

        /// <summary>사용자가 이 창의 [자동 닫기] 체크박스로 설정한 값</summary>
        public bool AutoCloseChecked
        {
            get => chkAutoClose.IsChecked == true;
            set => chkAutoClose.IsChecked = value;
        }

        // ════ 큐 크기와 무관하게 유지되는 상태 집계 ════
        //
        // 항목/큐의 이벤트를 건별로 반영한 집계를 유지해 큐 크기에 무관하게 O(1)로 표시합니다.
        private readonly TransferQueueStats<TransferItem> _stats = new TransferQueueStats<TransferItem>();
        /// <summary>
        /// Items whose PropertyChanged is hooked; membership is also the test for whether a late
        /// event still counts.
        /// </summary>
        private readonly HashSet<TransferItem> _attached = new HashSet<TransferItem>();

        public TransferWindow(ObservableCollection<TransferItem> transferQueue)
        {
            InitializeComponent();

            _summaryTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _summaryTimer.Tick += (_, _) =>
            {
                // Stopping before the refresh lets requests raised during the refresh arm the
                // timer again.
                _summaryTimer.Stop();
                if (!_summaryClosed) RefreshTransferSummary();
            };

            _transferQueue = transferQueue;
            lvTransfers.ItemsSource = _transferQueue;
            chkAutoClose.IsChecked = AppSettings.Config.AutoCloseTransferWindow;

            // 큐가 이미 차 있어도 집계가 해당 항목을 포함하도록 건다.
            foreach (var item in _transferQueue) AttachItem(item);
            // Subscribed only after the initial attach, so items already in the queue are not
            // counted twice.
            _transferQueue.CollectionChanged += TransferQueue_CollectionChanged;

            Loaded += TransferWindow_Loaded;
            Closing += TransferWindow_Closing;
            Closed += TransferWindow_Closed;
        }

        private void TransferWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // forceFollow makes the first display scroll to the focus item even if the focus
            // reference did not change.
            RefreshTransferSummary(forceFollow: true);
        }

        private void TransferQueue_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
                foreach (TransferItem old in e.OldItems) DetachItem(old);
            if (e.NewItems != null)
                foreach (TransferItem fresh in e.NewItems) AttachItem(fresh);
            // A Reset event carries no OldItems, so the aggregate is rebuilt from the tracked set
            // and the queue's current contents.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                // ToArray takes a snapshot because DetachItem removes entries from _attached
                // during the loop.
                foreach (TransferItem old in _attached.ToArray()) DetachItem(old);
                _stats.Clear();
                foreach (TransferItem fresh in _transferQueue) AttachItem(fresh);
            }
            UpdateCloseButton();
            RequestSummary();
        }

        /// <summary>항목의 변경을 건별로 반영합니다(전체 재집계는 Reset에서만).
        /// 창 닫힘 뒤에 들어온 이벤트는 버려서 닫힌 항목이 집계에 되살아나지 않게 합니다.</summary>
        private void TransferItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The refresh itself writes IsCurrent, so reacting to it would schedule needless
            // refreshes.
            if (string.Equals(e.PropertyName, nameof(TransferItem.IsCurrent), StringComparison.Ordinal))
                return; // 포커스 표시는 집계에 영향이 없다
            if (!Dispatcher.CheckAccess())
            {
                // Events raised on a transfer thread are posted to the UI thread, because _stats
                // and _attached are only touched there.
                Dispatcher.BeginInvoke(new Action(HandleItemChanged), DispatcherPriority.Background);
                return;
            }
            HandleItemChanged();
            void HandleItemChanged()
            {
                // Checked again on the UI thread because the item may have been detached between
                // posting and running.
                if (_summaryClosed || sender is not TransferItem item || !_attached.Contains(item)) return;
                // 목록에서 빠진 항목은 꺼질 때 이미 집계에서 제거됐으므로 다시 반영하지 않는다.
                if (e.PropertyName is nameof(TransferItem.Status) or nameof(TransferItem.Progress)
                    or null or "") _stats.Update(item, PhaseOf(item), item.Progress);
                // Other properties such as speed still trigger a refresh, because the current-file
                // panel shows them.
                UpdateCloseButton();
                RequestSummary();
            }
        }

        private void AttachItem(TransferItem item)
        {
            // HashSet.Add returns false for an item that is already tracked, so the handler is
            // never subscribed twice.
            if (!_attached.Add(item)) return;
            _stats.Update(item, PhaseOf(item), item.Progress);
            item.PropertyChanged += TransferItem_PropertyChanged;
        }

        private void DetachItem(TransferItem item)
        {
            item.PropertyChanged -= TransferItem_PropertyChanged;
            _attached.Remove(item);
            _stats.Remove(item);
            // Forgetting a removed focus item lets the next refresh choose a new one instead of
            // showing a stale entry.
            if (ReferenceEquals(_currentItem, item)) _currentItem = null;
        }

        /// <summary>활성(전송 중) 항목인지 여부 — Status 문자열이 "전송 중"으로 시작하면 활성으로 간주합니다</summary>
        private static bool IsTransferActive(TransferItem item) =>
            (item.Status ?? string.Empty).StartsWith(L.K("전송 중"), StringComparison.Ordinal);

        /// <summary>더 이상 상태가 바뀌지 않는 종료 상태(완료/건너뜀/실패/취소됨)인지 여부</summary>
        private static bool IsTerminal(TransferItem item)
        {
            string status = item.Status ?? string.Empty;
            // Compares raw status strings, unlike PhaseOf, which compares "완료" through L.K.
            return status is "완료" or "건너뜀" or "실패" or "에러" or "오류" or "취소됨";
        }

        private void RefreshTransferSummary(bool forceFollow = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                // The posted call runs later at Background priority, so forceFollow is captured
                // into the lambda.
                Dispatcher.BeginInvoke(new Action(() => RefreshTransferSummary(forceFollow)), DispatcherPriority.Background);
                return;
            }

            if (_isRefreshingSummary) return;
            _isRefreshingSummary = true;

            try
            {
                // 항목 전체를 훑지 않고 집계(O(1))에서 읽는다 — 반영은 건별 이벤트.
                TransferItem? focusItem = _stats.FirstActive;
                // Without an active item, focus moves to the first waiting item only when there is
                // no current item or it has finished. Otherwise the last item shown stays in view.
                if (focusItem == null && (_currentItem == null || IsTerminal(_currentItem)))
                    focusItem = _stats.FirstWaiting;
                // The last queue item is the final fallback; with an empty queue focus stays null.
                focusItem ??= _currentItem ?? _transferQueue.LastOrDefault();

                bool focusChanged = !ReferenceEquals(focusItem, _currentItem);
                if (focusChanged)
                {
                    // The previous item is cleared before the new one is set, so at most one item
                    // has IsCurrent at a time.
                    if (_currentItem != null) _currentItem.IsCurrent = false;
                    _currentItem = focusItem;
                    if (_currentItem != null) _currentItem.IsCurrent = true;
                }

                if (_currentItem == null)
                {
                    imgCurrentFile.Source = null;
                    txtCurrentFile.Text = L.K("대기 중");
                    txtCurrentPath.Text = string.Empty;
                    txtCurrentStatus.Text = L.K("대기");
                    txtCurrentProgress.Text = "0%";
                    txtCurrentSpeed.Text = string.Empty;
                    pbCurrent.Value = 0;
                }
                else
                {
                    imgCurrentFile.Source = _currentItem.FileIcon;
                    txtCurrentFile.Text = string.IsNullOrWhiteSpace(_currentItem.FileName)
                        ? L.K("파일") : _currentItem.FileName;
                    txtCurrentPath.Text = string.IsNullOrWhiteSpace(_currentItem.RemotePath)
                        ? _currentItem.LocalPath : _currentItem.RemotePath;
                    // The direction and status are each passed through L.Display before being
                    // joined for display.
                    txtCurrentStatus.Text = L.F($"{L.Display(_currentItem.Direction)} · {L.Display(_currentItem.Status!)}");
                    txtCurrentProgress.Text = _currentItem.ProgressText;
                    txtCurrentSpeed.Text = _currentItem.SpeedStr ?? string.Empty;
                    pbCurrent.Value = Math.Clamp(_currentItem.Progress, 0, 100);
                }

                int total = _transferQueue.Count;
                int completed = _stats.Completed;
                int terminal = _stats.Terminal;
                int active = _stats.Active;
                // Worked example: total 10, terminal 4 and active 2 give 4 waiting; Max keeps the
                // result from going negative if the counts briefly disagree.
                int waiting = Math.Max(0, total - terminal - active);

                btnCancelTransfer.IsEnabled = HasActiveTransfer();
                btnCancelTransfer.Opacity = btnCancelTransfer.IsEnabled ? 1.0 : 0.6;

                double overallPercent = 0;
                if (total > 0)
                {
                    // Partial is limited to the range from 0 to the active count, or to 1 when
                    // nothing is active, so in-flight progress cannot exceed the active items.
                    double partial = Math.Clamp(_stats.Partial, 0, Math.Max(1, _stats.Active));
                    // Worked example: terminal 4, partial 1.5 and total 10 give (4 + 1.5) / 10 ×
                    // 100 = 55%.
                    overallPercent = Math.Min(100, ((terminal + partial) / total) * 100);
                }
                pbOverall.Value = overallPercent;
                txtOverallPercent.Text = L.F($"{overallPercent:F0}%");
                txtOverallSummary.Text = total == 0
                    ? L.K("전송할 파일을 준비하고 있습니다.")
                    : L.KF($"전체 {total:N0}개 · 완료 {completed:N0}개 · 전송 중 {active:N0}개 · 대기 {waiting:N0}개");

                // Scrolls only when focus moved or on the first load, and only if the auto-follow
                // box is checked.
                if (_currentItem != null && (forceFollow || focusChanged) && chkAutoFollow.IsChecked == true)
                {
                    // Posted at Background priority so the scroll runs on a later dispatcher pass
                    // rather than inside this refresh.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try { lvTransfers.ScrollIntoView(_currentItem); }
                        catch { /* ListView가 아직 준비되지 않은 경우 무시 */ }
                    }), DispatcherPriority.Background);
                }
            }
            finally
            {
                _isRefreshingSummary = false;
            }
        }

        /// <summary>아직 끝나지 않은 활성/대기 항목이 있는지 판정합니다</summary>
        public bool HasActiveTransfer() => _stats.Active > 0 || _stats.Waiting > 0;

        private void TransferWindow_Closing(object? sender, CancelEventArgs e)
        {
            if (_allowCloseWithoutPrompt) return;
            // When nothing is active or waiting, the window closes without a prompt.
            if (!HasActiveTransfer()) return;

            bool confirm = UiDialogHelper.ShowConfirmation(
                this, L.K("파일 전송"), L.K("전송 중입니다. 전송을 중지할까요?"),
                L.K("전송 중지"), L.K("계속 전송"), showCancelButton: false, isDanger: true);
            if (!confirm)
            {
                e.Cancel = true;
                return;
            }

            // The caller can read this after the window closes to tell a user stop from a normal
            // close.
            UserCancelledTransfer = true; // 적극적인 중지라고 알림
            // A second close request during the same closing sequence skips the dialog.
            _allowCloseWithoutPrompt = true;
        }

        private void TransferWindow_Closed(object? sender, EventArgs e)
        {
            // 창이 닫히면 큐 이벤트 핸들러를 정리
            _summaryClosed = true;
            _summaryTimer.Stop();
            // Unhooking the queue keeps the caller's collection from holding a reference to this
            // closed window.
            _transferQueue.CollectionChanged -= TransferQueue_CollectionChanged;
            // 항목 핸들러와 표시 상태를 명시적으로 되돌려, 닫힌 이 창이 포커스/진행 상태를 계속 갱신하는 일을 막습니다.
            foreach (var item in _attached.ToArray())
            {
                DetachItem(item);
                // Reset after detaching, so this write no longer reaches
                // TransferItem_PropertyChanged.
                item.IsCurrent = false;
            }
            _stats.Clear();
            _currentItem = null;
        }

        /// <summary>
        /// A plain Close goes through TransferWindow_Closing, so the stop confirmation still
        /// appears while work remains.
        /// </summary>
        private void BtnCancelTransfer_Click(object sender, RoutedEventArgs e)
        {
            // DialogResult를 설정하지 않고 닫습니다.
            Close();
        }

        private void ChkAutoClose_Checked(object sender, RoutedEventArgs e)
        {
            // Saved immediately, so the choice persists even if the window is closed by other
            // means.
            AppSettings.Config.AutoCloseTransferWindow = true;
            AppSettings.SaveConfig();
        }

        private void ChkAutoClose_Unchecked(object sender, RoutedEventArgs e)
        {
            AppSettings.Config.AutoCloseTransferWindow = false;
            AppSettings.SaveConfig();
        }
    }
}
