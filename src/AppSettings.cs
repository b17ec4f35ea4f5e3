using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenveTro;

/// <summary>사용자 설정. 사용자 애플리케이션 데이터 폴더의 JSON 파일 하나에 보관한다.</summary>
public sealed class AppConfig
{
    public bool AutoCloseTransferWindow { get; set; }
    public bool AutoCloseRemoteCopyWindow { get; set; }
    public bool AutoCloseTrashOperationWindow { get; set; }
    public bool NewFileNotificationEnabled { get; set; } = true;
    public bool AutoLogin { get; set; }
    public bool ShowMessageLog { get; set; } = true;
    public bool ShowStatus { get; set; } = true;
    public bool RunOnWindowsStartup { get; set; }
    public string DisplayLanguage { get; set; } = "ko";
    public string ServerHost { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    /// <summary>Windows 사용자 보호(DPAPI)로 암호화한 비밀번호(Base64).</summary>
    public string ProtectedPassword { get; set; } = string.Empty;
    public List<string> DismissedNewFileEvents { get; set; } = [];
    /// <summary>업데이트 매니페스트 주소. 비어 있으면 자동 확인을 하지 않는다.</summary>
    public string UpdateFeedUrl { get; set; } = string.Empty;

    public string GetPassword()
    {
        if (string.IsNullOrEmpty(ProtectedPassword)) return string.Empty;
        try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(ProtectedPassword), null, DataProtectionScope.CurrentUser)); }
        catch (Exception ex) when (ex is CryptographicException or FormatException or PlatformNotSupportedException) { return string.Empty; }
    }

    public void SetPassword(string password) =>
        ProtectedPassword = string.IsNullOrEmpty(password) ? string.Empty
            : Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
}

public static class AppSettings
{
    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZenveTro");

    public static string FilePath => Path.Combine(Folder, "settings.json");

    public static AppConfig Config { get; private set; } = Load();

    /// <summary>파일이 없거나 깨졌으면 기본값을 돌려준다.</summary>
    internal static AppConfig Load()
    {
        try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(FilePath)) ?? new AppConfig(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return new AppConfig(); }
    }

    public static void SaveConfig()
    {
        Directory.CreateDirectory(Folder);
        var temp = FilePath + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(Config, Options));
        File.Move(temp, FilePath, true);
    }
}
