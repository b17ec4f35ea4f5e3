namespace ZenveTro;

/// <summary>설정 파일 옆의 진단 로그(log.txt). 비밀번호는 Redact로 가린 뒤에 넘겨야 한다.</summary>
public sealed class DiagnosticLog
{
    private static readonly object gate = new();

    public string FilePath { get; } = Path.Combine(AppSettings.Folder, "log.txt");

    /// <summary>한 줄을 덧붙인다. 파일에 쓸 수 없으면 그 줄은 버린다(화면 로그는 그대로 남는다).
    /// 5 MB를 넘으면 log.old.txt로 넘기고 새로 시작한다.</summary>
    public void Append(string line)
    {
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(AppSettings.Folder);
                if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 5 * 1024 * 1024)
                    File.Move(FilePath, Path.Combine(AppSettings.Folder, "log.old.txt"), true);
                File.AppendAllText(FilePath, line + Environment.NewLine);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>text 안에 나오는 비밀번호를 모두 가린다. 비밀번호가 비어 있으면 그대로 둔다.</summary>
    public static string Redact(string text, string? password) =>
        string.IsNullOrEmpty(password) ? text : text.Replace(password, "********", StringComparison.Ordinal);
}
