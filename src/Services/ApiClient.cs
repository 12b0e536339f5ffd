/*
 * Sends JSON POST requests to the service and turns each reply into a typed result or an
 * ApiException. PostAsync enters PostAsyncCore, which asks EcdhResponseSecurity for a session for
 * the path, builds the request in CreateRequest, decodes the reply body with that session, then
 * checks the error code, HTTP status and success flag before deserializing the data member. When a
 * reply cannot be decoded or carries the session-expired code, RetryAfterExpiredSession renews the
 * session through a handshake sent by SendHandshakeAsync and repeats the call once. The token,
 * device id and base URL come from the shared SessionStore, whose login an unauthorized reply can
 * clear.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text;
using System.Reflection;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Services;

/// <summary>
/// Values sent in the platform and channel headers of every request; Windows is the one the client
/// uses when none is given.
/// </summary>
public sealed record ApiPlatform(string Name, string ChannelId, string Channel)
{
    public static ApiPlatform Windows { get; } = new("Windows", "8", "Windows");
}

/// <summary>
/// Two flags let callers tell a lost login and a missing membership apart from other failures
/// without matching on message text.
/// </summary>
public sealed class ApiException : Exception
{
    public ApiException(string message, bool isUnauthorized = false, bool isMembershipDenied = false)
        : base(message)
    {
        IsUnauthorized = isUnauthorized;
        IsMembershipDenied = isMembershipDenied;
    }

    public bool IsUnauthorized { get; }
    public bool IsMembershipDenied { get; }
}

public sealed class ApiClient
{
    /// <summary>
    /// Error codes the service answers with: no valid login, no membership for the content, and an
    /// ecdh session it no longer knows.
    /// </summary>
    public const string UnauthorizedCode = "401";
    public const string MembershipDeniedCode = "403";
    public const string SessionExpiredCode = "419";

    private static readonly string AppVersion = typeof(ApiClient).Assembly.GetName().Version?.ToString(3)
                                                ?? throw new InvalidOperationException("Application version is not available");
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };
    private readonly SessionStore _sessionStore;
    private readonly ApiPlatform _platform;
    private readonly JsonSerializerOptions _jsonOptions;
    private readonly EcdhResponseSecurity _responseSecurity = new();

    public ApiClient(SessionStore sessionStore, ApiPlatform? platform = null)
    {
        _sessionStore = sessionStore;
        _platform = platform ?? ApiPlatform.Windows;
        // Used both for request bodies and for reading the data member: camelCase names go out,
        // names match in any case coming back, and numbers quoted as strings still read as
        // numbers.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowReadingFromString
        };
        _jsonOptions.Converters.Add(new FlexibleStringConverter());
    }

    /// <summary>
    /// requiresToken decides whether the login token header is sent;
    /// invalidateSessionOnUnauthorized decides whether an unauthorized reply also clears the stored
    /// login. The first attempt always allows one retry.
    /// </summary>
    public Task<T> PostAsync<T>(string path, object body, string examBankId, bool requiresToken = true,
        bool invalidateSessionOnUnauthorized = true)
    {
        return PostAsyncCore<T>(path, body, examBankId, requiresToken, invalidateSessionOnUnauthorized, true);
    }

    private async Task<T> PostAsyncCore<T>(string path, object body, string examBankId, bool requiresToken,
        bool invalidateSessionOnUnauthorized, bool allowRetry)
    {
        var session = _responseSecurity.SessionFor(path, _sessionStore.ApiBaseUrl);
        using var request = CreateRequest(path, body, examBankId, requiresToken, session);
        using var response = await _httpClient.SendAsync(request);
        // Read as bytes because only DecodeResponse knows how to open the body; this happens for
        // error statuses too.
        var raw = await response.Content.ReadAsByteArrayAsync();
        byte[] decoded;
        try
        {
            decoded = _responseSecurity.DecodeResponse(raw, session);
        }
        catch (Exception error) when (error is CryptographicException or FormatException or JsonException)
        {
            // A body the ecdh session cannot open means the server dropped that session.
            if (session is not null && allowRetry)
                return await RetryAfterExpiredSession<T>(path, body, examBankId, requiresToken, invalidateSessionOnUnauthorized);
            // Without a session, or on the repeated call, the failure surfaces: a success status
            // gets a cannot-parse message, any other status reports its number.
            throw new ApiException(response.IsSuccessStatusCode ? "服务器响应无法解析" : $"请求失败（HTTP {(int)response.StatusCode}）");
        }

        using var document = JsonDocument.Parse(decoded);
        var root = document.RootElement;
        var code = ReadErrorCode(root);
        var message = root.TryGetProperty("message", out var messageValue) && messageValue.ValueKind == JsonValueKind.String
            ? messageValue.GetString()
            : null;
        // Checked first, so an unauthorized reply wins over the other codes and the success flag;
        // the body code or HTTP 401 alone is enough.
        if (code == UnauthorizedCode || response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            if (invalidateSessionOnUnauthorized) _sessionStore.ClearLogin();
            throw new ApiException(message ?? "登录已失效，请重新登录", isUnauthorized: true);
        }
        if (code == MembershipDeniedCode)
            throw new ApiException(message ?? "该内容需要会员", isMembershipDenied: true);
        // Only a first, session-backed attempt is repeated; a second 419 falls through to the
        // success check and becomes a plain failure.
        if (code == SessionExpiredCode && session is not null && allowRetry)
            return await RetryAfterExpiredSession<T>(path, body, examBankId, requiresToken, invalidateSessionOnUnauthorized);
        // success must be the JSON literal true; a missing member, false or the string "true" all
        // fail, and the message falls back to the code, or the HTTP status when no code was found.
        if (!root.TryGetProperty("success", out var success) || success.ValueKind != JsonValueKind.True)
            throw new ApiException(message ?? $"请求失败（{code ?? ((int)response.StatusCode).ToString()}）");

        // The init-config reply is handed to the ecdh layer, together with a way to send
        // handshakes, before its data is returned.
        if (path == "/common/getInitConfig")
        {
            await _responseSecurity.ConfigureFromInitConfigAsync(root, _sessionStore.ApiBaseUrl,
                (handshakePath, publicKey) => SendHandshakeAsync(handshakePath, publicKey, examBankId));
        }
        // A reply without data returns default(T), which is null for reference types.
        return root.TryGetProperty("data", out var data) ? data.Deserialize<T>(_jsonOptions)! : default!;
    }

    private async Task<T> RetryAfterExpiredSession<T>(string path, object body, string examBankId,
        bool requiresToken, bool invalidateSessionOnUnauthorized)
    {
        // The repeat passes allowRetry false, so a session that still fails cannot loop.
        await _responseSecurity.RenewSessionAsync(
            _sessionStore.ApiBaseUrl,
            (handshakePath, publicKey) => SendHandshakeAsync(handshakePath, publicKey, examBankId));
        return await PostAsyncCore<T>(path, body, examBankId, requiresToken, invalidateSessionOnUnauthorized, false);
    }

    private HttpRequestMessage CreateRequest(string path, object body, string examBankId, bool requiresToken,
        ResponseEncryptionSession? encryptionSession)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, _sessionStore.ApiBaseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, _jsonOptions), Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

        request.Headers.Add("X-Request-Id", Guid.NewGuid().ToString());
        request.Headers.Add("X-Platform", _platform.Name);
        request.Headers.Add("X-Channel-Id", _platform.ChannelId);
        request.Headers.Add("X-Channel", _platform.Channel);
        request.Headers.Add("X-ExamBankId", examBankId);
        request.Headers.Add("X-Type", "2");
        request.Headers.Add("X-MAC", _sessionStore.Data.DeviceId);
        request.Headers.Add("X-Version", AppVersion);
        request.Headers.Add("X-Encrypt-Mode", encryptionSession is null ? "fixed" : "ecdh");
        if (encryptionSession is not null)
            request.Headers.Add("X-Session-Id", encryptionSession.SessionId);
        // A blank or whitespace token is left out even when one is required.
        if (requiresToken && !string.IsNullOrWhiteSpace(_sessionStore.Data.Token))
            request.Headers.Add("X-EM-Token", _sessionStore.Data.Token);

        return request;
    }

    /// <summary>
    /// Posts the client public key and returns the raw reply undecoded. It sends no token and no
    /// session id, and removes the encrypt-mode header CreateRequest adds, so the handshake carries
    /// no mode.
    /// </summary>
    private async Task<byte[]> SendHandshakeAsync(string path, string clientPublicKey, string examBankId)
    {
        using var request = CreateRequest(path, new { publicKey = clientPublicKey }, examBankId,
            requiresToken: false, encryptionSession: null);
        request.Headers.Remove("X-Encrypt-Mode");
        using var response = await _httpClient.SendAsync(request);
        var bytes = await response.Content.ReadAsByteArrayAsync();
        if (!response.IsSuccessStatusCode)
            throw new ApiException($"加密握手失败（HTTP {(int)response.StatusCode}）", false, false);
        return bytes;
    }

    /// <summary>
    /// The first of errCode, errorCode and code that is present decides, even when its value is
    /// neither string nor number: {"errCode": null, "code": 401} gives null. Numbers keep their raw
    /// text, so 401 becomes "401" and matches the constants, while 401.0 would not.
    /// </summary>
    private static string? ReadErrorCode(JsonElement root)
    {
        foreach (var name in new[] { "errCode", "errorCode", "code" })
        {
            if (!root.TryGetProperty(name, out var value)) continue;
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number => value.GetRawText(),
                _ => null
            };
        }
        return null;
    }
}
