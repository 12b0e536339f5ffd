using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace IxmeVel.Windows.Services;

/// <summary>
/// Identity the client reports for itself to the service.
/// </summary>
public sealed record ApiPlatform(string Name, string ChannelId, string Channel)
{
    public static ApiPlatform Windows { get; } = new("Windows", "8", "Windows");
}

/// <summary>
/// Flags let callers tell an unauthorized response and a membership refusal apart from other
/// failures without parsing the message.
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
