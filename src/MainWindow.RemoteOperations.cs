/*
 * Pastes clipboard items copied from the remote server into the current remote folder. Each item
 * is turned into a plan of folder and file steps, copied into a uniquely named staging folder
 * beside the destination, and then committed into place. Before any work, the item list is
 * rejected if it targets its own folder, copies a folder into itself, or touches paths that are
 * not allowed. _remoteCopyInProgress and _remoteCopyCts mark the running copy and are cleared in
 * the outer finally. The remote view is refreshed at the end.
 */
using ZenveTro.Localization;
using ZenveTro.RemoteCopy;
using System.IO;
using System.Windows;

namespace ZenveTro;

public partial class MainWindow
{
    // 원격 복사 붙여넣기

    #region 원격 복사 붙여넣기
    private async Task PasteRemoteCopyAsync()
    {
        // Does nothing while a copy is already running, when the clipboard holds remote trash, or
        // when FTP is not connected and ready.
        if (ClipboardContainsRemoteTrash() || _remoteCopyInProgress || _ftpClient == null || !_ftpConnectionReady) return;

        string targetDirectory = NormalizeRemotePath(_currentRemotePath ?? "/");
        string sourceDirectory = NormalizeRemotePath(_clipboardSourceDir);
        // The ".." parent entry is never copied. If nothing else remains, the paste is a no-op.
        FileItem[] items = _clipboardItems.Where(x => x.Name != "..").ToArray();
        if (items.Length == 0) return;

        // Refused when the source folder is the target, or when any item already sits directly in
        // the target. For example, item /a/b.txt pasted into /a is refused.
        if (string.Equals(sourceDirectory, targetDirectory, StringComparison.Ordinal) ||
            items.Any(x => string.Equals(GetRemoteParentDirectory(NormalizeRemotePath(x.FullPath)), targetDirectory, StringComparison.Ordinal)))
        {
            UiDialogHelper.ShowNotice(this, L.T("원격 복사"), L.T("동일한 폴더내에는 복사할 수 없습니다."), "확인", false);
            return;
        }
        foreach (FileItem item in items)
        {
            // A folder cannot go into itself or a descendant. Copying /data into /data/sub would
            // otherwise have to copy its own output.
            if (item.IsDirectory && IsSameOrChildRemotePath(targetDirectory, item.FullPath))
            {
                UiDialogHelper.ShowNotice(this, L.T("원격 복사"), L.T("폴더를 자기 자신이나 하위 폴더 안으로 복사할 수 없습니다."), "확인", false);
                return;
            }
        }
        // Every path, target first and then each source, must pass the allow check before any
        // connection is opened.
        if (!TryGetAllowedRemotePath(targetDirectory, out _))
        {
            UiDialogHelper.ShowNotice(this, L.T("원격 복사"), L.T("복사 대상 폴더에 접근할 수 없습니다."), "확인", false);
            return;
        }
        foreach (FileItem item in items)
        {
            if (!TryGetAllowedRemotePath(item.FullPath, out _))
            {
                UiDialogHelper.ShowNotice(this, L.T("원격 복사"), L.T("복사 원본에 접근할 수 없는 항목이 있습니다."), "확인", false);
                return;
            }
        }

        using CancellationTokenSource cts = new();
        CancellationToken token = cts.Token;
        RemoteCopyProgressWindow window = new(targetDirectory, false, false)
        {
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The window's cancel request cancels this token. The source is also kept in
        // _remoteCopyCts while the copy runs.
        window.CancellationRequested += cts.Cancel;
        WindowPolicy.Prepare(window).Show();
        _remoteCopyCts = cts;
        _remoteCopyInProgress = true;

        // These counters drive both the finish message and the decision to refresh in the finally
        // block.
        int copied = 0, skipped = 0, currentStep = 0, totalSteps = 0;
        bool cancelled = false, failed = false;
        try
        {
            try
            {
                window.SetPlanning(L.T("SSH 서버 경로 및 권한 확인 중…"));
                await using SshServerCopySession session = await SshServerCopySession.ConnectAsync(_host, _user, _pass, _loginSshHostKey, token, 59122);
                // With no stored host key, the key reported by this session is kept for later
                // connections.
                if (_loginSshHostKey.Length == 0) _loginSshHostKey = session.HostKey;

                // Sources are validated against the target in batches of 8 paths.
                foreach (FileItem[] chunk in items.Chunk(8))
                {
                    await session.ValidateAsync(chunk.Select(x => x.FullPath).ToArray(), targetDirectory, token);
                }

                // 복사 계획 수집
                List<RemoteCopyPlan> plans = new();
                foreach (FileItem item in items)
                {
                    token.ThrowIfCancellationRequested();
                    window.SetPlanning(item.Name);
                    List<RemoteCopyStep> steps = new();
                    HashSet<string> visited = new(StringComparer.Ordinal);
                    // Each item gets its own empty visited set and step list. The step counts sum
                    // into totalSteps for progress reporting.
                    await GatherRemoteCopyStepsAsync(item.FullPath, "", item.IsDirectory, steps, visited, token);
                    // Destination is target plus item name, e.g. target /srv/ and item logs gives
                    // /srv/logs.
                    string destination = NormalizeRemotePath(targetDirectory.TrimEnd('/') + "/" + item.Name);
                    plans.Add(new RemoteCopyPlan(item.FullPath, destination, item.Name, item.IsDirectory, steps));
                    totalSteps += steps.Count;
                }
                // An empty plan is raised as an IOException, so it ends in the failure branch.
                if (totalSteps == 0) throw new IOException(L.T("복사할 항목이 없습니다."));

                // Once "apply to all" is chosen, these flags hold for every later plan that
                // already exists.
                bool overwriteAll = false, skipAll = false;
                foreach (RemoteCopyPlan plan in plans)
                {
                    token.ThrowIfCancellationRequested();
                    // The existence result also goes to the commit step, telling it whether it
                    // replaces an existing destination.
                    bool exists = await RemoteCopyPathExistsAsync(plan.Destination);
                    token.ThrowIfCancellationRequested();
                    if (exists)
                    {
                        if (skipAll)
                        {
                            skipped++;
                            // Skipped plans still advance currentStep by their step count, keeping
                            // progress aligned with totalSteps.
                            currentStep += plan.Steps.Count;
                            continue;
                        }
                        if (!overwriteAll)
                        {
                            // A null or false answer skips the item. With applyToAll, any non-true
                            // answer turns on skipAll.
                            bool? overwrite = ShowOverwriteDialog(plan.DisplayName, out bool applyToAll, window);
                            token.ThrowIfCancellationRequested();
                            if (applyToAll)
                            {
                                if (overwrite == true) overwriteAll = true;
                                else skipAll = true;
                            }
                            if (overwrite != true)
                            {
                                skipped++;
                                currentStep += plan.Steps.Count;
                                continue;
                            }
                        }
                    }

                    // 임시 폴더에 먼저 복사한 뒤 대상 위치로 적용
                    string stagePath = NormalizeRemotePath(targetDirectory.TrimEnd('/') + "/.nesclient-copy-" + Guid.NewGuid().ToString("N"));
                    using IDisposable? stageOperation = _ownFileOperations.Begin(stagePath, plan.IsDirectory);
                    using IDisposable? destinationOperation = _ownFileOperations.Begin(plan.Destination, plan.IsDirectory);
                    try
                    {
                        foreach (RemoteCopyStep step in plan.Steps)
                        {
                            token.ThrowIfCancellationRequested();
                            // An empty RelativePath is the item's root itself and maps straight to
                            // the staging path.
                            string stepPath = step.RelativePath.Length == 0
                                ? stagePath
                                : NormalizeRemotePath(stagePath + "/" + step.RelativePath);
                            string displayName = step.RelativePath.Length == 0 ? plan.DisplayName : step.RelativePath;
                            if (step.IsDirectory)
                            {
                                window.Report(currentStep, totalSteps, displayName, L.T("폴더 생성 중"), 0);
                                await ExecuteFtpAsync(() => _ftpClient!.CreateDirectory(FtpPathPolicy.Checked(stepPath)));
                                token.ThrowIfCancellationRequested();
                            }
                            else
                            {
                                // currentStep is copied because the callback fires during the
                                // await and must not see later increments.
                                int stepIndex = currentStep;
                                await StageRemoteCopyFileAsync(session, step.Source, stepPath, token,
                                    percent => window.Report(stepIndex, totalSteps, displayName, L.T("복사 중"), percent));
                            }
                            currentStep++;
                            window.Report(currentStep, totalSteps, displayName, L.T("완료"), 0);
                        }
                        token.ThrowIfCancellationRequested();
                        window.Report(currentStep, totalSteps, plan.DisplayName, L.T("복사본 적용 중"), 100);
                        // Only after every step is staged is the copy applied to the destination
                        // and counted.
                        await CommitStagedRemoteCopyAsync(stagePath, plan.Destination, exists);
                        copied++;
                    }
                    finally
                    {
                        // The staging folder is removed whether the commit succeeded, failed or
                        // was cancelled.
                        await TryRemoveRemoteCopyStageAsync(stagePath);
                    }
                }

                window.Finish(true, false, L.C(L.C(L.F($"{copied}개 항목 복사 완료"),
                    skipped > 0 ? L.F($" · {skipped}개 건너뜀") : ""), "."));
            }
            catch (OperationCanceledException)
            {
                cancelled = true;
                window.Finish(false, true, L.F($"복사를 취소했습니다. 완료된 {copied}개 항목은 유지됩니다."));
            }
            catch (Exception ex) when (token.IsCancellationRequested)
            {
                cancelled = true;
                Log(L.C(L.T("원격 복사 취소: "), ex.Message));
                window.Finish(false, true, L.F($"복사를 취소했습니다. 완료된 {copied}개 항목은 유지됩니다."));
            }
            catch (Exception ex)
            {
                failed = true;
                Log(L.C(L.T("원격 복사 실패: "), ex.Message));
                window.Finish(false, false, L.C(L.T("복사 중 오류가 발생했습니다: "), ex.Message));
            }
        }
        finally
        {
            _remoteCopyCts = null;
            _remoteCopyInProgress = false;
            // The view is refreshed whenever the copy did anything or ended early.
            if (copied > 0 || skipped > 0 || cancelled || failed)
            {
                // Refresh errors are swallowed so cleanup in this finally block never throws.
                try { await RefreshRemoteTreeNode(targetDirectory); } catch { }
                try
                {
                    // The listing reloads only if the user is still viewing the target folder.
                    if (string.Equals(NormalizeRemotePath(_currentRemotePath ?? "/"), targetDirectory, StringComparison.Ordinal))
                        await LoadRemoteDirectory(targetDirectory);
                }
                catch { }
            }
        }
    }
    #endregion
}
