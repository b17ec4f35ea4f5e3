/*
 * Reads the new-file event log, keeps only events from the last 24 hours, and merges them into
 * window state on the UI thread. When notifications are requested and enabled, it shows one for
 * the events the merge reports as new.
 */
using ZenveTro.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZenveTro;

public partial class MainWindow
{
    #region 신규파일 확인
    private async Task CheckNewFileEventsAsync(CancellationToken token, bool notify)
    {
        try
        {
            string log = await ReadNewFileEventLogAsync(token);
            DateTime cutoff = DateTime.Now.AddHours(-24);
            // Line endings are normalized to \n so CRLF and lone-CR logs split alike. Unparseable
            // lines (null) and events older than the cutoff are dropped before duplicates
            // collapse.
            var parsed = CollapseDuplicateNewFileEvents(log.Replace("\r\n", "\n").Replace('\r', '\n')
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseNewFileEvent)
                .Where(e => e != null && e.Timestamp >= cutoff)
                .Cast<NewFileEvent>());
            List<NewFileEvent> actuallyNew = new();
            // MergeNewFileEvents runs on the UI thread and fills actuallyNew, whose count decides
            // whether a notification appears.
            await Dispatcher.InvokeAsync(() => MergeNewFileEvents(parsed, actuallyNew)).Task;
            if (notify && AppSettings.Config.NewFileNotificationEnabled && actuallyNew.Count > 0)
            {
                await Dispatcher.InvokeAsync(() => ShowNewFileNotification(actuallyNew)).Task;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // On failure the cached SSH connection is discarded, ignoring disposal errors, before
            // the message is logged on the UI thread.
            try { _newFileSsh?.Dispose(); } catch { }
            _newFileSsh = null;
            Dispatcher.Invoke(() => Log(L.F($"신규파일 확인 오류: {ex.Message}")));
        }
    }
    #endregion

    private struct POINT
    {
        public int X;
        public int Y;
    }
}
