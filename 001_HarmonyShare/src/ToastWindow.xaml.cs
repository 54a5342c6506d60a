namespace Harmony.Share;

using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

/// <summary>
/// A small toast window. Calls us back when the user acts.
/// </summary>
public partial class ToastWindow : Window
{
    private readonly Action action;
    private readonly DispatcherTimer dismissTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    private bool activated;
    private readonly FrostedGlass frostedGlass;

    /// <summary>
    /// Builds the toast.
    /// </summary>
    /// <param name="title">Toast title.</param>
    /// <param name="message">Message text.</param>
    /// <param name="actionLabel">Action button label.</param>
    /// <param name="action">Callback if the user activates the toast.</param>
    public ToastWindow(string title, string message, string actionLabel, Action action)
    {
        InitializeComponent();
        frostedGlass = new FrostedGlass(this, ToastSurface, glass =>
        {
            IconBox.Background = glass ? Brushes.Transparent : new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1D));
            IconBox.CornerRadius = new CornerRadius(glass ? 15 : 6);
        }, null, () => [IconBox]);

        this.action = action;
        ToastTitle.Text = title;
        ToastMessage.Text = message;
        ActionButton.Content = actionLabel;

        Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            Left = area.Right - Width - 14;
            Top = area.Bottom - Height - 14;
            dismissTimer.Start();
            Motion.Enter(ToastSurface, new Point(1, 1), rise: 14);
        };
        Motion.ExitOnClose(this, ToastSurface);

        dismissTimer.Tick += (_, _) => Close();
        Closed += (_, _) => dismissTimer.Stop();

        ToastSurface.MouseEnter += (_, _) => dismissTimer.Stop();
        ToastSurface.MouseLeave += (_, _) => dismissTimer.Start();
        ToastSurface.MouseLeftButtonUp += Activate;
        ActionButton.Click += (_, _) => Activate(null, null);
    }

    /// <summary>
    /// Fires the callback once and closes the toast.
    /// </summary>
    private void Activate(object? sender, MouseButtonEventArgs? e)
    {
        if (activated)
        {
            return;
        }

        activated = true;
        action();
        Close();
    }
}
