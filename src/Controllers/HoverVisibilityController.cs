/*
 * Auto-hides a window while the mouse is away and brings it back when the mouse enters its target
 * area, by polling the cursor on a thread-pool timer. Timer callbacks and public calls share one
 * lock, _stateGate, that guards the state, the delay timestamps and the suspension set. Hidden
 * leads to Visible after the cursor stays inside TargetRect for ShowDelayMs; Visible leads to
 * Hidden after it stays outside EffectiveRect for HideDelayMs. BeginInteraction and EndInteraction
 * add and remove suspension reasons, and polling does nothing while any reason is active. The
 * timer stays idle until SetEnabled(true).
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IxmeVel.Windows.Models;
using IxmeVel.Windows.Native;
using IxmeVel.Windows.Windowing;

namespace IxmeVel.Windows.Controllers;

internal sealed class HoverVisibilityController
{
    private readonly WindowGeometryManager _geometry;
    private readonly FocusPolicyController _focusPolicy;
    private readonly HoverSettings _settings;
    private readonly System.Threading.Timer _timer;
    /// <summary>
    /// Timer callbacks run on pool threads, so every read or write of the fields below goes through
    /// this lock.
    /// </summary>
    private readonly object _stateGate = new();
    /// <summary>
    /// A set, so adding a reason twice counts once and a single EndInteraction for that reason
    /// clears it.
    /// </summary>
    private readonly HashSet<SuspensionReason> _activeSuspensionReasons = [];
    private HoverWindowState _state;
    /// <summary>
    /// When the current hide or show countdown began; null means no countdown is running.
    /// </summary>
    private DateTime? _hideCandidateSince;
    private DateTime? _showCandidateSince;
    private bool _enabled;

    internal bool IsHidden
    {
        get
        {
            lock (_stateGate)
            {
                // Hiding counts as hidden. The transient states exist only inside locked
                // transitions, so locked readers see the final state.
                return _state is HoverWindowState.Hidden or HoverWindowState.Hiding;
            }
        }
    }

    internal HoverVisibilityController(
        WindowGeometryManager geometry,
        FocusPolicyController focusPolicy,
        HoverSettings settings)
    {
        _geometry = geometry;
        _focusPolicy = focusPolicy;
        _settings = settings;
        _state = settings.StartHidden ? HoverWindowState.Hidden : HoverWindowState.Visible;
        // Created stopped; the callback only runs after SetEnabled(true) calls Change.
        _timer = new System.Threading.Timer(
            _ => EvaluateMousePosition(),
            null,
            Timeout.Infinite,
            Timeout.Infinite);
    }

    internal void SetEnabled(bool enabled)
    {
        lock (_stateGate)
        {
            // Disabling shows the window again only if it is currently hidden.
            if (!enabled)
            {
                DisableAndReveal(forceReveal: false);
                return;
            }

            // A repeat enable is a no-op, so the running timer and countdowns are kept.
            if (_enabled)
            {
                return;
            }

            _enabled = true;
            ResetCandidates();
            _geometry.RefreshWindowRegion();
            // Enabling always marks the state Visible, even when the controller was built with
            // StartHidden.
            _state = HoverWindowState.Visible;
            // Evaluates at once, then at least every 10 ms: a PollIntervalMs of 0 or 5 polls every
            // 10 ms.
            _timer.Change(0, Math.Max(_settings.PollIntervalMs, 10));
        }
    }

    internal void RevealAndDisable()
    {
        lock (_stateGate)
        {
            DisableAndReveal(forceReveal: true);
        }
    }

    internal void Stop()
    {
        lock (_stateGate)
        {
            _enabled = false;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        // Dispose runs after the lock is released. The timer is disposed, so the controller cannot
        // be enabled again afterwards.
        _timer.Dispose();
    }

    internal void BeginInteraction(SuspensionReason reason)
    {
        lock (_stateGate)
        {
            _activeSuspensionReasons.Add(reason);
            ResetCandidates();
            // Only Visible becomes Suspended. A Hidden window stays Hidden, but polling still
            // stops while the reason is active.
            if (_state == HoverWindowState.Visible)
            {
                _state = HoverWindowState.Suspended;
            }
        }
    }

    internal void EndInteraction(SuspensionReason reason)
    {
        lock (_stateGate)
        {
            _activeSuspensionReasons.Remove(reason);
            if (_activeSuspensionReasons.Count > 0)
            {
                // Other reasons remain, so the window stays suspended.
                return;
            }

            if (_state == HoverWindowState.Suspended)
            {
                _state = HoverWindowState.Visible;
            }
            ResetCandidates();
        }

        // Evaluates at once, outside the lock, instead of waiting a poll interval. The method
        // takes the lock itself.
        EvaluateMousePosition();
    }

    internal void RefreshWindowRegion()
    {
        lock (_stateGate)
        {
            _geometry.RefreshWindowRegion();
        }
    }

    private void EvaluateMousePosition()
    {
        lock (_stateGate)
        {
            // A failed GetCursorPos skips this tick; the countdowns are kept.
            if (!_enabled || _activeSuspensionReasons.Count > 0 ||
                !NativeMethods.GetCursorPos(out var cursor))
            {
                return;
            }

            switch (_state)
            {
                case HoverWindowState.Hidden:
                    // Showing is tested against TargetRect, where the window appears; hiding below
                    // uses EffectiveRect.
                    if (!_geometry.TargetRect.Contains(cursor))
                    {
                        _showCandidateSince = null;
                        return;
                    }

                    if (_settings.ShowDelayMs <= 0)
                    {
                        ShowWithoutActivation();
                        return;
                    }

                    // The first tick inside only stamps the time. With ShowDelayMs 300 and a 50 ms
                    // poll, the window shows on the first tick at least 300 ms later, if the
                    // cursor never leaves.
                    if (_showCandidateSince is null)
                    {
                        _showCandidateSince = DateTime.UtcNow;
                        return;
                    }

                    if (DateTime.UtcNow - _showCandidateSince.Value >=
                        TimeSpan.FromMilliseconds(_settings.ShowDelayMs))
                    {
                        ShowWithoutActivation();
                    }
                    return;

                case HoverWindowState.Visible:
                    break;

                // Showing, Hiding and Suspended are not evaluated.
                default:
                    return;
            }

            if (_geometry.EffectiveRect.Contains(cursor))
            {
                _hideCandidateSince = null;
                return;
            }

            // There is no shortcut when the delay is zero, so even with HideDelayMs 0 hiding needs
            // two outside ticks.
            if (_hideCandidateSince is null)
            {
                _hideCandidateSince = DateTime.UtcNow;
                return;
            }

            if (DateTime.UtcNow - _hideCandidateSince.Value >=
                TimeSpan.FromMilliseconds(_settings.HideDelayMs))
            {
                Hide();
            }
        }
    }

    /// <summary>
    /// Returns early unless Hidden, so a repeat call does not show the window twice.
    /// </summary>
    private void ShowWithoutActivation()
    {
        if (_state != HoverWindowState.Hidden)
        {
            return;
        }

        _state = HoverWindowState.Showing;
        _focusPolicy.ShowWithoutActivation(_geometry.TargetRect);
        ResetCandidates();
        _state = HoverWindowState.Visible;
    }

    private void Hide()
    {
        if (_state is HoverWindowState.Hidden or HoverWindowState.Hiding)
        {
            return;
        }

        // Runs before the move.
        _geometry.RefreshWindowRegion();
        _state = HoverWindowState.Hiding;
        _focusPolicy.MoveOffscreenWithoutActivation();
        ResetCandidates();
        _state = HoverWindowState.Hidden;
    }

    private void ResetCandidates()
    {
        _hideCandidateSince = null;
        _showCandidateSince = null;
    }

    /// <summary>
    /// Callers hold _stateGate. All suspensions are dropped, so later EndInteraction calls only do
    /// an immediate check.
    /// </summary>
    private void DisableAndReveal(bool forceReveal)
    {
        _enabled = false;
        ResetCandidates();
        _timer.Change(Timeout.Infinite, Timeout.Infinite);
        _activeSuspensionReasons.Clear();
        // With forceReveal the window is shown even when it is already visible.
        if (forceReveal || _state is HoverWindowState.Hidden or HoverWindowState.Hiding)
        {
            _focusPolicy.ShowWithoutActivation(_geometry.TargetRect);
        }

        _state = HoverWindowState.Visible;
    }
}
