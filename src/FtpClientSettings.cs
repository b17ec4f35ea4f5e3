using System.Text;
using FluentFTP;
using ZenveTro.Localization;

namespace ZenveTro;

internal static class FtpPathPolicy
{
    /// <summary>제어 채널에 보낼 수 없는 문자(CR, LF, NUL)가 든 경로는 ArgumentException으로 막는다.</summary>
    public static string Checked(string path)
    {
        if (path.IndexOfAny(['\r', '\n', '\0']) >= 0)
            throw new ArgumentException(L.T("서버 경로에 사용할 수 없는 문자가 있습니다."), nameof(path));
        return path;
    }
}

internal static class FtpClientSettings
{
    /// <summary>모든 FTP 연결이 함께 쓰는 설정.</summary>
    public static void Apply(AsyncFtpClient client)
    {
        client.Encoding = Encoding.UTF8;
        client.Config.ConnectTimeout = 15000;
        client.Config.ReadTimeout = 30000;
        client.Config.DataConnectionConnectTimeout = 15000;
        client.Config.DataConnectionReadTimeout = 30000;
        client.Config.DataConnectionType = FtpDataConnectionType.AutoPassive;
        client.Config.RetryAttempts = 1;
    }
}

internal static class FtpTransferOutcome
{
    public static void RequireNonFailure(FtpStatus status)
    {
        if (status == FtpStatus.Failed) throw new IOException(L.T("서버 전송이 실패했습니다."));
    }
}

internal static class FtpErrorText
{
    /// <summary>서버 응답이 권한 거부나 보호된 경로 거부인지 본다.</summary>
    public static bool ContainsProtectedPathMessage(string message)
    {
        var text = message.ToLowerInvariant();
        return text.Contains("permission denied") || text.Contains("access denied") || text.Contains("not permitted") ||
               text.Contains("protected") || text.Contains("forbidden");
    }
}
