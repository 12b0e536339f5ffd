/*
 * Timing and window options for hover behavior. Default gives 25 ms polling, no show delay, a 50
 * ms hide delay, an exit tolerance of 6, no topmost window and no hidden start.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using IxmeVel.Windows.Services;

namespace IxmeVel.Windows.Models;

public sealed record HoverSettings(int PollIntervalMs, int ShowDelayMs, int HideDelayMs, int ExitTolerance, bool AlwaysOnTop, bool StartHidden)
{
    public static HoverSettings Default { get; } = new(25, 0, 50, 6, false, false);
}
