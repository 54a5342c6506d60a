/*
 * Shows a progress window on its own STA thread, with its own message loop, so it keeps painting
 * while the calling thread applies the update. Show starts that thread and waits until the window
 * has been shown, or until Run gives up. Report and Dispose run their work on the window thread
 * through OnWindow. The closing flag covers a Dispose that comes before the window can be closed.
 */
using System.Runtime.InteropServices;

namespace Harmony.Share.Installer;

/// <summary>
/// Shows a small window while an update is being applied, so that the user can
/// see that something is happening until the program comes back on its own.
/// </summary>
internal sealed class UpdateProgress : IDisposable
{
    private Form? form;
    private Label? status;
    private Thread? thread;
    /// <summary>
    /// Set by the caller's thread and read in the Shown handler on the window thread, hence
    /// volatile.
    /// </summary>
    private volatile bool closing;
    private readonly ManualResetEventSlim ready = new();

    private UpdateProgress() { }

    public static UpdateProgress Show(string version)
    {
        UpdateProgress progress = new();
        progress.thread = new Thread(() => progress.Run(version))
        {
            IsBackground = true,
            Name = "Update progress",
        };
        // Windows Forms needs an STA thread to run a message loop, and IsBackground keeps this
        // thread from holding the process open.
        progress.thread.SetApartmentState(ApartmentState.STA);
        progress.thread.Start();

        // Do not carry on until the window exists and has been shown.
        progress.ready.Wait(TimeSpan.FromSeconds(3));
        return progress;
    }

    internal static Form CreateForm(string version, out Label status)
    {
        Label heading = new()
        {
            AutoSize = true,
            Font = new Font(SystemFonts.MessageBoxFont ?? Control.DefaultFont, FontStyle.Bold),
            Location = new Point(20, 18),
            Text = "Updating Harmony Share to " + version,
        };

        status = new Label
        {
            AutoEllipsis = true,
            Location = new Point(20, 44),
            Size = new Size(340, 20),
            Text = "Preparing the update...",
        };

        ProgressBar bar = new()
        {
            Location = new Point(20, 72),
            MarqueeAnimationSpeed = 30,
            Size = new Size(340, 14),
            Style = ProgressBarStyle.Marquee,
        };

        Label note = new()
        {
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Location = new Point(20, 96),
            Text = "Harmony Share will reopen by itself.",
        };

        // With ControlBox off the user cannot close the window, and the marquee bar needs no
        // percentage.
        return new Form
        {
            ClientSize = new Size(380, 128),
            ControlBox = false,
            Controls = { heading, status, bar, note },
            FormBorderStyle = FormBorderStyle.FixedDialog,
            ShowInTaskbar = true,
            StartPosition = FormStartPosition.CenterScreen,
            Text = "Harmony Share",
            TopMost = true,
        };
    }

    private void Run(string version)
    {
        try
        {
            form = CreateForm(version, out status);
            form.Shown += (_, _) =>
            {
                ready.Set();
                // Dispose came before the window had a handle to close.
                if (closing)
                    form?.Close();
            };
            // Blocks until the form closes, and then the thread ends, which is what Dispose's Join
            // waits for.
            Application.Run(form);
        }
        catch (Exception error) when (
            error is InvalidOperationException or ExternalException or ArgumentException)
        {
            // The update goes on regardless of whether the progress window displays.
        }
        finally
        {
            // Releases Show at once when creating the window throws, instead of after the full
            // wait.
            ready.Set();
        }
    }

    public void Report(string message)
    {
        OnWindow(() =>
        {
            if (status != null)
                status.Text = message;
        });
    }

    public void Dispose()
    {
        closing = true;
        // If the handle does not exist yet, OnWindow does nothing, and the Shown handler closes
        // the form later because closing is already true.
        OnWindow(() => form?.Close());
        thread?.Join(TimeSpan.FromSeconds(1));
    }

    private void OnWindow(Action action)
    {
        try
        {
            // The window can close between this check and BeginInvoke, which then throws the
            // exception caught below.
            if (form is { IsHandleCreated: true, IsDisposed: false })
                form.BeginInvoke(action);
        }
        catch (InvalidOperationException) { }
    }
}
