/*
 * Sorts transfer exceptions into failure kinds by walking the exception and its InnerException
 * chain, and decides whether a kind should halt the batch. On each link it checks the custom
 * capacity and write exceptions, FTP reply codes and message text, and IO error codes; the first
 * link that matches decides the kind. Two helpers work out how many bytes a transfer adds over an
 * existing file and whether a known free-space figure is too small for that.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Authentication;
using FluentFTP.Exceptions;
using Renci.SshNet.Common;

namespace ZenveTro;

internal enum TransferFailureKind { Other, LocalAccess, LocalCapacity, RemoteAccess, RemoteCapacity, RemoteWrite }

internal sealed class TransferCapacityException : IOException
{
    public TransferCapacityException(string message, bool remote) : base(message)
    {
        Remote = remote;
    }

    public bool Remote { get; }
}

internal sealed class TransferWriteException : IOException
{
    public TransferWriteException() : base("서버 쓰기 완료를 확인하지 못했습니다.") { }
}

internal static class TransferFailurePolicy
{
    public static TransferFailureKind Classify(Exception error, bool upload, bool writing = true)
    {
        // An FtpCommandException that matches none of its rules falls through to its inner
        // exception, as does a link of any other type that matches nothing.
        for (var current = error; current != null; current = current.InnerException)
        {
            // A write exception counts only for uploads; on a download the walk moves on to the
            // inner exception.
            if (upload && current is TransferWriteException)
                return TransferFailureKind.RemoteWrite;
            if (current is TransferCapacityException capacity)
                return capacity.Remote ? TransferFailureKind.RemoteCapacity : TransferFailureKind.LocalCapacity;
            if (current is FtpCommandException command)
            {
                var code = command.CompletionCode;
                if (upload && code is "452" or "552")
                    return TransferFailureKind.RemoteCapacity;
                var message = command.Message.ToLowerInvariant();
                if (upload && (message.Contains("no space left on device") || message.Contains("disk quota exceeded") ||
                               message.Contains("quota exceeded") || message.Contains("insufficient storage")))
                    return TransferFailureKind.RemoteCapacity;
                // Access wording is tested before the generic write rule, so a 550 reply that
                // mentions permission becomes RemoteAccess, even on a download.
                if (code == "550" && (message.Contains("permission denied") || message.Contains("access denied") || message.Contains("not permitted")))
                    return TransferFailureKind.RemoteAccess;
                if (upload && writing && code is "550" or "451" &&
                    !message.Contains("permission denied") && !message.Contains("access denied") && !message.Contains("not permitted"))
                    return TransferFailureKind.RemoteWrite;
            }
            else if (current is UnauthorizedAccessException)
                return TransferFailureKind.LocalAccess;
            else if (!upload && current is IOException && (current.HResult & 0xffff) is 39 or 112)
                return TransferFailureKind.LocalCapacity;
        }
        return TransferFailureKind.Other;
    }

    public static bool StopsBatch(TransferFailureKind kind) =>
        kind is TransferFailureKind.RemoteCapacity or TransferFailureKind.LocalCapacity or TransferFailureKind.RemoteWrite;

    public static bool IsLocalFileError(Exception error)
    {
        for (var current = error; current != null; current = current.InnerException)
        {
            if (current is TransferWriteException) return true;
            if (current is TransferCapacityException or UnauthorizedAccessException or FileNotFoundException or DirectoryNotFoundException)
                return true;
            if (current is IOException io)
                switch (io.HResult & 0xffff)
                {
                    // For IO exceptions the low 16 bits of HResult hold the Win32 error code, and
                    // every code listed here counts as a local file error.
                    case 2 or 3 or 5 or 32 or 33 or 39 or 112:
                        return true;
                }
            if (current is FtpCommandException command &&
                command.CompletionCode is "452" or "552" or "550" or "553" or "451")
                return true;
        }
        return false;
    }

    public static long RequiredGrowth(long incoming, long existing)
    {
        // A negative existing size is floored at 0. For example, incoming 100 with existing 30
        // gives 70, existing -1 gives 100, and existing 150 gives 0.
        return Math.Max(0, incoming - Math.Max(0, existing));
    }

    public static bool Insufficient(long? available, long growth)
    {
        // An unknown (null) or negative free-space figure never counts as insufficient. With
        // available 50, a growth of 70 is insufficient but a growth of 50 is not.
        return available.HasValue && available.Value >= 0 && growth > available.Value;
    }
}
