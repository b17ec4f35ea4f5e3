/*
 * Tests TransferFailurePolicy. It covers how a transfer exception is classified by direction and
 * by whether writing had started, which kinds stop a batch, whether an error is a local file
 * error, and the free-space arithmetic for replacing a file. FluentFTP's FtpCommandException
 * supplies the reply code and message that the classifier looks at.
 */
using FluentFTP.Exceptions;

namespace ZenveTro.Tests;

public class TransferPolicyTests
{
    [Fact]
    public void Classify_gives_each_kind()
    {
        // An IOException carrying an HResult; the last two rows show it is local capacity on a
        // download but Other on an upload.
        var diskFull = new IOException("disk full", unchecked((int)0x80070070));
        // Reply codes pair with messages. 552, or 553 with a quota message, is remote capacity on
        // upload; 550 with permission text is remote access in either direction; a 452 on a
        // download is Other.
        var cases = new (Exception Error, bool Upload, bool Writing, TransferFailureKind Kind)[]
        {
            (new TransferWriteException(), true, true, TransferFailureKind.RemoteWrite),
            (new TransferWriteException(), false, true, TransferFailureKind.Other),
            (new TransferCapacityException("full", remote: false), false, true, TransferFailureKind.LocalCapacity),
            (new FtpCommandException("552", "Exceeded storage allocation"), true, true, TransferFailureKind.RemoteCapacity),
            (new FtpCommandException("452", "x"), false, true, TransferFailureKind.Other),
            (new FtpCommandException("553", "Disk quota exceeded"), true, true, TransferFailureKind.RemoteCapacity),
            (new FtpCommandException("550", "Permission denied"), false, true, TransferFailureKind.RemoteAccess),
            (new FtpCommandException("550", "Permission denied"), true, true, TransferFailureKind.RemoteAccess),
            // 550/451 on an upload is a write failure only while writing.
            (new FtpCommandException("550", "Cannot create file"), true, true, TransferFailureKind.RemoteWrite),
            (new FtpCommandException("451", "Local error"), true, true, TransferFailureKind.RemoteWrite),
            (new FtpCommandException("550", "No such file"), true, false, TransferFailureKind.Other),
            (new FtpCommandException("550", "No such file"), false, true, TransferFailureKind.Other),
            (new AggregateException(new UnauthorizedAccessException()), true, true, TransferFailureKind.LocalAccess),
            (diskFull, false, true, TransferFailureKind.LocalCapacity),
            (diskFull, true, true, TransferFailureKind.Other),
        };
        // Assert.True with a message names the failing row by its error text and flags.
        foreach (var c in cases)
            Assert.True(c.Kind == TransferFailurePolicy.Classify(c.Error, c.Upload, c.Writing), $"{c.Error.Message} upload={c.Upload} writing={c.Writing}");

        // Exactly three kinds stop a batch, returned in enum order.
        Assert.Equal(new[] { TransferFailureKind.LocalCapacity, TransferFailureKind.RemoteCapacity, TransferFailureKind.RemoteWrite },
            Enum.GetValues<TransferFailureKind>().Where(TransferFailurePolicy.StopsBatch));
    }

    [Fact]
    public void IsLocalFileError_looks_through_the_chain()
    {
        // The inner exception is checked as well: a nested IOException with this HResult counts,
        // and so does a 553 reply. A plain IOException and a 530 login reply do not.
        Assert.True(TransferFailurePolicy.IsLocalFileError(new Exception("x", new IOException("lock", unchecked((int)0x80070020)))));
        Assert.True(TransferFailurePolicy.IsLocalFileError(new FtpCommandException("553", "bad name")));
        Assert.False(TransferFailurePolicy.IsLocalFileError(new FtpCommandException("530", "Login incorrect")));
        Assert.False(TransferFailurePolicy.IsLocalFileError(new IOException("connection reset")));
    }

    [Theory]
    [InlineData(100, 40, 50L, 60, true)]
    [InlineData(100, 40, 60L, 60, false)]
    [InlineData(30, 40, 0L, 0, false)]
    [InlineData(100, -5, 99L, 100, true)]
    [InlineData(100, 0, null, 100, false)]
    [InlineData(100, 0, -1L, 100, false)]
    public void Growth_and_free_space(long incoming, long existing, long? available, long growth, bool insufficient)
    {
        // Growth is incoming minus existing, floored at zero: 100-40=60 and 30-40 gives 0. A
        // negative existing size counts as zero, so 100 and -5 give 100.
        Assert.Equal(growth, TransferFailurePolicy.RequiredGrowth(incoming, existing));
        // Insufficient holds only when a non-negative free space is below the growth: 50<60 and
        // 99<100 are true, while 60<60 is false. Null or -1 is never insufficient.
        Assert.Equal(insufficient, TransferFailurePolicy.Insufficient(available, growth));
    }
}
