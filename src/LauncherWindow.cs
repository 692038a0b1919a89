/*
 * Builds a fixed-width launcher window with a logo, a status line, a progress bar and a Cancel
 * button, and acts as the ILauncherUi that a LauncherSession drives. When the window opens, it
 * takes the first argument containing "://" and starts the session's RunAsync with it, without
 * awaiting it. The session updates the window through methods that post work to the Avalonia UI
 * thread. These methods do nothing once the window has closed. The _closed flag and the
 * cancellation source link the Cancel button, closing the window and the running session.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Platform;

namespace BriveLix;

internal sealed class LauncherWindow : Window, ILauncherUi
{
    private readonly TextBlock _status;
    private readonly ProgressBar _progress;
    /// <summary>
    /// Its token is handed to the session. It is cancelled both by the Cancel button and by
    /// OnClosed.
    /// </summary>
    private readonly CancellationTokenSource _cancel;
    /// <summary>
    /// Set only in OnClosed. Post and Dialog read it both before queuing work and again when that
    /// work runs.
    /// </summary>
    private bool _closed;

    public bool IsClosed => _closed;

    public LauncherWindow(string[] args)
    {
        _cancel = new CancellationTokenSource();
        Title = "TorreBex";
        Width = 400;
        MinWidth = MaxWidth = 400;
        // Width is fixed at 400 while the height follows the content.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Brushes.White;
        FontFamily = new FontFamily("Inter");
        // The logo asset is opened separately for the icon and for the image. If loading fails,
        // the window simply has no icon or no picture.
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://TorreBex/Assets/logo.png"));
            Icon = new WindowIcon(stream);
        }
        catch
        {
        }
        var logo = new Image
        {
            Width = 200,
            Height = 80,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 8)
        };
        try
        {
            using var stream = AssetLoader.Open(new Uri("avares://TorreBex/Assets/logo.png"));
            logo.Source = new Bitmap(stream);
        }
        catch
        {
        }
        _status = new TextBlock
        {
            Text = "Launching Dalratra...",
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(20, 4, 20, 8),
            FontSize = 13,
            Foreground = Brushes.Black
        };
        _progress = new ProgressBar { Minimum = 0, Maximum = 100, Height = 18, Margin = new Thickness(20, 0, 20, 8) };
        var cancel = new Button { Content = "Cancel", Width = 90, Height = 30, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 16), HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center };
        // The token is cancelled before Close. OnClosed cancels it again, and calling Cancel again
        // has no further effect.
        cancel.Click += (_, _) =>
        {
            _cancel.Cancel();
            Close();
        };
        Content = new StackPanel
        {
            Children =
            {
                logo,
                _status,
                _progress,
                cancel
            }
        };
        // Surrounding whitespace is trimmed first, then quote characters. If no argument contains
        // "://", an empty string is passed on.
        var rawUrl = args.FirstOrDefault(a => a.Contains("://", StringComparison.Ordinal))?.Trim().Trim('"') ?? "";
        Opened += (_, _) =>
        {
            // The session starts only after the window is open, so status updates have a visible
            // target.
            var session = new LauncherSession(this, _cancel.Token);
            _ = session.RunAsync(rawUrl);
        };
    }

    protected override void OnClosed(EventArgs e)
    {
        // _closed is set before cancelling, so actions the session posts in response to
        // cancellation are skipped.
        _closed = true;
        _cancel.Cancel();
        base.OnClosed(e);
    }

    public void SetTitle(string title) => Post(() => Title = title);

    public void SetStatus(string text) => Post(() => _status.Text = text);

    /// <summary>
    /// Null switches the bar to indeterminate. Other values are clamped, so 130 shows as 100 and -5
    /// as 0.
    /// </summary>
    public void SetProgress(double? percent) => Post(() =>
    {
        if (percent == null)
        {
            _progress.IsIndeterminate = true;
            return;
        }
        _progress.IsIndeterminate = false;
        _progress.Value = Math.Clamp(percent.Value, 0, 100);
    });

    /// <summary>
    /// Removing the window from the taskbar together with hiding it leaves no trace of it, and
    /// ShowLauncher undoes both steps.
    /// </summary>
    public void HideLauncher() => Post(() =>
    {
        ShowInTaskbar = false;
        Hide();
    });

    public void ShowLauncher() => Post(() =>
    {
        ShowInTaskbar = true;
        if (!IsVisible)
        {
            Show();
        }
    });

    /// <summary>
    /// The check inside the posted action stops a second Close when several close requests are
    /// queued.
    /// </summary>
    public void CloseLauncher() => Post(() =>
    {
        if (!_closed)
        {
            Close();
        }
    });

    public Task ShowInfo(string message, string title) => Dialog(title, message, false, false);
    public Task ShowError(string message, string title) => Dialog(title, message, false, true);
    public Task<bool> ShowYesNo(string message, string title) => Dialog(title, message, true, false);

    /// <summary>
    /// Returns false at once if the window is already closed. Otherwise it builds a modal window on
    /// the UI thread and completes the task when that window closes. RunContinuationsAsynchronously
    /// keeps the caller's continuation from running inline inside this UI callback.
    /// </summary>
    private Task<bool> Dialog(string title, string message, bool yesNo, bool error)
    {
        if (_closed)
        {
            return Task.FromResult(false);
        }
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // The window may have closed between posting and running, and in that case the
                // dialog is never shown.
                if (_closed)
                {
                    done.TrySetResult(false);
                    return;
                }
                var win = new Window
                {
                    Title = title,
                    Width = 440,
                    SizeToContent = SizeToContent.Height,
                    MaxHeight = 520,
                    CanResize = false,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Background = Brushes.White
                };
                var text = new TextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(16),
                    Foreground = Brushes.Black
                };
                var buttons = new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Margin = new Thickness(16, 0, 16, 16)
                };
                // Starting with !yesNo means closing an OK dialog by its title bar counts as true,
                // while closing a yes/no dialog that way counts as false.
                var accepted = !yesNo;
                var ok = new Button { Content = yesNo ? "Yes" : "OK", Width = 88, Margin = new Thickness(0, 0, 8, 0) };
                var no = new Button { Content = "No", Width = 88, IsVisible = yesNo };
                ok.Click += (_, _) =>
                {
                    accepted = true;
                    win.Close();
                };
                no.Click += (_, _) =>
                {
                    accepted = false;
                    win.Close();
                };
                buttons.Children.Add(ok);
                if (yesNo)
                {
                    buttons.Children.Add(no);
                }
                win.Content = new StackPanel
                {
                    Children =
                    {
                        new ScrollViewer { Content = text, MaxHeight = 360 },
                        buttons
                    }
                };
                if (error)
                {
                    win.Title = title;
                }
                // The dialog is owned by this window, and accepted is read only after it closes.
                await win.ShowDialog(this);
                done.TrySetResult(accepted);
            }
            catch (Exception ex)
            {
                // Failures while building or showing the dialog are passed to the awaiting caller
                // instead of being lost inside the UI callback.
                done.TrySetException(ex);
            }
        });
        return done.Task;
    }

    private void Post(Action action)
    {
        // Checking _closed both before and inside the callback drops actions posted after closing
        // and actions that were already queued when closing began.
        if (_closed)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            if (!_closed)
            {
                action();
            }
        });
    }
}
