/*
 * Decides for each request whether a response is decrypted with a negotiated per-session AES key
 * or with the built-in fallback key, and performs that decryption. ConfigureFromInitConfigAsync
 * reads the init config's security block and, when ECDH is on, runs a P-256 handshake through the
 * caller-supplied sender; the derived AES-256 key is stored in _session together with its base
 * URL. SessionFor hands that session to callers, and DecodeResponse uses it, or the fallback key
 * when passed null. A failed handshake clears the session and blocks non-forced handshakes for ten
 * minutes, and a semaphore lets only one handshake run at a time.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace IxmeVel.Windows.Services;

/// <summary>P-256 会话加密；握手异常时回退固定密钥。</summary>
internal sealed class EcdhResponseSecurity
{
    /// <summary>
    /// Used until the init config supplies a different handshake path.
    /// </summary>
    private const string DefaultHandshakePath = "/security/handshake";
    private static readonly byte[] HkdfInfo = Encoding.UTF8.GetBytes("exam-api-aes-v1");
    /// <summary>
    /// Single-permit lock, so only one handshake runs at a time; the checks made before taking it
    /// are repeated once it is held.
    /// </summary>
    private readonly SemaphoreSlim _handshakeLock = new(1, 1);
    /// <summary>
    /// Null means responses are decoded with the fallback key. The field is read without the lock.
    /// </summary>
    private ResponseEncryptionSession? _session;
    private bool _ecdhEnabled;
    private string _handshakePath = DefaultHandshakePath;
    /// <summary>
    /// MinValue means no cooldown. FallBackToFixed sets it ten minutes ahead, and a successful
    /// handshake resets it.
    /// </summary>
    private DateTimeOffset _fixedFallbackUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// Returns null for the init-config call, the handshake path and the listed prefixes, so those
    /// responses go through the fallback key; for example, "/h5/page" gets null even while a
    /// session exists. A session negotiated for another base URL is also withheld.
    /// </summary>
    public ResponseEncryptionSession? SessionFor(string path, string baseUrl)
    {
        if (path == "/common/getInitConfig" || path == _handshakePath ||
            path.StartsWith("/h5/", StringComparison.Ordinal) ||
            path.StartsWith("/notify/", StringComparison.Ordinal) ||
            path.StartsWith("/outApi/", StringComparison.Ordinal) ||
            path.StartsWith("/view/", StringComparison.Ordinal))
        {
            return null;
        }
        // Read once into a local, so the null check and the returned value refer to the same
        // instance.
        var session = _session;
        return session is null || session.BaseUrl != baseUrl ? null : session;
    }

    public async Task ConfigureFromInitConfigAsync(
        JsonElement root,
        string baseUrl,
        Func<string, string, Task<byte[]>> sendHandshake)
    {
        // A missing security block, or an ecdhEnabled value that is not literally true, disables
        // ECDH and drops any session.
        if (!TryReadCapability(root, out var enabled, out var path) || !enabled)
        {
            _ecdhEnabled = false;
            _session = null;
            return;
        }
        _ecdhEnabled = true;
        _handshakePath = path;
        // Not forced, so an active cooldown skips the handshake.
        await EnsureSessionAsync(baseUrl, sendHandshake, false);
    }

    public async Task<bool> RenewSessionAsync(
        string baseUrl,
        Func<string, string, Task<byte[]>> sendHandshake)
    {
        // Clearing the session first makes EnsureSessionAsync's existing-session checks miss, and
        // force bypasses the cooldown. The result is false when ECDH is disabled or the handshake
        // fails.
        _session = null;
        return await EnsureSessionAsync(baseUrl, sendHandshake, true);
    }

    public void FallBackToFixed()
    {
        _session = null;
        _fixedFallbackUntil = DateTimeOffset.UtcNow.AddMinutes(10);
    }

    /// <summary>
    /// A body that trims to start with { or [ is plain JSON and is returned unchanged. Anything
    /// else must decode as Base64. With a session, the first 16 bytes are the IV: 48 decoded bytes
    /// give a 16-byte IV and 32 bytes of ciphertext.
    /// </summary>
    public byte[] DecodeResponse(byte[] rawData, ResponseEncryptionSession? session)
    {
        var text = Encoding.UTF8.GetString(rawData).Trim();
        if (text.StartsWith('{') || text.StartsWith('[')) return rawData;
        // Unescapes JSON escapes before Base64 decoding.
        if (text.StartsWith('"') && text.EndsWith('"'))
            text = JsonSerializer.Deserialize<string>(text) ?? text.Trim('"');

        var cipher = Convert.FromBase64String(text);
        if (session is null) return DecryptFixed(cipher);
        // At least one byte must follow the IV, so exactly 16 bytes throws.
        if (cipher.Length <= 16) throw new CryptographicException("会话密文长度无效");
        return DecryptAesCbc(cipher[16..], session.AesKey, cipher[..16]);
    }

    /// <summary>
    /// Returns true when a usable session exists or the handshake succeeds. "/business" is only a
    /// path outside the exclusion list, used to ask whether a session matches baseUrl.
    /// </summary>
    private async Task<bool> EnsureSessionAsync(
        string baseUrl,
        Func<string, string, Task<byte[]>> sendHandshake,
        bool force)
    {
        if (!_ecdhEnabled) return false;
        if (!force && _fixedFallbackUntil > DateTimeOffset.UtcNow) return false;
        if (SessionFor("/business", baseUrl) is not null) return true;

        await _handshakeLock.WaitAsync();
        try
        {
            // Another caller may have finished a handshake, or failed into the cooldown, while
            // this one waited.
            if (SessionFor("/business", baseUrl) is not null) return true;
            if (!force && _fixedFallbackUntil > DateTimeOffset.UtcNow) return false;

            // Any exception in this block, including one from sendHandshake or from malformed
            // JSON, turns into fallback plus cooldown instead of reaching the caller.
            try
            {
                using var clientKey = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
                // Sent as Base64 of the 65-byte uncompressed point 0x04‖X‖Y.
                var publicKey = EncodeUncompressedPoint(clientKey.ExportParameters(false).Q);
                using var document = JsonDocument.Parse(
                    await sendHandshake(_handshakePath, Convert.ToBase64String(publicKey)));
                var root = document.RootElement;
                // Expects a body shaped as {"success": true, "data": {...}}.
                if (!root.TryGetProperty("success", out var success) ||
                    success.ValueKind != JsonValueKind.True ||
                    !root.TryGetProperty("data", out var data))
                    throw new CryptographicException("握手失败");

                // GetProperty throws when a field is missing, which the catch below handles.
                var sessionId = data.GetProperty("sessionId").GetString();
                var serverKey = data.GetProperty("serverPublicKey").GetString();
                if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(serverKey))
                    throw new CryptographicException("握手响应缺少密钥参数");

                var serverPoint = DecodeUncompressedPoint(Convert.FromBase64String(serverKey));
                using var serverEcdh = ECDiffieHellman.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = serverPoint,
                });
                // The raw agreement is normalized to 32 bytes before it is fed into HKDF.
                var shared = NormalizeSharedSecret(clientKey.DeriveRawSecretAgreement(serverEcdh.PublicKey));
                // HKDF-SHA256, with the UTF-8 session id as salt and the constant info string,
                // yields a 32-byte AES-256 key.
                var aesKey = HKDF.DeriveKey(
                    HashAlgorithmName.SHA256,
                    shared,
                    32,
                    Encoding.UTF8.GetBytes(sessionId),
                    HkdfInfo);
                var expiresAt = ReadExpiration(data);
                // Stored with baseUrl so that SessionFor withholds it for other base URLs.
                _session = new ResponseEncryptionSession(sessionId, aesKey, baseUrl, expiresAt);
                _fixedFallbackUntil = DateTimeOffset.MinValue;
                return true;
            }
            catch
            {
                FallBackToFixed();
                return false;
            }
        }
        finally
        {
            // Released in finally, so a failure cannot block later handshakes.
            _handshakeLock.Release();
        }
    }

    /// <summary>
    /// Returns false only when data.security is absent or not an object. A handshakePath that is
    /// neither a string nor null makes GetString throw.
    /// </summary>
    private static bool TryReadCapability(JsonElement root, out bool enabled, out string path)
    {
        enabled = false;
        path = DefaultHandshakePath;
        if (!root.TryGetProperty("data", out var data) ||
            !data.TryGetProperty("security", out var security) ||
            security.ValueKind != JsonValueKind.Object)
            return false;
        enabled = security.TryGetProperty("ecdhEnabled", out var flag) &&
            flag.ValueKind == JsonValueKind.True;
        if (security.TryGetProperty("handshakePath", out var pathValue) &&
            !string.IsNullOrWhiteSpace(pathValue.GetString()))
        {
            path = pathValue.GetString()!;
        }
        return true;
    }

    /// <summary>
    /// expireAt is read as absolute Unix milliseconds. Otherwise ttlSeconds counts from now with a
    /// 60-second floor (30 becomes 60). With neither, the session lasts two hours.
    /// </summary>
    private static DateTimeOffset ReadExpiration(JsonElement data)
    {
        if (data.TryGetProperty("expireAt", out var expireAt) &&
            TryReadInt64(expireAt, out var milliseconds))
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
        }
        if (data.TryGetProperty("ttlSeconds", out var ttl) &&
            TryReadInt64(ttl, out var seconds))
        {
            return DateTimeOffset.UtcNow.AddSeconds(Math.Max(seconds, 60));
        }
        return DateTimeOffset.UtcNow.AddHours(2);
    }

    /// <summary>
    /// Accepts JSON numbers or numeric strings; a fractional number fails TryGetInt64.
    /// </summary>
    private static bool TryReadInt64(JsonElement value, out long result)
    {
        if (value.ValueKind == JsonValueKind.Number) return value.TryGetInt64(out result);
        if (value.ValueKind == JsonValueKind.String) return long.TryParse(value.GetString(), out result);
        result = 0;
        return false;
    }

    /// <summary>
    /// Produces 65 bytes: the 0x04 prefix followed by X and Y, each padded to 32 bytes.
    /// </summary>
    private static byte[] EncodeUncompressedPoint(ECPoint point)
    {
        var x = PadCoordinate(point.X!);
        var y = PadCoordinate(point.Y!);
        return [4, .. x, .. y];
    }

    /// <summary>
    /// Only the uncompressed form is accepted, so a 33-byte compressed key throws.
    /// </summary>
    private static ECPoint DecodeUncompressedPoint(byte[] encoded)
    {
        if (encoded.Length != 65 || encoded[0] != 4)
            throw new CryptographicException("服务端 P-256 公钥格式无效");
        return new ECPoint { X = encoded[1..33], Y = encoded[33..65] };
    }

    /// <summary>
    /// Left-padding keeps the big-endian value: a 31-byte coordinate is copied to offset 1 behind
    /// one zero byte.
    /// </summary>
    private static byte[] PadCoordinate(byte[] value)
    {
        if (value is null || value.Length > 32)
            throw new CryptographicException("P-256 坐标无效");
        if (value.Length == 32) return value;
        var padded = new byte[32];
        value.CopyTo(padded, 32 - value.Length);
        return padded;
    }

    /// <summary>
    /// A longer secret keeps its last 32 bytes, the low-order end of the big-endian value, and a
    /// shorter one is left-padded with zeros.
    /// </summary>
    private static byte[] NormalizeSharedSecret(byte[] value)
    {
        if (value.Length == 32) return value;
        if (value.Length > 32) return value[^32..];
        var normalized = new byte[32];
        value.CopyTo(normalized, 32 - value.Length);
        return normalized;
    }

    /// <summary>
    /// Key and IV are 16 bytes each, so this is AES-128-CBC over the whole decoded buffer.
    /// </summary>
    private static byte[] DecryptFixed(byte[] encrypted)
    {
        var keySource = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER!");
        var ivSource = Encoding.ASCII.GetBytes("IV_PLACEHOLDER!!");
        return DecryptAesCbc(encrypted, Deobfuscate(keySource), Deobfuscate(ivSource));
    }

    /// <summary>
    /// TransformFinalBlock removes the PKCS7 padding and throws CryptographicException for bad
    /// padding or a length that is not a multiple of 16.
    /// </summary>
    private static byte[] DecryptAesCbc(byte[] encrypted, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var decryptor = aes.CreateDecryptor();
        return decryptor.TransformFinalBlock(encrypted, 0, encrypted.Length);
    }

    /// <summary>
    /// XORs each byte with the same constant and is applied to both key and IV.
    /// </summary>
    private static byte[] Deobfuscate(byte[] source)
        => source.Select(value => (byte)(value ^ 0x5A)).ToArray();
}
