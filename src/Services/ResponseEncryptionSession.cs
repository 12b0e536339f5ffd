/*
 * Holds a session id, AES key, base URL and expiry time as one immutable record.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using IxmeVel.Windows.Models;

namespace IxmeVel.Windows.Services;

internal sealed record ResponseEncryptionSession(
    string SessionId, byte[] AesKey, string BaseUrl, DateTimeOffset ExpiresAt);
