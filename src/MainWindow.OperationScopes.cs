/*
 * Holds the per-operation state for renaming a remote FTP entry and for copying or moving local
 * files. RemoteRenameScope takes its server connection and the name it looks for from a
 * NewNameScope that points back to the window. CopyScope carries the selection, target,
 * cancellation source and move flag through a copy or move, and keeps the sticky skip-all and
 * overwrite-all choices. CopyPlanScope runs a built plan and passes
 * CopyScope.ConfirmOverwriteAsync as the conflict callback. OverwritePromptScope shows the
 * overwrite dialog on the UI thread and writes any apply-to-all answer back into CopyScope.
 */
using FluentFTP;
using FluentFTP.Exceptions;
using ZenveTro.Localization;
using ZenveTro.RemoteCopy;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ZenveTro;

public partial class MainWindow : Window
{
    private sealed class RemoteRenameScope
    {
        public string renameHost;

        public string renameUser;

        public string renamePassword;

        public string parent;

        public string oldPath;

        public string newPath;

        public NewNameScope nameScope;

        internal async Task RenameAsync()
        {
            // The host, user and password captured when the rename was requested must equal the
            // window's current ones. Any difference means the shared FTP client may now point at
            // another server, so the rename is refused.
            if (renameHost != nameScope.owner._host || renameUser != nameScope.owner._user || renamePassword != nameScope.owner._pass)
            {
                throw new InvalidOperationException(L.T("서버 연결이 변경되었습니다. 파일을 다시 선택해 주세요."));
            }

            AsyncFtpClient asyncFtpClient = nameScope.owner._ftpClient ?? throw new InvalidOperationException(L.T("FTP 연결이 없습니다."));
            // The parent listing is compared by exact ordinal name, so an entry whose name differs
            // only in case is not treated as a conflict.
            FtpListItem[] source = await asyncFtpClient.GetListing(FtpPathPolicy.Checked(MainWindow.NormalizeRemotePath(parent)));
            Func<FtpListItem, bool> predicate;
            // The name-matching predicate is built once and cached in matchesNewName, so later calls
            // reuse the same delegate.
            if ((predicate = nameScope.matchesNewName) == null)
            {
                predicate = (nameScope.matchesNewName = ((FtpListItem entry) => string.Equals(entry.Name, nameScope.newName, StringComparison.Ordinal)));
            }

            // The rename runs only when all three checks pass: no listed entry has the new name,
            // and no file or directory exists at newPath. Any hit falls through to the conflict
            // exception.
            if (!source.Any(predicate))
            {
                if (!await asyncFtpClient.FileExists(FtpPathPolicy.Checked(newPath)))
                {
                    if (!await asyncFtpClient.DirectoryExists(FtpPathPolicy.Checked(newPath)))
                    {
                        await asyncFtpClient.Rename(FtpPathPolicy.Checked(oldPath), FtpPathPolicy.Checked(newPath));
                        return;
                    }
                }
            }

            throw new RenameNameConflictException();
        }
    }

    private sealed class NewNameScope
    {
        public MainWindow owner;

        public Func<FtpListItem, bool>? matchesNewName;

        public string newName;
    }

    private sealed class CopyScope
    {
        /// <summary>
        /// Once this is set, ReportProgress drops updates, so progress callbacks that arrive late
        /// never reach the window.
        /// </summary>
        public bool finished;

        public RemoteCopyProgressWindow window;

        public string[] selected;

        public string target;

        public CancellationTokenSource cancel;

        public bool move;

        public bool skipAll;

        public bool overwriteAll;

        public MainWindow owner;

        public Progress<LocalFileCopy.Status> progress;

        internal void ReportProgress(LocalFileCopy.Status s)
        {
            if (!finished)
            {
                window.ReportLocal(s);
            }
        }

        internal LocalFileCopy.Plan BuildPlan()
        {
            // The last argument is true for a copy and false for a move.
            return LocalFileCopy.Build(selected, target, cancel.Token, !move);
        }

        internal async Task<bool> ConfirmOverwriteAsync(string path)
        {
            OverwritePromptScope prompt = new OverwritePromptScope();
            prompt.scope = this;
            prompt.path = path;
            // AskOverwrite only ever sets these two flags to opposite values, so at most one of
            // them is true after an apply-to-all answer.
            if (skipAll)
            {
                return false;
            }
            if (overwriteAll)
            {
                return true;
            }
            // The dialog must run on the UI thread. InvokeAsync runs AskOverwrite there, and this
            // call awaits the bool it returns.
            return await owner.Dispatcher.InvokeAsync(prompt.AskOverwrite);
        }

        internal bool WasRemoved(FileItem item)
        {
            // Returns true only for an item that was in the selection and no longer exists as a
            // file or a directory.
            if (selected.AsSpan().Contains(item.FullPath))
            {
                if (!File.Exists(item.FullPath))
                {
                    return !Directory.Exists(item.FullPath);
                }
            }
            return false;
        }
    }

    private sealed class CopyPlanScope
    {
        public LocalFileCopy.Plan plan;

        public CopyScope scope;

        internal Task<LocalFileCopy.Result> ExecuteAsync()
        {
            // Every overwrite conflict goes through ConfirmOverwriteAsync, so the skip-all and
            // overwrite-all state applies across the whole plan.
            return LocalFileCopy.ExecuteAsync(plan, scope.move, scope.ConfirmOverwriteAsync, scope.progress, scope.cancel.Token, !scope.move);
        }
    }

    private sealed class OverwritePromptScope
    {
        public string? path;

        public CopyScope scope;

        internal bool AskOverwrite()
        {
            // Checking the token first means a cancelled operation does not show a prompt.
            scope.cancel.Token.ThrowIfCancellationRequested();
            bool? answer = scope.owner.ShowOverwriteDialog(Path.GetFileName(path), out bool applyToAll, scope.window);
            if (applyToAll)
            {
                // A null answer, such as from a closed dialog, counts as false. With apply-to-all,
                // that sets skipAll and clears overwriteAll.
                scope.overwriteAll = answer.GetValueOrDefault();
                scope.skipAll = !answer.GetValueOrDefault();
            }
            return answer.GetValueOrDefault();
        }
    }
}
