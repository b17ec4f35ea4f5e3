/*
 * Moves a staged file into its final place, either locally through the file system or remotely
 * through caller-supplied exists, rename and delete delegates. On the remote path, an existing
 * target is first renamed to the backup name and the stage is then renamed onto the target. If
 * that fails, the backup is renamed back when the target is still free; on success the backup is
 * deleted.
 */
using System.IO;

namespace ZenveTro;

internal static class TransferCommit
{
    internal static void Local(string stage, string target, bool overwrite)
    {
        if (File.Exists(target))
        {
            if (!overwrite) throw new IOException("Destination appeared after overwrite confirmation.");
            // A null backup name makes File.Replace keep no copy of the replaced file.
            File.Replace(stage, target, null);
            return;
        }
        File.Move(stage, target);
    }

    internal static async Task RemoteAsync(string stage, string target, string backup, bool overwrite,
        Func<string, Task<bool>> exists, Func<string, string, Task> rename, Func<string, Task> delete,
        CancellationToken token, Action<string>? backupRetained = null)
    {
        token.ThrowIfCancellationRequested();
        var backedUp = false;
        if (await exists(target))
        {
            if (!overwrite) throw new IOException("Destination appeared after overwrite confirmation.");
            try { await rename(target, backup); }
            catch (Exception ex) { throw new IOException("Could not confirm backup rename; inspect original and backup: " + backup, ex); }
            backedUp = true;
        }
        try
        {
            token.ThrowIfCancellationRequested();
            await rename(stage, target);
        }
        catch (Exception error)
        {
            if (backedUp)
            {
                // An occupied target is thrown inside the try so that it is wrapped like a failed
                // restore, with the original error alongside it.
                try { if (!await exists(target)) await rename(backup, target); else throw new IOException("Destination is occupied; backup retained: " + backup); }
                catch (Exception restore) { throw new IOException("Transfer commit failed; original backup: " + backup, new AggregateException(error, restore)); }
            }
            throw;
        }
        if (backedUp)
        {
            try { await delete(backup); }
            catch
            {
                // A backup that cannot be deleted is only reported, and errors from that report
                // are swallowed, so the commit still succeeds.
                try { backupRetained?.Invoke(backup); } catch { }
            }
        }
    }
}
