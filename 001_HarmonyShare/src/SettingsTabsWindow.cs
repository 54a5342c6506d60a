/*
 * Shows a borderless, topmost, non-activating column of five settings tabs placed just left of the
 * settings panel. Clicking a tab highlights it and passes its key to the select callback, and
 * SetActive lets the owner change the highlight without a click. ContainsScreenPoint tests a
 * device-pixel screen point against the window's native rectangle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Harmony.Share;

/// <summary>
/// The settings pages' tabs, in a strip against the panel's left edge while settings are open.
/// </summary>
internal sealed class SettingsTabsWindow : Window
{
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
    private static extern nint GetWindowLongPtr(nint window, int index);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
    private static extern nint SetWindowLongPtr(nint window, int index, nint value);
    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint window, out NativeRect rect);
    private struct NativeRect { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Each entry pairs the key, which is passed to select and SetActive, with the text shown on
    /// the tab.
    /// </summary>
    private static readonly (string Name, string Label)[] Tabs = [("general", "General"), ("sharing", "Sharing"), ("notifications", "Notifications"), ("reply-wheel", "Reply wheel"), ("updates", "Updates")];
    private static readonly Brush ActiveTab = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF));
    /// <summary>
    /// This maps each tab key to its border, so SetActive can restyle the tabs.
    /// </summary>
    private readonly Dictionary<string, Border> tabs = [];
    private readonly Border surface = new() { CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1E, 0x1E, 0x22)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1), Padding = new Thickness(6) };

    public SettingsTabsWindow(Action<string> select)
    {
        Width = 160;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        var list = new StackPanel();
        foreach (var (name, label) in Tabs)
        {
            var tab = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8), Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = new TextBlock { Text = label, Foreground = Brushes.White, FontSize = 13 } };
            tab.MouseLeftButtonUp += (_, _) =>
            {
                // The tab is highlighted before select runs, so the callback already sees it as
                // active.
                SetActive(name);
                select(name);
            };
            tabs[name] = tab;
            list.Children.Add(tab);
        }
        surface.Child = list;
        Content = surface;
        new FrostedGlass(this, surface, _ => { });
        SourceInitialized += (_, _) =>
        {
            nint window = new WindowInteropHelper(this).Handle;
            // Index -20 is the extended window style, and the OR keeps every existing bit.
            SetWindowLongPtr(window, -20, GetWindowLongPtr(window, -20) | 0x8000080); // NOACTIVATE | TOOLWINDOW: clicks keep the panel active
        };
    }

    public void ShowBeside(Window panel)
    {
        // The strip is placed 8 units left of the panel with the top edges aligned. Called again
        // while visible, it only moves the window and does not replay Motion.Enter.
        Left = panel.Left - Width - 8;
        Top = panel.Top;
        if (IsVisible) return;
        Show();
        Motion.Enter(surface, new Point(1, 0), 6);
    }

    public void SetActive(string name)
    {
        // An unknown name leaves every tab unhighlighted.
        foreach (var (key, tab) in tabs) tab.Background = key == name ? ActiveTab : Brushes.Transparent;
    }

    /// <summary>
    /// The right and bottom edges are exclusive, and a hidden window contains no point.
    /// </summary>
    public bool ContainsScreenPoint(System.Drawing.Point point) =>
        IsVisible && GetWindowRect(new WindowInteropHelper(this).Handle, out var r)
        && point.X >= r.Left && point.X < r.Right && point.Y >= r.Top && point.Y < r.Bottom;
}
