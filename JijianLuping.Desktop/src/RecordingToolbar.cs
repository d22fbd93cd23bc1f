/*
 * Builds a borderless, always-on-top toolbar that the recording code drives. It receives pause,
 * stop and show callbacks when it is constructed, and the caller pushes the time and audio state
 * into it through Update and UpdateAudio. Ordinary closing is refused and turned into a stop
 * request until Finish sets the flag and closes the window for real.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Audio = JijianLuping.Core.Audio;

namespace JijianLuping.Desktop;

internal sealed class RecordingToolbar : Window
{
    private readonly TextBlock _time = new() { Text = "00:00:00", FontFamily = new FontFamily("Consolas"), FontSize = 20, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 14, 0) };
    private readonly Button _pause = new() { Content = "暂停", Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _audio = new() { Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(12, 0, 12, 10), MaxWidth = 460 };
    /// <summary>
    /// Only Finish sets this. While it is false, every close attempt is cancelled and stop is
    /// invoked instead.
    /// </summary>
    private bool _closingAllowed;
    public RecordingToolbar(Action pause, Action stop, Action show)
    {
        Title = "极简录屏 · 录制中";
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        SizeToContent = SizeToContent.WidthAndHeight;
        ShowInTaskbar = false;
        Topmost = true;
        Background = Brushes.Transparent;
        AllowsTransparency = true;
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = SystemParameters.WorkArea.Right - 470;
        // The toolbar starts near the top-right corner of the work area rather than at a
        // system-chosen position.
        Top = SystemParameters.WorkArea.Top + 24;
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10) };
        panel.Children.Add(_time); panel.Children.Add(_pause);
        var stopButton = new Button { Content = "■ 停止", Background = new SolidColorBrush(Color.FromRgb(220, 71, 82)), Foreground = Brushes.White, Margin = new Thickness(0, 0, 8, 0) };
        var showButton = new Button { Content = "主界面" };
        panel.Children.Add(stopButton); panel.Children.Add(showButton);
        Content = new Border { Child = new StackPanel { Children = { panel, _audio } }, Background = new SolidColorBrush(Color.FromRgb(24, 35, 55)), CornerRadius = new CornerRadius(12) };
        _pause.Click += (_, _) => pause();
        stopButton.Click += (_, _) => stop();
        showButton.Click += (_, _) => show();
        // The window has no title bar, so dragging the time text is the only way to move it.
        _time.MouseLeftButtonDown += (_, _) => DragMove();
        // This runs at SourceInitialized because the native window handle exists from then on.
        SourceInitialized += (_, _) => NativeWindow.ExcludeFromCapture(this);
        Closing += (_, e) => { if (!_closingAllowed) { e.Cancel = true; stop(); } };
    }
    public void Update(TimeSpan elapsed, bool paused, bool stopping, bool ready)
    {
        _time.Text = stopping ? "保存中…" : elapsed.ToString(@"hh\:mm\:ss");
        _pause.Content = paused ? "继续" : "暂停";
        // Pause stays disabled until the caller reports ready, and is disabled again once saving
        // has begun.
        _pause.IsEnabled = ready && !stopping;
    }
    public void UpdateAudio(IReadOnlyList<Audio.AudioInputStatus> states, bool paused)
    {
        _audio.Text = paused ? "声音已暂停" : string.Join("  ·  ", states.Select(s => $"{s.Label}：{s.Text}"));
        // The text turns gold when any input reports a Problem, even while the paused message
        // hides the per-input text.
        _audio.Foreground = states.Any(s => s.Problem is not null) ? Brushes.Gold : Brushes.White;
    }
    public void Finish() { _closingAllowed = true; Close(); }
}
