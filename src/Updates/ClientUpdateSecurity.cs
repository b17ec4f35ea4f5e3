/*
 * Verifies an update release before it is used. VerifyManifest first bounds the input sizes, then
 * VerifySshSignature checks an OpenSSH SSHSIG armored signature against the built-in Ed25519 key,
 * and only then is the JSON deserialized and validated. VerifySshSignature parses both the key and
 * the signature with SshReader, rebuilds the signed SSHSIG data with WriteSshString, and checks it
 * with BouncyCastle's Ed25519Signer. VerifyZipAsync later checks a downloaded archive's length and
 * SHA-256 against the manifest. Any mismatch throws, so a caller gets a result only when every
 * check passes.
 */
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace ZenveTro.Updates;

/// <summary>업데이트 공개키와 서명/파일 무결성을 검증합니다.</summary>
public static class ClientUpdateSecurity
{
    private static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("SSHSIG");

    /// <summary>OpenSSH Ed25519 공개키와 SSHSIG 서명을 검증하고 manifest를 파싱합니다.</summary>
    public static ClientUpdateManifest VerifyManifest(byte[] manifestBytes, byte[] armoredSignature)
    {
        if (manifestBytes.Length < 20 || manifestBytes.Length > 128 * 1024
            || armoredSignature.Length < 100 || armoredSignature.Length > 32 * 1024)
            throw new InvalidDataException(ZenveTro.Localization.L.T("업데이트 서명 또는 정보 파일 크기가 올바르지 않습니다."));

        // The signature is checked on the raw bytes before deserializing, so JSON that fails
        // verification is never parsed.
        VerifySshSignature(manifestBytes, armoredSignature);
        var manifest = System.Text.Json.JsonSerializer.Deserialize<ClientUpdateManifest>(manifestBytes)
            ?? throw new InvalidDataException(ZenveTro.Localization.L.T("업데이트 정보가 비어 있습니다."));
        manifest.Validate();
        return manifest;
    }

    private static void VerifySshSignature(byte[] message, byte[] armor)
    {
        if (string.IsNullOrWhiteSpace(UpdateReleaseKey.PublicKey))
            throw new InvalidOperationException(ZenveTro.Localization.L.T("BRIRAVAN 업데이트 공개키가 등록되지 않았습니다. 공개키 설정 후 다시 빌드해야 합니다."));
        // A null separator array splits on any whitespace, so an OpenSSH key line such as "type
        // base64 comment" yields the type first and the base64 blob second, and any trailing
        // comment is ignored.
        var keyParts = UpdateReleaseKey.PublicKey.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (keyParts.Length < 2 || keyParts[0] != "ssh-ed25519")
            throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("기존 Ed25519 공개키 형식이 올바르지 않습니다."));
        var publicBlob = Convert.FromBase64String(keyParts[1]);
        // The decoded blob must contain exactly a type string and a 32-byte key, with no trailing
        // bytes.
        using (var blob = new SshReader(publicBlob))
            if (blob.GetString() != "ssh-ed25519" || blob.GetBytes().Length != 32 || !blob.AtEnd)
                throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("공개키 구성에 오류가 있습니다."));

        var text = System.Text.Encoding.ASCII.GetString(armor).Trim();
        if (!text.StartsWith("-----BEGIN SSH SIGNATURE-----", StringComparison.Ordinal)
            || !text.EndsWith("-----END SSH SIGNATURE-----", StringComparison.Ordinal))
            throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("OpenSSH 서명 형식이 아닙니다."));
        // The range drops both armor markers, and the line breaks in the remaining base64 are
        // removed before decoding.
        var body = text["-----BEGIN SSH SIGNATURE-----".Length..^"-----END SSH SIGNATURE-----".Length];
        using var reader = new SshReader(Convert.FromBase64String(new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray())));
        reader.ExpectMagic();
        if (reader.GetUInt32() != 1) throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("지원하지 않는 SSH 서명 버전입니다."));
        var embeddedKey = reader.GetBytes();
        var ns = reader.GetString();
        var reserved = reader.GetBytes();
        var hash = reader.GetString();
        var signatureBlob = reader.GetBytes();
        // The signer's embedded key must match the configured key byte for byte, the namespace
        // must be "file", and no trailing data may follow the signature blob.
        if (!reader.AtEnd || !embeddedKey.AsSpan().SequenceEqual(publicBlob) || ns != "file"
            || reserved.Length != 0 || (hash != "sha512" && hash != "sha256"))
            throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("BRIRAVAN 업데이트 서명자 또는 범위가 일치하지 않습니다."));
        // The message is hashed with the algorithm the signature names, because the signature
        // covers this digest rather than the message itself.
        var messageHash = hash == "sha512" ? System.Security.Cryptography.SHA512.HashData(message) : System.Security.Cryptography.SHA256.HashData(message);
        // This rebuilds the signed data: the raw magic bytes, then the namespace, reserved field,
        // hash name and digest, each as a length-prefixed SSH string. The order must match what
        // the signer wrote, or verification fails.
        using var signed = new MemoryStream();
        signed.Write(Magic);
        WriteSshString(signed, System.Text.Encoding.UTF8.GetBytes(ns));
        WriteSshString(signed, reserved);
        WriteSshString(signed, System.Text.Encoding.ASCII.GetBytes(hash));
        WriteSshString(signed, messageHash);
        using var signature = new SshReader(signatureBlob);
        if (signature.GetString() != "ssh-ed25519") throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("Ed25519 서명 형식이 아닙니다."));
        var raw = signature.GetBytes();
        if (!signature.AtEnd || raw.Length != 64) throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("Ed25519 서명 길이가 잘못되었습니다."));
        // The public blob, already validated above, is read again to skip its type string and
        // extract the 32 raw key bytes.
        using var key = new SshReader(publicBlob);
        key.GetString();
        var publicKey = key.GetBytes();
        var verifier = new Ed25519Signer();
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        var bytes = signed.ToArray();
        verifier.BlockUpdate(bytes, 0, bytes.Length);
        if (!verifier.VerifySignature(raw)) throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("업데이트 파일의 전자서명이 유효하지 않습니다."));
    }

    /// <summary>다운로드된 ZIP 크기와 SHA-256을 검증합니다.</summary>
    public static async Task VerifyZipAsync(string zipPath, ClientUpdateManifest info, CancellationToken token = default)
    {
        var file = new FileInfo(zipPath);
        // The length is compared before hashing, so a file that cannot match is never read.
        if (!file.Exists || file.Length != info.Size) throw new InvalidDataException(ZenveTro.Localization.L.T("업데이트 파일 크기가 서버 정보와 다릅니다."));
        await using var stream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, useAsync: true);
        var actualHash = await System.Security.Cryptography.SHA256.HashDataAsync(stream, token);
        // FixedTimeEquals returns false when the lengths differ. Convert.FromHexString throws if
        // the manifest hash has an odd length or contains non-hex characters.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            actualHash,
            Convert.FromHexString(info.Sha256)))
            throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("업데이트 ZIP의 SHA256 검증에 실패했습니다."));
    }

    private static void WriteSshString(Stream target, byte[] value)
    {
        // SSH 문자열은 4바이트 빅엔디언 길이 뒤에 바이트 본문을 씁니다.
        Span<byte> length = stackalloc byte[4];
        // For example, a 6-byte value is written as 00 00 00 06 followed by its six bytes.
        System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, (uint)value.Length);
        target.Write(length);
        target.Write(value);
    }

    /// <summary>SSH 패킷을 경계 검사하며 읽는 읽기 전용 리더입니다.</summary>
    private sealed class SshReader(byte[] bytes) : IDisposable
    {
        private readonly MemoryStream stream = new(bytes, false);
        public bool AtEnd => stream.Position == stream.Length;
        public void ExpectMagic()
        {
            Span<byte> magic = stackalloc byte[6];
            // A short read or different bytes at the start of the decoded signature means the data
            // is not an SSHSIG blob.
            if (stream.Read(magic) != 6 || !magic.SequenceEqual(ClientUpdateSecurity.Magic))
                throw new System.Security.Cryptography.CryptographicException(ZenveTro.Localization.L.T("SSHSIG 헤더가 손상되었습니다."));
        }
        public uint GetUInt32()
        {
            Span<byte> value = stackalloc byte[4];
            // A truncated buffer raises EndOfStreamException instead of returning a partial value.
            if (stream.Read(value) != 4) throw new EndOfStreamException();
            return System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(value);
        }
        public byte[] GetBytes()
        {
            var size = GetUInt32();
            // Both limits reject a corrupt length prefix before any allocation happens. The
            // remaining-length check also keeps the int cast below within range.
            if (size > 64 * 1024 || size > stream.Length - stream.Position)
                throw new InvalidDataException(ZenveTro.Localization.L.T("손상된 SSH 문자열입니다."));
            var value = new byte[(int)size];
            stream.ReadExactly(value);
            return value;
        }
        public string GetString() => System.Text.Encoding.UTF8.GetString(GetBytes());
        public void Dispose() => stream.Dispose();
    }
}
