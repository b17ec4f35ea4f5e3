/*
 * Records that carry a found update's manifest and raw bytes, and download progress.
 */
namespace ZenveTro.Updates
{
    public sealed record FoundClientUpdate(ClientUpdateManifest Manifest, byte[] Json, byte[] Signature);
    public sealed record UpdateDownloadProgress(long ReceivedBytes, long TotalBytes, double SpeedBytesPerSecond, bool Verifying = false);
}
