namespace Harmony.Share;

using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

/// <summary>
/// A compact persistent toast for file and message transfers.
/// </summary>
public partial class TransferToastWindow : Window
{
    private readonly FrostedGlass frostedGlass;
    private readonly DispatcherTimer finishTimer = new()
    {
        Interval = TimeSpan.FromSeconds(2.5),
    };
    private double progress;

    /// <summary>
    /// Creates a transfer toast.
    /// </summary>
    /// <param name="open">Opens the transfer log.</param>
    /// <param name="dismissed">Hides the persistent toast.</param>
    public TransferToastWindow(Action open, Action dismissed)
    {
        InitializeComponent();
        frostedGlass = new FrostedGlass(this, ToastSurface, _ => { });

        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            // Places the toast 14 px in from the bottom-right corner of the work area.
            Left = area.Right - Width - 14;
            Top = area.Bottom - Height - 14;
            Motion.Enter(ToastSurface, new Point(1, 1), rise: 14);
        };
        Motion.ExitOnClose(this, ToastSurface);
        finishTimer.Tick += (_, _) => Close();
        // Stops the timer so it cannot fire after the window has closed.
        Closed += (_, _) => finishTimer.Stop();
        // Fill width is track width times progress, so 200 px at 0.4 gives 80 px; it is reapplied
        // without animation when the track resizes.
        Track.SizeChanged += (_, _) => SetFill(false);
        CloseButton.Click += (_, _) =>
        {
            dismissed();
            Close();
        };
        ToastSurface.MouseLeftButtonUp += (_, eventArgs) =>
        {
            // Clicks on the close button also bubble here; skip them so dismissing never opens the
            // log.
            if (eventArgs.OriginalSource is DependencyObject source
                && IsInside(source, CloseButton))
            {
                return;
            }
            open();
        };
    }

    /// <summary>
    /// Updates the toast.
    /// </summary>
    /// <param name="title">Transfer title.</param>
    /// <param name="detail">Transfer detail.</param>
    /// <param name="value">0 through 1.</param>
    public void Update(string title, string detail, double value)
    {
        // Stops a pending finish close so a new update keeps the toast open.
        finishTimer.Stop();
        ToastTitle.Text = title;
        ToastDetail.Text = detail;
        progress = Math.Clamp(value, 0d, 1d);
        SetFill(animate: true);
    }

    /// <summary>
    /// Shows completion briefly.
    /// </summary>
    public void Finish()
    {
        // Anything below 0.995 counts as unfinished and closes without showing "Done"; 0.995 and
        // above is snapped to 1.
        if (progress < 0.995)
        {
            Close();
            return;
        }
        ToastDetail.Text = "Done";
        progress = 1d;
        SetFill(animate: true);
        finishTimer.Start();
    }

    /// <summary>
    /// Applies the clipped progress fill.
    /// </summary>
    private void SetFill(bool animate)
    {
        var target = Track.ActualWidth * progress;
        if (!animate || !SystemParameters.ClientAreaAnimation)
        {
            // A running animation overrides a local Width, so it is cleared before the width is
            // set.
            Fill.BeginAnimation(FrameworkElement.WidthProperty, null);
            Fill.Width = target;
            return;
        }

        Fill.BeginAnimation(FrameworkElement.WidthProperty, new DoubleAnimation(target, TimeSpan.FromMilliseconds(380))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    /// <summary>
    /// Checks whether a mouse source belongs to the close button.
    /// </summary>
    /// <param name="source">Original source.</param>
    /// <param name="container">Button to search.</param>
    /// <returns>True when the source is inside the button.</returns>
    private static bool IsInside(DependencyObject source, DependencyObject container)
    {
        for (var current = source; current is not null; current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container))
            {
                return true;
            }
        }
        return false;
    }
}
