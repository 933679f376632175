/*
 * Drives CardTapRecognizer through Begin, Move and Release, then reads LastResult and IsTracking
 * to see why a release did or did not count as a tap.
 */
using Valberex.UI.Gestures;

namespace Valberex.Tests.Game;

// The game's own tap rule (Valberex), run without the engine: pointer 0 goes down at (100, 100) at 1000 ms, slop 12 px.
public class CardTapRecognizerTests
{
    /// <summary>
    /// Every test starts from this pressed state, so release times and offsets are measured from
    /// (100, 100) at 1000 ms.
    /// </summary>
    private static CardTapRecognizer Pressed()
    {
        var tap = new CardTapRecognizer();
        tap.Begin(0, 100, 100, 1000, 12);
        return tap;
    }

    [Fact]
    public void ReleaseWithinSlopAndTimeOverTheTargetIsConfirmed()
    {
        var tap = Pressed();
        // An 8 px move on each axis stays inside the 12 px slop. A release at exactly
        // MaximumTapMilliseconds still counts, so the time limit is inclusive.
        tap.Move(0, 108, 108);
        Assert.True(tap.Release(0, 108, 108, 1000 + CardTapRecognizer.MaximumTapMilliseconds, overTarget: true, activeValid: true));
        Assert.Equal("confirmed_tap", tap.LastResult);
        Assert.False(tap.IsTracking);
    }

    [Fact]
    public void MovingPastTheSlopIsNotATapEvenAfterComingBack()
    {
        var tap = Pressed();
        // A 13 px move on one axis exceeds the slop, and moving back to the start before release
        // does not undo that.
        tap.Move(0, 113, 100);
        Assert.False(tap.Release(0, 100, 100, 1100, true, true));
        Assert.Equal("movement_exceeded_slop", tap.LastResult);
    }

    [Fact]
    public void LateReleaseIsNotATap()
    {
        var tap = Pressed();
        // One millisecond past the limit is enough to time out.
        Assert.False(tap.Release(0, 100, 100, 1001 + CardTapRecognizer.MaximumTapMilliseconds, true, true));
        Assert.Equal("tap_timed_out", tap.LastResult);
    }

    [Fact]
    public void SecondPointerSpoilsTheTapOfTheFirst()
    {
        var tap = Pressed();
        // The second pointer does not take over tracking, but it still spoils the first pointer's
        // release.
        tap.Begin(1, 300, 300, 1010, 12);
        Assert.Equal(0, tap.PointerId);
        Assert.False(tap.Release(0, 100, 100, 1100, true, true));
        Assert.Equal("additional_pointer", tap.LastResult);
    }

    [Fact]
    public void ReleaseOutsideTheTargetIsNotATap()
    {
        var tap = Pressed();
        Assert.False(tap.Release(0, 100, 100, 1100, overTarget: false, activeValid: true));
        Assert.Equal("released_outside_target", tap.LastResult);
    }
}
