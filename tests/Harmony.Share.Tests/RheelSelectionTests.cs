/*
 * Tests RheelSelection, which turns a cursor position into a reply index and page on the wheel,
 * and RheelSpiral, which gives each slot its depth and each page passage its motion. At puts the
 * cursor 100 units from the centre at a clock angle, and Sweep walks it in 10° steps, so tests can
 * cross the top in either direction.
 */
using Xunit;

namespace Harmony.Share.Tests;

public sealed class RheelSelectionTests
{
    // Points the cursor at a clock angle in degrees, 0 at 12 o'clock, clockwise.
    private static void At(RheelSelection wheel, double degrees) =>
        wheel.Move(100 * Math.Sin(degrees * Math.PI / 180), -100 * Math.Cos(degrees * Math.PI / 180));

    // Moves in 10° steps and notes the reply and page after each.
    private static List<(int Index, int Page)> Sweep(RheelSelection wheel, double from, double to)
    {
        var seen = new List<(int, int)>();
        // The direction comes from comparing from and to, and the end is included: Sweep(5, 675)
        // visits 5, 15, … 675, almost two full turns.
        for (var degrees = from; from < to ? degrees <= to : degrees >= to; degrees += from < to ? 10 : -10)
        {
            At(wheel, degrees);
            seen.Add((wheel.Index, wheel.Page));
        }
        return seen;
    }

    [Fact]
    public void SweepingClockwisePagesThroughEveryReply()
    {
        // Ten replies over almost two clockwise turns must reach every index and exactly pages 0
        // and 1.
        var seen = Sweep(new RheelSelection(10), 5, 675);

        Assert.Equal(Enumerable.Range(0, 10), seen.Select(s => s.Index).Distinct().Order());
        Assert.Equal([0, 1], seen.Select(s => s.Page).Distinct());
    }

    [Fact]
    public void StartingLeftLocksTheFirstPageUntilTheTopIsCrossedClockwise()
    {
        var wheel = new RheelSelection(10);
        // Starting at 305°, left of the top, locks page 0 with index 6.
        At(wheel, 305);
        Assert.True(wheel.FirstPageLocked);
        Assert.Equal((6, 0), (wheel.Index, wheel.Page));

        // Sweeping from 315° to 725° crosses the top clockwise, which releases the lock, and 725°
        // (that is, 5°) lands on index 7 of page 1. Sweeping back to 300° locks page 0 again at
        // index 6.
        Sweep(wheel, 315, 365 + 360);
        Assert.False(wheel.FirstPageLocked);
        Assert.Equal((7, 1), (wheel.Index, wheel.Page));

        Sweep(wheel, 355 + 360, 300);
        Assert.True(wheel.FirstPageLocked);
        Assert.Equal((6, 0), (wheel.Index, wheel.Page));
    }

    [Fact]
    public void TheCentreSelectsNothing()
    {
        var wheel = new RheelSelection(10);
        At(wheel, 90);
        Assert.True(wheel.Selected);
        // The point (30, −40) lies 50 units from the centre, half the radius At uses, and selects
        // nothing.
        wheel.Move(30, -40);
        Assert.False(wheel.Selected);
    }

    [Fact]
    public void SelectWheelIndexClampsAndLeavesTheTopLock()
    {
        var wheel = new RheelSelection(10);
        At(wheel, 300);
        // Picking index 8 moves to page 1, clears the lock and selects; 99 clamps to 9, the last
        // of ten, and −3 clamps to 0.
        wheel.SelectWheelIndex(8);
        Assert.Equal((8, 1, false, true), (wheel.Index, wheel.Page, wheel.FirstPageLocked, wheel.Selected));
        wheel.SelectWheelIndex(99);
        Assert.Equal(9, wheel.Index);
        wheel.SelectWheelIndex(-3);
        Assert.Equal(0, wheel.Index);
    }

    [Theory]
    [InlineData(3.0, 0, false, 3)]
    [InlineData(10.0, 1, false, 3)]
    [InlineData(0.0, 0, false, 0)]
    [InlineData(6.0, 0, true, 6)]
    public void SpiralBringsTheSlotAtTheStepForward(double visualStep, int page, bool locked, int expected)
    {
        // With seven slots, the expected slot is brought forward at layer 100, and every other
        // slot lies deeper, fainter and inset. Step 10 on page 1 picks slot 3, just as step 3 does
        // on page 0.
        var depths = Enumerable.Range(0, 7).Select(slot => RheelSpiral.ForSlot(slot, page, visualStep, 7, locked)).ToList();

        Assert.Equal(100, depths[expected].Layer);
        Assert.All(depths.Where((_, slot) => slot != expected), depth =>
        {
            Assert.True(depth.Layer < 100 && depth.Opacity < depths[expected].Opacity && depth.Inset > 0);
        });
    }

    [Fact]
    public void LockedFirstPageKeepsClockPositions()
    {
        // Cursor on slot 6: slot 0 is its clockwise neighbour on the clock, as near as slot 5.
        var after = RheelSpiral.ForSlot(0, 0, 6, 7, firstPageLocked: true);
        Assert.Equal(RheelSpiral.ForSlot(5, 0, 6, 7, firstPageLocked: true).Layer, after.Layer);
        Assert.True(after.Layer > 50);
        // Unlocked, slot 0 gets layer 0 for the same cursor.
        Assert.Equal(0, RheelSpiral.ForSlot(0, 0, 6, 7).Layer);
    }

    [Fact]
    public void PassageMovesIncomingToRestAndOutgoingAway()
    {
        // Incoming at 1, outgoing at 0 and incoming at 5 all give the rest pose. Arriving at 0 is
        // shrunk and above (Vertical < 0), and leaving at 1 is shrunk and below.
        AtRest(RheelSpiral.ForPassage(incoming: true, 1));
        AtRest(RheelSpiral.ForPassage(incoming: false, 0));
        AtRest(RheelSpiral.ForPassage(incoming: true, 5));

        var arriving = RheelSpiral.ForPassage(incoming: true, 0);
        var leaving = RheelSpiral.ForPassage(incoming: false, 1);
        Assert.True(arriving.Scale < 1 && arriving.Vertical < 0);
        Assert.True(leaving.Scale < 1 && leaving.Vertical > 0);
    }

    /// <summary>
    /// Rounding to six places absorbs floating-point error; rest means scale 1 and no inset,
    /// vertical offset, tangent or tilt.
    /// </summary>
    private static void AtRest(RheelSpiral.Passage p) =>
        Assert.Equal([1d, 0, 0, 0, 0], new[] { p.Scale, p.Inset, p.Vertical, p.Tangent, p.Tilt }.Select(v => Math.Round(v, 6)));
}
