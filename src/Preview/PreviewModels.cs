/*
 * Records for a previewed remote file and for a served content response.
 */
namespace ZenveTro.Preview;

internal sealed record PreviewFile(string Name, string RemotePath, long Size);

internal sealed record PreviewContent(byte[] Bytes, int Status, string Mime, string? ContentRange = null);
