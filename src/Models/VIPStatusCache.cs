/*
 * Cached VIP state holding the server's time, the local fetch time and the user's VIP entries.
 */
using System.Text.Json.Serialization;

namespace IxmeVel.Windows.Models;

public sealed class VipStatusCache
{
    public long ServerCurrentTime { get; set; }
    public long LocalFetchedAt { get; set; }
    public List<UserVip> UserVipList { get; set; } = new();
}
