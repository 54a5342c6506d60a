/*
 * Shared WPF motion helpers: fixed durations, frozen easing curves, a factory for spring-eased
 * DoubleAnimations, and enter, exit and close-time animations that build transforms on an element.
 * Enter, Exit and the close handler each push a process-wide timestamp deadline forward, so Moving
 * can report whether one of them is still within its expected run. SpringValue is a separate
 * per-frame stepper that follows the same FlowEase curve and keeps velocity continuous when its
 * target changes. FlowEase evaluates its cubic bezier by bisection and serves both WPF animations
 * and the manual stepping.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Harmony.Share;

public static class Motion
{
    public static readonly TimeSpan Spring = TimeSpan.FromMilliseconds(450);
    public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(150);
    public static readonly TimeSpan ExitDuration = TimeSpan.FromMilliseconds(200);

    // Timestamp until which an animation is known to be running.
    static long busyUntil;

    /// <summary>
    /// Frozen so one instance can be shared by every animation and read from any thread.
    /// </summary>
    public static IEasingFunction SpringEase { get; } = Frozen(new FlowEase());

    public static IEasingFunction ExitEase { get; } = Frozen(new CubicEase { EasingMode = EasingMode.EaseIn });
    public static IEasingFunction FadeEase { get; } = Frozen(new CubicEase { EasingMode = EasingMode.EaseOut });

    public static DoubleAnimation To(double from, double to, TimeSpan? duration = null) => new(from, to, duration ?? Spring)
    {
        EasingFunction = SpringEase,
    };

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read of the deadline; Moving is true only while now
    /// is before it.
    /// </summary>
    public static bool Moving => Stopwatch.GetTimestamp() < Interlocked.Read(ref busyUntil);

    public static void MarkMoving(TimeSpan? duration = null)
    {
        // Converts the duration to stopwatch ticks, e.g. 450 ms at a frequency of 10,000,000 adds
        // 4,500,000 ticks.
        var end = Stopwatch.GetTimestamp() + (long)((duration ?? Spring).TotalSeconds * Stopwatch.Frequency);
        // Only extends the deadline, so a short exit cannot cut short a longer animation already
        // recorded.
        if (end > Interlocked.Read(ref busyUntil)) Interlocked.Exchange(ref busyUntil, end);
    }

    // The curve animations run on, for measuring what the eye sees.
    public static double SpringAt(double t) => SpringEase.Ease(Math.Clamp(t, 0, 1));

    // Pops up from below, scaling in as it fades in.
    public static void Enter(FrameworkElement content, Point origin, double rise = 14)
    {
        // With client-area animation off, the element is left as it is, fully visible and
        // untransformed.
        if (!SystemParameters.ClientAreaAnimation) return;
        MarkMoving();
        var scale = new ScaleTransform(0.92, 0.92);
        var move = new TranslateTransform(0, rise);
        content.RenderTransformOrigin = origin;
        // Scale comes first around the origin, then the rise offset is added after it, so the
        // offset is not scaled.
        content.RenderTransform = new TransformGroup { Children = { scale, move } };
        content.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, Fade) { EasingFunction = FadeEase });
        // One animation instance drives both axes, keeping X and Y scale in lockstep.
        var moveIn = To(0.92, 1);
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, moveIn);
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, moveIn);
        move.BeginAnimation(TranslateTransform.YProperty, To(rise, 0));
    }

    // Descends and settles; done runs once the element is really gone.
    public static void Exit(FrameworkElement content, Action done, double sink = 8)
    {
        if (!SystemParameters.ClientAreaAnimation)
        {
            // Without animation, done runs at once and synchronously.
            done();
            return;
        }
        MarkMoving(ExitDuration);
        var move = new TranslateTransform();
        // Snapshots the current transform value, freezing any half-finished Enter where it stands,
        // and appends the sink offset after it.
        content.RenderTransform = new TransformGroup
        {
            Children = { content.RenderTransform?.CloneCurrentValue() ?? Transform.Identity, move },
        };
        var fade = new DoubleAnimation(content.Opacity, 0, ExitDuration) { EasingFunction = ExitEase };
        fade.Completed += (_, _) =>
        {
            // Runs done only if the element still carries this call's group; if a later Enter or
            // Exit replaced the transform, this stale completion does nothing.
            if ((content.RenderTransform as TransformGroup)?.Children.Count > 1 &&
                (content.RenderTransform as TransformGroup)!.Children[1] == move)
                done();
        };
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, sink, ExitDuration) { EasingFunction = ExitEase });
        content.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    // Holds back the window's close to animate the content out, then performs the real Close.
    public static void ExitOnClose(Window window, FrameworkElement content, double sink = 8)
    {
        var finished = false;
        window.Closing += (_, args) =>
        {
            // A close that is already finished, or a hidden window, passes through uncancelled.
            if (finished || !SystemParameters.ClientAreaAnimation || !window.IsVisible) return;
            args.Cancel = true;
            // Repeated close requests during the fade are cancelled but do not restart the
            // animation.
            if (content.Tag as string == "closing") return;
            content.Tag = "closing";
            MarkMoving(ExitDuration);
            var move = new TranslateTransform();
            content.RenderTransform = new TransformGroup
            {
                Children = { content.RenderTransform?.CloneCurrentValue() ?? Transform.Identity, move },
            };
            var fade = new DoubleAnimation(content.Opacity, 0, ExitDuration) { EasingFunction = ExitEase };
            // finished is set before Close so the handler above lets this second close through.
            fade.Completed += (_, _) => { finished = true; window.Close(); };
            move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, sink, ExitDuration) { EasingFunction = ExitEase });
            content.BeginAnimation(UIElement.OpacityProperty, fade);
        };
    }

    static T Frozen<T>(T value) where T : Freezable
    {
        value.Freeze();
        return value;
    }

    // A value that eases toward its target along the spring curve and, when retargeted
    // mid-flight, carries its current velocity into the new course.
    public struct SpringValue
    {
        /// <summary>
        /// Caps start speed at |split| / (rest * 2); e.g. split 100 over rest 0.45 s allows about
        /// 111 units per second.
        /// </summary>
        const double NoOvershoot = 2;
        double from;
        double startVelocity;
        double elapsed;
        double duration;

        public double Value, Velocity;
        public double Target { get; private set; }

        public SpringValue(double value)
        {
            Target = from = this.Value = value;
            Velocity = startVelocity = 0;
            // elapsed equal to duration makes a new value start out settled.
            duration = elapsed = Spring.TotalSeconds;
        }

        public readonly bool Settled => elapsed >= duration;

        public void Retarget(double target)
        {
            // A settled value gets a full spring; a moving one keeps its remaining time but at
            // least a third of a spring, 150 ms.
            var rest = Settled ? Spring.TotalSeconds : Math.Max(duration - elapsed, Spring.TotalSeconds / 3);
            var split = target - Value;
            // Momentum is kept only when already heading toward the new target; a reversal starts
            // from rest.
            var carry = !Settled && Math.Sign(Velocity) == Math.Sign(split) ? Velocity : 0;
            // Cap the carried momentum so the normalized course never reverses direction.
            var max = Math.Abs(split) / (rest * NoOvershoot);
            from = Value;
            startVelocity = Math.Clamp(carry, -max, max);
            Target = target;
            elapsed = 0;
            duration = rest;
        }

        // Steps one frame forward, keeping the velocity continuous across retargets.
        public void Step(double seconds)
        {
            var span = duration;
            elapsed = Math.Min(span, elapsed + seconds);
            // A zero span counts as finished and snaps to the target.
            var t = span > 0 ? elapsed / span : 1;
            if (t >= 1)
            {
                Value = Target;
                Velocity = 0;
                return;
            }
            var split = from - Target;
            var v0 = startVelocity;
            // The eased blend plus a term v0·span·t(1−t)² whose time derivative is v0 at t = 0 and
            // zero at t = 1, so motion starts at the carried velocity and still ends flat.
            Value = Target + split * (1 - FlowEase.At(t)) + span * v0 * t * (1 - t) * (1 - t);
            // Exact derivative of the line above with respect to seconds, hence the division by
            // span.
            Velocity = (-split * FlowEase.Slope(t) + span * v0 * (1 - t) * (1 - 3 * t)) / span;
        }
    }
}

// A cubic bezier easing (0.4, 0, 0.2, 1): starts gently, settles flat, never overshoots.
public sealed class FlowEase : EasingFunctionBase
{
    const double X1 = 0.4, Y1 = 0.0, X2 = 0.2, Y2 = 1.0;

    /// <summary>
    /// In EaseIn mode WPF uses EaseInCore unchanged, so the curve applies as defined.
    /// </summary>
    public FlowEase() => EasingMode = EasingMode.EaseIn;

    /// <summary>
    /// One coordinate of a bezier whose end points are fixed at 0 and 1, with a and b as the inner
    /// control values.
    /// </summary>
    static double Bezier(double a, double b, double t) =>
        3 * a * t * (1 - t) * (1 - t) + 3 * b * t * t * (1 - t) + t * t * t;

    public static double At(double x)
    {
        if (x <= 0) return 0;
        if (x >= 1) return 1;
        // Bisects for the curve parameter whose x matches the input fraction.
        var lo = 0.0;
        var hi = 1.0;
        // x grows steadily along this curve, so bisection works; 24 halvings narrow the parameter
        // to about 6e-8.
        for (var i = 0; i < 24; i++)
        {
            var mid = (lo + hi) / 2;
            if (Bezier(X1, X2, mid) < x) lo = mid;
            else hi = mid;
        }
        return Bezier(Y1, Y2, (lo + hi) / 2);
    }

    public static double Slope(double x)
    {
        // Central difference over ±0.005, clamped to one side near 0 and 1.
        var lo = Math.Max(0, x - 0.005);
        var hi = Math.Min(1, x + 0.005);
        return (At(hi) - At(lo)) / (hi - lo);
    }

    protected override double EaseInCore(double normalizedTime) => At(normalizedTime);

    /// <summary>
    /// Freezable needs this to make fresh instances when cloning.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new FlowEase();
}
