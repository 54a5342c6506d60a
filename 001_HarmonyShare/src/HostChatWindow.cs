/*
 * Builds a borderless, topmost text line, horizontally centred and kept 24 units above the bottom
 * of the work area, which is kept out of screen capture through display affinity 0x11. The surface
 * is passed to FrostedGlass, to Motion.Enter on load and to Motion.ExitOnClose. The text box gets
 * focus whenever the window is activated. Escape or losing activation closes the window, and Enter
 * sends the trimmed text through the callback.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace Harmony.Share;

/// <summary>
/// The host's chat line during a stream; Enter hands the text on, Escape or leaving closes it.
/// </summary>
internal sealed class HostChatWindow : Window
{
    [DllImport("user32.dll")]
    private static extern bool SetWindowDisplayAffinity(nint window, uint affinity);

    /// <summary>
    /// This is set as soon as Closing runs, so EndHostChat does not call Close again while a close
    /// is already under way, for example when deactivation fires during the close.
    /// </summary>
    private bool ending;

    public HostChatWindow(Action<string> send)
    {
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        var box = new TextBox { Foreground = Brushes.White, CaretBrush = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(0x1A, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(0), Padding = new Thickness(6, 4, 6, 4), FontSize = 15 };
        var surface = new Border
        {
            CornerRadius = new CornerRadius(8), Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1E, 0x1E, 0x22)), BorderBrush = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1), Padding = new Thickness(14, 10, 14, 12),
            Child = new StackPanel { Children = { new TextBlock { Text = "Message your viewers", Foreground = new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)), Margin = new Thickness(0, 0, 0, 6) }, box } },
        };
        Content = surface;
        new FrostedGlass(this, surface, _ => { }, () => 0x11);
        // Affinity is set directly once the native handle exists, whatever FrostedGlass does with
        // its own value.
        SourceInitialized += (_, _) => SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, 0x11); // left out of the stream, glass or not
        var area = SystemParameters.WorkArea;
        Left = area.Left + (area.Width - Width) / 2;
        // With SizeToContent the height is only known after layout, so Top is recomputed on every
        // size change to keep the bottom edge 24 units above the work area's bottom.
        SizeChanged += (_, _) => Top = area.Bottom - ActualHeight - 24;
        Loaded += (_, _) =>
        {
            Motion.Enter(surface, new Point(0.5, 1));
            // Activating on load triggers the Activated handler, which moves focus into the text
            // box.
            Activate();
        };
        Activated += (_, _) => box.Focus();
        // Any click outside the window deactivates it and so ends the chat.
        Deactivated += (_, _) => EndHostChat();
        Closing += (_, _) => ending = true;
        Motion.ExitOnClose(this, surface);
        box.PreviewKeyDown += (_, e) =>
        {
            // Input that is empty or only whitespace is neither sent nor cleared.
            if (e.Key == Key.Escape) EndHostChat();
            else if (e.Key == Key.Enter && box.Text.Trim() is { Length: > 0 } text)
            {
                // The callback receives the trimmed text, and the box is cleared for the next
                // message.
                send(text);
                box.Clear();
            }
        };
    }

    public void EndHostChat()
    {
        if (!ending) Close();
    }
}
