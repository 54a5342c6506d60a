namespace Harmony.Share;

/// <summary>
/// Reply Wheel selection. The centre lets every reply page be reached with
/// repeated circular sweeps. Arriving from the apex continues to the adjacent
/// page; reversing toward 12 o'clock wraps to the preceding page. At the top
/// of the wheel, dragging left/right selects the first and last slots—allowing
/// every reply on the first page to be reached without changing page again.
/// </summary>
public sealed class RheelSelection
{
    double? previous;
    double travel;
    int lastWrappedStep;
    bool firstPageLocked;

    /// <summary>
    /// Count is at least 1, so Mod and the divisions by Slots never see zero.
    /// </summary>
    public RheelSelection(int count) => Count = Math.Clamp(count, 1, 50);

    public int Count { get; }
    public int Slots => Math.Min(7, Count);
    public int Step { get; private set; }
    /// <summary>
    /// One slot spans 2π/Slots radians. With 7 slots, a full turn of travel equals step 7.
    /// </summary>
    public double ContinuousStep => travel / (Math.Tau / Slots);
    /// <summary>The coordinate required to present a specifically chosen page.</summary>
    public double VisualStep => firstPageLocked ? (previous ?? 0) / (Math.Tau / Slots) : ContinuousStep;
    /// <summary>The top lock is transient; once the wheel leaves it, normal paging resumes.</summary>
    public bool FirstPageLocked => firstPageLocked;
    public bool Selected { get; private set; }
    public int Page => firstPageLocked ? 0 : (int)Math.Floor((double)Step / Slots);
    public int Index => firstPageLocked ? Step : Mod(Step, Count);

    public void Move(double x, double y)
    {
        // Inside the 55-unit centre dead zone the selection clears, but the angle state is kept.
        if (x * x + y * y < 55 * 55) { Selected = false; return; }
        // Clockwise from 12 o'clock: 0° → 359°.
        var angle = Math.Atan2(x, -y);
        if (angle < 0) angle += Math.Tau;
        if (previous is null)
        {
            // A first touch on the left half starts in the first-page lock with negative travel.
            firstPageLocked = angle > Math.PI;
            // Map the culmination to −180°/+180° without enabling backward wrap.
            travel = firstPageLocked ? angle - Math.Tau : angle;
        }
        else
        {
            var delta = angle - previous.Value;
            // Delta is wrapped into [−π, π] so crossing 12 o'clock counts as a small step, not a
            // full turn.
            if (delta > Math.PI) delta -= Math.Tau;
            if (delta < -Math.PI) delta += Math.Tau;
            if (firstPageLocked)
            {
                // Clockwise from the culmination advances to the second page;
                // counter-clockwise presentation remains engaged at the top.
                // The non-adjacent 350° → 0° crossing is still ignored.
                if (delta > 0 && (angle < previous!.Value || previous.Value == 0))
                {
                    firstPageLocked = false;
                    travel = angle;
                }
                else travel = angle - Math.Tau;
            }
            else
            {
                travel += delta;
                var step = (int)Math.Floor(ContinuousStep + 0.5);
                // Clockwise continues forward around the wheel. It never crosses
                // the top into backward navigation, including at page boundaries
                // and the final step before the first page locks.
                // Compare against the base of the page currently being covered
                // by this one-way revolution. Using the previous lock value can
                // stop forward movement from the top slot that wrapped to zero.
                if (step >= lastWrappedStep + Count)
                    lastWrappedStep = step / Count * Count;
                if (step < lastWrappedStep || step < 0)
                {
                    firstPageLocked = true;
                    lastWrappedStep = 0;
                    travel = angle - Math.Tau;
                }
            }
        }
        previous = angle;
        Step = firstPageLocked
            ? Mod((int)Math.Floor(angle / (Math.Tau / Slots) + .5), Slots)
            : (int)Math.Floor(ContinuousStep + .5);
        Selected = true;
    }

    /// <summary>Reply shown on the current page at a visual slot.</summary>
    public int ReplyAt(int slot) => ReplyAtPage(firstPageLocked ? 0 : PageAtStep(Step, slot), slot);
    public int ReplyAtPage(int page, int slot) => Mod(page * Slots + slot, Count);
    public bool IsSelected(int slot) => Selected && Mod(Step, Slots) == slot;

    /// <summary>Directly sets the wheel to a reply (used by keyboard-driven editor).</summary>
    public void SelectWheelIndex(int index)
    {
        // Travel is set so ContinuousStep equals the chosen step.
        Step = Math.Clamp(index, 0, Count - 1);
        travel = Step * (Math.Tau / Slots);
        previous = null;
        lastWrappedStep = 0;
        firstPageLocked = false;
        Selected = true;
    }

    /// <summary>
    /// Finds the reply currently centred over a geometric wheel slot. During
    /// the short handoff both the outgoing and arriving page may briefly occupy
    /// the same visual slot.
    /// </summary>
    public (int Outgoing, int Incoming, double Progress) VisibleSlot(int slot,
        double? visualStep = null)
    {
        if (firstPageLocked) return (0, 0, 0);
        var centred = visualStep ?? ContinuousStep;
        // Nearest step whose value mod Slots == slot (not float rounding, which
        // mis-assigned wrap steps near 2π and mixed two grid positions).
        var nearest = Math.Round((centred - slot - 5.5) / Slots) * Slots + slot + 5.5;
        var distance = centred - nearest;
        // The handoff window is 2.2 steps, narrower with few slots. With 3 slots it is 1.35.
        var window = Math.Min(2.2, Slots * .45);
        if (Math.Abs(distance) < window)
        {
            var u = Math.Clamp((distance + window) / (2 * window), 0, 1);
            // A smoothstep ease maps the position in the window to 0–1 progress.
            var progress = u * u * (3 - 2 * u);
            var baseStep = (int)Math.Floor(nearest);
            var outgoing = PageAtStep(baseStep, slot);
            var incoming = PageAtStep(baseStep + 1, slot);
            if (outgoing != incoming) return (outgoing, incoming, progress);
        }
        var page = PageAtStep((int)Math.Floor(centred + .5), slot);
        return (page, page, 0);
    }

    int PageAtStep(int step, int slot) =>
        Math.Max(0, (int)Math.Ceiling((step - slot - 5d) / Slots));

    /// <summary>
    /// This gives a non-negative remainder, so Mod(−1, 7) is 6.
    /// </summary>
    static int Mod(int value, int modulus) => (value % modulus + modulus) % modulus;
}

/// <summary>Passage deliberately separates visual scale/depth from wheel orbit.</summary>
public static class RheelSpiral
{
    public static Passage ForPassage(bool incoming, double mix)
    {
        mix = Math.Clamp(mix, 0, 1);
        var p = incoming ? 1 - mix : mix;
        var lift = Math.Sin(Math.PI * mix);
        return incoming
            ? new(0.72 + .28 * mix, 18 * p + 7 * lift, -50 * p - 7 * lift, -56 * p - 14 * lift, -13 * p)
            : new(1 - .28 * mix, 72 * p + 8 * lift, 80 * p + 8 * lift, 35 * p + 10 * lift, 11 * p);
    }

    public static Depth ForSlot(int slot, int page, double visualStep, int slots,
        bool firstPageLocked = false)
    {
        if (slots <= 1) return new(1.22, 0, 1, 0, 100);
        // Keep the page culmination at exactly 12 o'clock. Measuring this in
        // reply slots widened the curve to about 24° per side.
        var d = page * slots + slot - visualStep;
        // Arc is 1 at the slot's centre and falls to 0 at half the slots away.
        var arc = Math.Pow(Math.Max(0, 1 - Math.Abs(d) / (slots / 2.0)), 1.1);
        var radial = Math.Clamp(d / (slots / 2.0), -1, 1);
        // At the first culmination the ring has no inward or outward motion.
        // Preserve the wheel's exact clock positions for slow cursor presentation;
        // a live slot change still blends into the ordinary arc motion.
        var lockBlend = page != 0 ? 0 :
            firstPageLocked ? 1 :
            1 - SmoothStep(Math.Clamp(visualStep / 1.75, 0, 1));
        // Position alone determines the least-recessed reply. A left/right
        // cursor direction must never turn the top slot into 9 or 3 o'clock.
        var theta = (slot - visualStep) * Math.Tau / slots;
        var locked = Math.Pow((1 + Math.Cos(theta)) / 2, 1.1);
        arc = arc * (1 - lockBlend) + locked * lockBlend;
        radial = radial * (1 - lockBlend) + Math.Sin(theta) * lockBlend;
        // Modest contrast: this is hierarchy, not a parallax toy.
        return new(0.7 + .52 * arc + .055 * radial, 38 * (1 - arc), .62 + .38 * arc,
            -7 * radial, (int)Math.Round(arc * 100));
    }

    /// <summary>
    /// The frame time is capped at 50 ms, so a stall cannot jump the wheel. At 16 ms it covers
    /// about 16 % of the remaining gap, and at 50 ms about 43 %.
    /// </summary>
    public static double EaseVisualStep(double current, double target, double seconds) =>
        current + (target - current) * (1 - Math.Exp(-Math.Clamp(seconds, 0, .05) / .09));

    static double SmoothStep(double value) => value * value * (3 - 2 * value);
    public readonly record struct Passage(double Scale, double Inset, double Vertical, double Tangent, double Tilt);
    public readonly record struct Depth(double Scale, double Inset, double Opacity, double Tilt, int Layer);
}
