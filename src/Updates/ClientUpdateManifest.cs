using ZenveTro.Localization;

namespace ZenveTro.Updates;

/// <summary>서명된 업데이트 정보(manifest.json). 패키지 위치는 manifest 주소 기준 상대 경로나 http(s) 주소.</summary>
public sealed class ClientUpdateManifest
{
    public string Version { get; init; } = string.Empty;
    public string[] NotesKo { get; init; } = [];
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
    public string PackageUrl { get; init; } = string.Empty;

    /// <summary>버전, 크기, SHA-256(64자리 16진수), 패키지 위치 중 하나라도 쓸 수 없으면 거부한다.</summary>
    public void Validate()
    {
        if (!System.Version.TryParse(Version, out _))
            throw new InvalidDataException(L.T("업데이트 버전 정보가 올바르지 않습니다."));
        if (Size <= 0)
            throw new InvalidDataException(L.T("업데이트 파일 크기 정보가 올바르지 않습니다."));
        if (Sha256.Length != 64 || !Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException(L.T("업데이트 파일 SHA256 정보가 올바르지 않습니다."));
        if (!Uri.TryCreate(PackageUrl, UriKind.RelativeOrAbsolute, out var url) || PackageUrl.Length == 0
            || url.IsAbsoluteUri && url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp)
            throw new InvalidDataException(L.T("업데이트 패키지 위치가 올바르지 않습니다."));
    }
}
