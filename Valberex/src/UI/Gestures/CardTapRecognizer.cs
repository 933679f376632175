/*
 * Decides whether a single-pointer press on a card counts as a tap. Begin starts tracking one
 * pointer. Move keeps the farthest distance from the start point and drops the candidate once that
 * distance passes the slop. Release checks the pointer, movement, target, validity and duration,
 * then clears tracking and returns whether the tap held. Cancel records only the first failure
 * reason in LastResult.
 */
using System;

namespace Valberex.UI.Gestures;

public sealed class CardTapRecognizer
{
    public const double TouchSlopDp = 12.0;
    public const ulong MaximumTapMilliseconds = 450;
    public int PointerId { get; private set; } = -1;
    public bool IsTracking { get; private set; }
    public bool IsTapCandidate { get; private set; }
    public double StartX { get; private set; }
    public double StartY { get; private set; }
    public ulong StartMilliseconds { get; private set; }
    public double SlopPixels { get; private set; }
    public double MaximumExcursionPixels { get; private set; }
    public string LastResult { get; private set; } = "idle";

    public void Begin(int pointerId, double physicalX, double physicalY, ulong milliseconds, double slopPixels)
    {
        if (pointerId < 0 || !double.IsFinite(physicalX) || !double.IsFinite(physicalY)
            || !double.IsFinite(slopPixels) || slopPixels <= 0)
            throw new ArgumentOutOfRangeException(nameof(pointerId),
                "A tap needs a valid pointer, physical position and positive slop.");
        // A second pointer cancels the tap but keeps tracking the first one, so that pointer's
        // release still ends the sequence.
        if (IsTracking) { Cancel("additional_pointer"); return; }
        IsTracking = IsTapCandidate = true; PointerId = pointerId;
        StartX = physicalX; StartY = physicalY; StartMilliseconds = milliseconds;
        SlopPixels = slopPixels; MaximumExcursionPixels = 0; LastResult = "possible_tap";
    }

    public void Move(int pointerId, double physicalX, double physicalY)
    {
        if (!IsTracking || pointerId != PointerId) return;
        if (!double.IsFinite(physicalX) || !double.IsFinite(physicalY)) {
            Cancel("invalid_position"); return;
        }
        var deltaX = physicalX - StartX;
        var deltaY = physicalY - StartY;
        // This is a running maximum of straight-line distance, so moving out and back still fails.
        // With a slop of 12, reaching 13 pixels away cancels even if the release lands on the
        // start point.
        MaximumExcursionPixels = Math.Max(MaximumExcursionPixels,
            Math.Sqrt(deltaX * deltaX + deltaY * deltaY));
        if (MaximumExcursionPixels > SlopPixels) Cancel("movement_exceeded_slop");
    }

    public void Cancel(string reason)
    {
        // LastResult is left unchanged once the candidate is gone or nothing is tracked.
        if (!IsTracking || !IsTapCandidate) return;
        IsTapCandidate = false;
        LastResult = reason;
    }

    public bool Release(int pointerId, double physicalX, double physicalY,
        ulong milliseconds, bool overTarget, bool activeValid)
    {
        if (!IsTracking) return false;
        if (pointerId != PointerId) { Cancel("different_pointer"); return false; }
        Move(pointerId, physicalX, physicalY);
        if (!overTarget) Cancel("released_outside_target");
        if (!activeValid) Cancel("inactive_or_blocked");
        // The first check stops the unsigned subtraction from wrapping when time goes backwards.
        // With a start of 1000, a release at 1450 passes and 1451 times out.
        if (milliseconds < StartMilliseconds ||
            milliseconds - StartMilliseconds > MaximumTapMilliseconds)
            Cancel("tap_timed_out");
        var accepted = IsTapCandidate;
        IsTracking = IsTapCandidate = false;
        if (accepted) LastResult = "confirmed_tap";
        return accepted;
    }

    /// <summary>
    /// Cancel runs first so that a live candidate records why it ended.
    /// </summary>
    public void End() { Cancel("sequence_ended"); IsTracking = IsTapCandidate = false; }
}
