/*
 * Sends local paths to the Recycle Bin through SHFileOperationW on a dedicated STA background
 * thread. The returned Task finishes when the shell call returns. LocalRecycleBatch builds the
 * list before any thread starts, so its validation errors are thrown synchronously, and an empty
 * list completes at once. User cancellation surfaces as OperationCanceledException, and a nonzero
 * result surfaces as IOException.
 */
using System.Runtime.InteropServices;

namespace ZenveTro;

/// <summary>Moves local files/folders to the Windows Recycle Bin rather than
/// deleting them permanently.</summary>
internal static class LocalRecycleBin
{
    /// <summary>
    /// This is FO_DELETE. FOF_ALLOWUNDO turns the delete into a Recycle Bin move, and
    /// FOF_WANTNUKEWARNING asks before deleting items that cannot be recycled.
    /// </summary>
    private const uint FileDeleteOperation = 0x0003;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_WANTNUKEWARNING = 0x4000;

    /// <summary>
    /// The owner handle is passed as the parent window for shell dialogs; the default of 0 supplies
    /// no window.
    /// </summary>
    internal static Task SendAsync(string[] paths, nint owner = 0)
    {
        var batch = LocalRecycleBatch.Create(paths);
        if (batch.Length == 0)
            return Task.CompletedTask;
        // Running continuations asynchronously keeps the awaiting code from running on this
        // short-lived worker thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            var buffer = IntPtr.Zero;
            try
            {
                // The unmanaged copy must stay alive for the whole native call. The finally block
                // frees it even when the call or marshalling throws.
                buffer = Marshal.StringToHGlobalUni(batch);
                var operation = new ShellFileOperation
                {
                    Owner = owner,
                    Operation = FileDeleteOperation,
                    Sources = buffer,
                    Flags = (ushort)(FOF_ALLOWUNDO | FOF_WANTNUKEWARNING)
                };
                var result = SHFileOperation(ref operation);
                // The abort flag is checked first, so a user cancel is reported as cancellation
                // instead of as an error code.
                if (operation.Aborted)
                    throw new OperationCanceledException(Localization.L.T("휴지통 이동을 취소했습니다."));
                if (result != 0)
                    throw new IOException(
                        Localization.L.F($"Windows 휴지통 작업을 완료하지 못했습니다. (0x{result:X})"));
                completion.SetResult();
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    Marshal.FreeHGlobal(buffer);
            }
        }) { IsBackground = true, Name = "BRIRAVAN local batch Recycle Bin" };
        // The apartment state must be set before Start, because shell file operations and their
        // dialogs expect an STA thread.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }

    /// <summary>
    /// The field order and the Unicode charset mirror SHFILEOPSTRUCTW; reordering the fields would
    /// corrupt the native call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ShellFileOperation
    {
        public nint Owner;
        public uint Operation;
        public nint Sources;
        public nint Destination;
        public ushort Flags;
        /// <summary>
        /// The native field is a 4-byte BOOL, not a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Aborted;
        public nint NameMappings;
        public nint ProgressTitle;
    }

    [DllImport("shell32.dll", EntryPoint = "SHFileOperationW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref ShellFileOperation operation);
}
