using FluentFTP.Exceptions;

namespace ZenveTro.Tests;

public class TransferPolicyTests
{
    [Fact]
    public void Classify_walks_inner_exceptions()
    {
        var error = new InvalidOperationException("outer", new TransferCapacityException("full", remote: true));
        Assert.Equal(TransferFailureKind.RemoteCapacity, TransferFailurePolicy.Classify(error, upload: true));
    }
}
