/*
 * Plays one recording at a time in a single WPF MediaElement, driven by a set of state flags.
 * LoadFile resets all per-file state, and once the window is loaded OpenMedia builds a fresh
 * element that stays paused on the file. OnMediaOpened then reads the duration and tracks, and
 * plays or pauses according to _playWhenReady. A 200 ms timer copies the position into
 * _lastPosition and refreshes every control through UpdateControls, which sets _updatingControls
 * so that slider ValueChanged events do not turn its own writes into seeks or volume changes. Any
 * failure goes through FailMedia, which releases the element and keeps MediaError set until the
 * next LoadFile.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace JijianLuping.Desktop;

public partial class PlayerWindow : Window
{
    /// <summary>
    /// The only live element; the media event handlers compare their sender to it, so events from
    /// an element that has already been replaced are ignored. Null before OpenMedia and after
    /// ReleaseMedia.
    /// </summary>
    private MediaElement? _media;
    /// <summary>
    /// Set once in OnClosed; nearly every entry point checks it, so nothing touches the window or
    /// the media after closing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// False only while InitializeComponent runs, so slider ValueChanged events raised during it
    /// reach neither SeekTo nor SetVolume, and UpdateControls does nothing.
    /// </summary>
    private bool _uiReady;
    /// <summary>
    /// The wish to play, kept apart from readiness: PlayPlayback sets it before MediaOpened and
    /// OnMediaOpened honours it. LoadFile starts it as true, so a newly opened file plays at once.
    /// </summary>
    private bool _playWhenReady;
    /// <summary>
    /// True while UpdateControls writes slider values, so the ValueChanged handlers can tell those
    /// writes from user input.
    /// </summary>
    private bool _updatingControls;
    /// <summary>
    /// Set while the seek slider is held; the timer stops polling and UpdateControls stops moving
    /// the slider. _resumeAfterScrub records whether playback was running when the drag began, so
    /// FinishScrub can restart it.
    /// </summary>
    private bool _scrubbing;
    private bool _resumeAfterScrub;
    /// <summary>
    /// True after a real end or a seek to Duration. It makes PlaybackPosition report Duration and
    /// makes the next PlayPlayback rewind to zero.
    /// </summary>
    private bool _hasEnded;
    private bool _fileExists;
    /// <summary>
    /// These guard the two async file actions against re-entry and disable their buttons while the
    /// actions run.
    /// </summary>
    private bool _locationPending;
    private bool _externalPending;
    /// <summary>
    /// Mute is kept apart from _volume, and IsMuted also counts a volume of zero as muted.
    /// </summary>
    private bool _muted;
    /// <summary>
    /// Last known position, used for display and as the PlaybackPosition fallback when the element
    /// is missing, not ready or throwing.
    /// </summary>
    private TimeSpan _lastPosition;
    /// <summary>
    /// Polls the position five times a second and also enforces the open timeout; it runs only
    /// between OpenMedia and ReleaseMedia.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly System.Diagnostics.Stopwatch _opening = new();
    private double _volume = 0.8;
    /// <summary>
    /// Last nonzero volume, restored when unmuting from zero. For example, at volume 0.6 the slider
    /// is dragged to 0; unmuting then brings back 0.6.
    /// </summary>
    private double _lastAudibleVolume = 0.8;
    /// <summary>
    /// Window style, resize mode, state and bounds captured on entering full screen and reapplied
    /// on leaving it.
    /// </summary>
    private WindowStyle _restoreStyle;
    private ResizeMode _restoreResizeMode;
    private WindowState _restoreState;
    private Rect _restoreBounds;

    /// <summary>
    /// _uiReady is raised only after InitializeComponent. LoadFile runs before the window is shown,
    /// so IsLoaded is false here and the media opens later, in OnPlayerLoaded.
    /// </summary>
    public PlayerWindow(string path)
    {
        InitializeComponent();
        _uiReady = true;
        _timer.Tick += OnTimerTick;
        Loaded += OnPlayerLoaded;
        LoadFile(path);
    }

    internal bool IsPlaying { get; private set; }
    internal bool IsMediaReady { get; private set; }
    internal string? MediaError { get; private set; }
    internal TimeSpan Duration { get; private set; }
    internal bool HasAudio { get; private set; }
    internal bool HasEnded => _hasEnded;
    internal bool IsFullScreen { get; private set; }
    internal bool IsMuted => _muted || _volume == 0;
    internal double Volume => _volume;
    internal string? CurrentPath { get; private set; }
    /// <summary>
    /// Reads the live element position when it can, clamped to [0, Duration]. After the end it
    /// reports Duration exactly. If the element throws InvalidOperationException or is not ready,
    /// it returns _lastPosition instead.
    /// </summary>
    internal TimeSpan PlaybackPosition
    {
        get
        {
            Dispatcher.VerifyAccess();
            if (_hasEnded)
            {
                return Duration;
            }
            if (_media is not null && IsMediaReady)
            {
                try
                {
                    return ClampPosition(_media.Position);
                }
                catch (InvalidOperationException)
                {
                }
            }
            return _lastPosition;
        }
    }

    /// <summary>
    /// Clears every piece of per-file state before the path is checked, so a failed load never
    /// shows the previous file's name, duration or error.
    /// </summary>
    public void LoadFile(string path)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_closed, this);
        ReleaseMedia();
        CurrentPath = null;
        _fileExists = false;
        _hasEnded = false;
        _scrubbing = false;
        _resumeAfterScrub = false;
        _playWhenReady = true;
        _lastPosition = TimeSpan.Zero;
        Duration = TimeSpan.Zero;
        HasAudio = false;
        MediaError = null;
        ActionStatusText.Visibility = Visibility.Collapsed;
        StatusText.ToolTip = null;
        FileNameText.Text = "";
        FileNameText.ToolTip = null;
        Title = "录像播放器 · 极简录屏";
        VideoPlaceholder.Text = "正在打开录像…";
        VideoPlaceholder.Visibility = Visibility.Visible;
        // Exceptions from NormalizePath or RequireFile, other than OutOfMemoryException, become a
        // MediaError that shows their message. The media opens here only if the window is already
        // loaded.
        try
        {
            CurrentPath = RecordingFileActions.NormalizePath(path);
            FileNameText.Text = System.IO.Path.GetFileName(CurrentPath);
            FileNameText.ToolTip = CurrentPath;
            Title = $"{FileNameText.Text} · 极简录屏";
            RecordingFileActions.RequireFile(CurrentPath);
            // _fileExists enables the open-location and external-player actions, and they stay
            // enabled if the built-in player fails later.
            _fileExists = true;
            if (IsLoaded)
            {
                OpenMedia();
            }
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia($"无法打开录像：{cause.Message}", cause);
        }
        UpdateControls();
    }

    /// <summary>
    /// Finishes an open that LoadFile put off. The conditions skip it when loading failed or an
    /// element already exists. Focusing the video surface keeps focus off the buttons, so Space
    /// goes to the playback shortcut.
    /// </summary>
    private void OnPlayerLoaded(object? sender, RoutedEventArgs e)
    {
        if (!_closed && _fileExists && _media is null && MediaError is null)
        {
            OpenMedia();
        }
        VideoSurface.Focus();
    }

    /// <summary>
    /// Builds a new MediaElement for each file. With Manual behaviours, play and pause are left to
    /// this code, and the element does not start loading until Play or Pause is called. So the
    /// Pause after setting Source opens the file without starting playback, and the result arrives
    /// as MediaOpened or MediaFailed. IsHitTestVisible is false so that clicks and the context menu
    /// reach VideoSurface.
    /// </summary>
    private void OpenMedia()
    {
        if (_closed || CurrentPath is null)
        {
            return;
        }
        try
        {
            var media = new MediaElement
            {
                LoadedBehavior = MediaState.Manual,
                UnloadedBehavior = MediaState.Manual,
                ScrubbingEnabled = true,
                Stretch = System.Windows.Media.Stretch.Uniform,
                Volume = _volume,
                IsMuted = _muted,
                IsHitTestVisible = false
            };
            // The handlers are attached before Source is set, so no open or failure event is
            // missed.
            _media = media;
            media.MediaOpened += OnMediaOpened;
            media.MediaFailed += OnMediaFailed;
            media.MediaEnded += OnMediaEnded;
            MediaHost.Child = media;
            media.Source = new Uri(CurrentPath, UriKind.Absolute);
            _opening.Restart();
            _timer.Start();
            media.Pause();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("内置播放器无法打开此录像，可尝试外部播放器。", cause);
        }
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        if (_closed || sender != _media || _media is null)
        {
            return;
        }
        _opening.Stop();
        try
        {
            var media = _media;
            // Duration stays zero when the file reports no length or a length that is not
            // positive; seeking is then disabled and the time text shows dashes.
            Duration = media.NaturalDuration.HasTimeSpan && media.NaturalDuration.TimeSpan > TimeSpan.Zero
                ? media.NaturalDuration.TimeSpan
                : TimeSpan.Zero;
            HasAudio = media.HasAudio;
            if (!media.HasVideo && !HasAudio)
            {
                FailMedia("没有检测到可播放的画面或声音，可尝试外部播放器。", null);
                return;
            }
            IsMediaReady = true;
            // The placeholder text is always set here but is shown only when the file has no
            // video, meaning it has audio alone.
            VideoPlaceholder.Text = "此文件只有声音，没有可显示的画面。";
            VideoPlaceholder.Visibility = media.HasVideo ? Visibility.Collapsed : Visibility.Visible;
            if (_playWhenReady)
            {
                PlayPlayback();
            }
            else
            {
                PausePlayback();
            }
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("读取录像信息失败，可尝试外部播放器。", cause);
        }
    }

    /// <summary>
    /// The sender check drops failures from an element that has already been released or replaced.
    /// </summary>
    private void OnMediaFailed(object? sender, ExceptionRoutedEventArgs e)
    {
        if (!_closed && sender == _media)
        {
            FailMedia("内置播放器无法播放此录像，文件可能未保存完整或格式不受支持。请尝试外部播放器。", e.ErrorException);
        }
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        if (_closed || sender != _media || _media is null || !IsMediaReady)
        {
            return;
        }
        try
        {
            // An end event more than 300 ms before Duration is ignored. For example, with Duration
            // 60 s, a position of 59.5 s is below 59.7 s and returns here, while 59.8 s counts as
            // the end.
            if (Duration > TimeSpan.Zero &&
                _media.Position < Duration - TimeSpan.FromMilliseconds(300))
            {
                return;
            }
            // Pausing rather than closing keeps the element open. Pinning _lastPosition to
            // Duration and setting _hasEnded makes the next Play rewind.
            _media.Pause();
            IsPlaying = false;
            _playWhenReady = false;
            _resumeAfterScrub = false;
            _hasEnded = true;
            _lastPosition = Duration;
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("播放结束时出现问题，可尝试重新打开录像。", cause);
        }
    }

    /// <summary>
    /// Records the wish to play before checking readiness, so a call made before MediaOpened still
    /// starts playback once the file opens. Does nothing while an error is shown.
    /// </summary>
    internal void PlayPlayback()
    {
        Dispatcher.VerifyAccess();
        if (_closed || MediaError is not null)
        {
            return;
        }
        _playWhenReady = true;
        if (!IsMediaReady || _media is null)
        {
            return;
        }
        try
        {
            // After an end, it rewinds to zero before Play, so the play button acts as replay.
            if (_hasEnded)
            {
                _media.Position = TimeSpan.Zero;
                _lastPosition = TimeSpan.Zero;
                _hasEnded = false;
            }
            _media.Play();
            IsPlaying = true;
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("无法继续播放，可尝试外部播放器。", cause);
        }
    }

    /// <summary>
    /// Both play intents are cleared before the _closed check, so a pause always cancels pending
    /// autoplay and any resume after a scrub. The position is stored after pausing, so the slider
    /// holds where playback stopped.
    /// </summary>
    public void PausePlayback()
    {
        Dispatcher.VerifyAccess();
        _playWhenReady = false;
        _resumeAfterScrub = false;
        if (_closed)
        {
            return;
        }
        try
        {
            _media?.Pause();
            IsPlaying = false;
            if (IsMediaReady)
            {
                _lastPosition = PlaybackPosition;
            }
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("播放器暂停失败，已停止播放并释放录像。", cause);
        }
    }

    /// <summary>
    /// During a scrub IsPlaying is false, because BeginScrub paused. _resumeAfterScrub then stands
    /// in for "was playing", so a toggle in mid-drag cancels the resume instead of starting
    /// playback.
    /// </summary>
    internal void TogglePlayback()
    {
        if (IsPlaying || (_scrubbing && _resumeAfterScrub))
        {
            PausePlayback();
        }
        else
        {
            PlayPlayback();
        }
    }

    /// <summary>
    /// SeekTo to zero clears _hasEnded, so PlayPlayback does not rewind a second time.
    /// </summary>
    internal void ReplayPlayback()
    {
        if (!IsMediaReady)
        {
            return;
        }
        SeekTo(TimeSpan.Zero);
        PlayPlayback();
    }

    /// <summary>
    /// Ignored when the duration is unknown. Positions are clamped into [0, Duration], and a seek
    /// to the end counts as ended and pauses. For example, with Duration 90 s, pressing Right at 88
    /// s asks for 93 s, which is clamped to 90 s and sets _hasEnded.
    /// </summary>
    internal void SeekTo(TimeSpan position)
    {
        Dispatcher.VerifyAccess();
        if (_closed || !IsMediaReady || _media is null || Duration <= TimeSpan.Zero)
        {
            return;
        }
        try
        {
            position = ClampPosition(position);
            _media.Position = position;
            _lastPosition = position;
            _hasEnded = position >= Duration;
            if (_hasEnded)
            {
                _media.Pause();
                IsPlaying = false;
                _playWhenReady = false;
            }
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("无法跳转到这个位置，文件可能未保存完整。可尝试外部播放器。", cause);
        }
    }

    /// <summary>
    /// With no known duration, only negative values are clipped, because the upper bound becomes
    /// TimeSpan.MaxValue.
    /// </summary>
    private TimeSpan ClampPosition(TimeSpan position) =>
        TimeSpan.FromTicks(Math.Clamp(position.Ticks, 0, Duration > TimeSpan.Zero ? Duration.Ticks : TimeSpan.MaxValue.Ticks));

    /// <summary>
    /// The timeout check comes first so it can fire while the media is still not ready. _opening
    /// stops in OnMediaOpened, so the timeout applies only to opening. Polling is skipped during a
    /// scrub so the slider follows the user's drag and not the element.
    /// </summary>
    private void OnTimerTick(object? sender, EventArgs e)
    {
        if (_closed)
        {
            return;
        }
        if (!IsMediaReady && _opening.IsRunning && _opening.Elapsed > TimeSpan.FromSeconds(30))
        {
            FailMedia("打开录像超时，请检查文件是否可访问，或尝试外部播放器。", null);
            return;
        }
        if (!IsMediaReady || _scrubbing)
        {
            return;
        }
        _lastPosition = PlaybackPosition;
        UpdateControls();
    }

    /// <summary>
    /// Called from both mouse-down and thumb drag-start, and the _scrubbing check turns the second
    /// call into a no-op. wasPlaying is read before PausePlayback, because that call clears
    /// IsPlaying and _resumeAfterScrub.
    /// </summary>
    private void BeginScrub()
    {
        if (_scrubbing || !IsMediaReady || Duration <= TimeSpan.Zero)
        {
            return;
        }
        var wasPlaying = IsPlaying;
        PausePlayback();
        // Pausing can safely close media on an unsupported file.  In that
        // case FailMedia has already cleared IsMediaReady; do not enter
        // scrubbing or call seek.
        if (!IsMediaReady)
        {
            return;
        }
        _scrubbing = true;
        _resumeAfterScrub = wasPlaying;
    }

    /// <summary>
    /// Can be reached from mouse-up, drag-completed and lost capture. The first of these clears
    /// _scrubbing, so the others return. Playback resumes only if it was running and the drag did
    /// not end on the last frame.
    /// </summary>
    private void FinishScrub()
    {
        if (!_scrubbing)
        {
            return;
        }
        var shouldResume = _resumeAfterScrub;
        _scrubbing = false;
        _resumeAfterScrub = false;
        if (shouldResume && !_hasEnded)
        {
            PlayPlayback();
        }
        else
        {
            UpdateControls();
        }
    }

    private void OnSeekMouseDown(object sender, MouseButtonEventArgs e) => BeginScrub();

    private void OnSeekMouseUp(object sender, MouseButtonEventArgs e) => FinishScrub();

    private void OnSeekDragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e) =>
        BeginScrub();

    private void OnSeekDragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) =>
        FinishScrub();

    /// <summary>
    /// Ends the scrub once capture has left the slider and all of its parts, so _scrubbing cannot
    /// stay set without a matching mouse-up.
    /// </summary>
    private void OnSeekLostCapture(object sender, MouseEventArgs e)
    {
        if (!SeekSlider.IsMouseCaptureWithin)
        {
            FinishScrub();
        }
    }

    /// <summary>
    /// The slider works in seconds, and each user change seeks at once, so dragging scrubs live.
    /// Values written by UpdateControls are skipped through _updatingControls.
    /// </summary>
    private void OnSeekChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_uiReady && !_updatingControls && double.IsFinite(e.NewValue))
        {
            SeekTo(TimeSpan.FromSeconds(e.NewValue));
        }
    }

    /// <summary>
    /// Clamps into [0, 1] and ignores NaN and infinite values. Any audible volume also clears mute,
    /// so raising the volume unmutes. Setting zero leaves _muted unchanged, and IsMuted becomes
    /// true through the zero check.
    /// </summary>
    internal void SetVolume(double volume)
    {
        Dispatcher.VerifyAccess();
        if (_closed || !double.IsFinite(volume))
        {
            return;
        }
        _volume = Math.Clamp(volume, 0, 1);
        if (_volume > 0)
        {
            _lastAudibleVolume = _volume;
            _muted = false;
        }
        ApplyVolume();
    }

    /// <summary>
    /// Uses IsMuted, so a volume of zero counts as muted. For example, at volume 0 with a last
    /// audible volume of 0.8, this clears _muted and restores 0.8. Muting at 0.5 keeps 0.5 and only
    /// sets _muted.
    /// </summary>
    internal void ToggleMute()
    {
        Dispatcher.VerifyAccess();
        if (_closed)
        {
            return;
        }
        var wasMuted = IsMuted;
        _muted = !wasMuted;
        if (wasMuted && _volume == 0)
        {
            _volume = _lastAudibleVolume;
        }
        ApplyVolume();
    }

    /// <summary>
    /// With no element, the values stay in the fields, and OpenMedia passes them to the next
    /// element it builds.
    /// </summary>
    private void ApplyVolume()
    {
        try
        {
            if (_media is not null)
            {
                _media.Volume = _volume;
                _media.IsMuted = _muted;
            }
            UpdateControls();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            FailMedia("无法调整播放声音，可尝试外部播放器。", cause);
        }
    }

    /// <summary>
    /// The slider is in percent; a value of 50 becomes 0.5.
    /// </summary>
    private void OnVolumeChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_uiReady && !_updatingControls)
        {
            SetVolume(e.NewValue / 100.0);
        }
    }

    /// <summary>
    /// Entering full screen saves the current settings, with Minimized stored as Normal. The window
    /// then switches to Normal before the style change and back to Maximized afterwards, so the
    /// maximize is applied again to the borderless window. Leaving full screen sets the saved
    /// bounds while the window is Normal, then restores the saved state, so a window that was
    /// maximized keeps its old normal size.
    /// </summary>
    internal void ToggleFullScreen()
    {
        Dispatcher.VerifyAccess();
        if (_closed || !IsLoaded)
        {
            return;
        }
        if (!IsFullScreen)
        {
            _restoreStyle = WindowStyle;
            _restoreResizeMode = ResizeMode;
            _restoreState = WindowState == WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            _restoreBounds = RestoreBounds;
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
            IsFullScreen = true;
        }
        else
        {
            WindowState = WindowState.Normal;
            WindowStyle = _restoreStyle;
            ResizeMode = _restoreResizeMode;
            if (!_restoreBounds.IsEmpty)
            {
                Left = _restoreBounds.Left;
                Top = _restoreBounds.Top;
                Width = _restoreBounds.Width;
                Height = _restoreBounds.Height;
            }
            WindowState = _restoreState;
            IsFullScreen = false;
        }
        // Hiding the header and the margin lets the video fill the window in full screen.
        HeaderPanel.Visibility = IsFullScreen ? Visibility.Collapsed : Visibility.Visible;
        RootGrid.Margin = new Thickness(IsFullScreen ? 0 : 18);
        FullScreenButton.Content = IsFullScreen ? "返回窗口" : "全屏";
        VideoSurface.Focus();
    }

    /// <summary>
    /// Runs on PreviewKeyDown at window level, so shortcuts see the key before focused controls do.
    /// Escape leaves full screen whatever modifiers are held. Keys pressed with Ctrl, Alt or
    /// Windows are left alone, while Shift only widens arrow seeks from 5 to 30 seconds.
    /// </summary>
    private void OnPlayerKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape && IsFullScreen)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
        {
            return;
        }
        if (e.Key == Key.F11)
        {
            if (!e.IsRepeat)
            {
                ToggleFullScreen();
            }
            e.Handled = true;
            return;
        }
        // Space on a focused button is left to the button, so one key press is not handled both
        // here and as a button click.
        if (e.Key == Key.Space && Keyboard.FocusedElement is System.Windows.Controls.Primitives.ButtonBase)
        {
            return;
        }
        // Navigation keys on a focused volume slider keep their slider meaning and do not seek or
        // step the volume here.
        if (VolumeSlider.IsKeyboardFocusWithin && e.Key is Key.End or Key.Home or Key.Left or Key.Up or Key.Right or Key.Down)
        {
            return;
        }
        switch (e.Key)
        {
            case Key.Space:
                // Repeats are ignored for the toggles so holding a key does not flip the state
                // again and again; the arrows do repeat, to keep seeking or stepping.
                if (!e.IsRepeat && IsMediaReady)
                {
                    TogglePlayback();
                }
                break;
            case Key.Left:
                SeekTo(PlaybackPosition - TimeSpan.FromSeconds(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 30 : 5));
                break;
            case Key.Right:
                SeekTo(PlaybackPosition + TimeSpan.FromSeconds(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 30 : 5));
                break;
            case Key.Home:
                SeekTo(TimeSpan.Zero);
                break;
            case Key.End:
                SeekTo(Duration);
                break;
            // The volume keys do nothing without an audio track, matching the disabled mute button
            // and volume slider.
            case Key.Up:
                if (HasAudio)
                {
                    SetVolume(_volume + 0.05);
                }
                break;
            case Key.Down:
                if (HasAudio)
                {
                    SetVolume(_volume - 0.05);
                }
                break;
            case Key.M:
                if (!e.IsRepeat && HasAudio)
                {
                    ToggleMute();
                }
                break;
            // Other keys are not marked handled, so they still reach their controls.
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Any click gives focus to the surface so shortcuts work afterwards; a double click toggles
    /// full screen.
    /// </summary>
    private void OnVideoMouseDown(object sender, MouseButtonEventArgs e)
    {
        VideoSurface.Focus();
        if (e.ClickCount == 2)
        {
            ToggleFullScreen();
            e.Handled = true;
        }
    }

    private void OnTogglePlayback(object sender, RoutedEventArgs e) => TogglePlayback();

    private void OnReplay(object sender, RoutedEventArgs e) => ReplayPlayback();

    private void OnToggleMute(object sender, RoutedEventArgs e) => ToggleMute();

    private void OnToggleFullScreen(object sender, RoutedEventArgs e) => ToggleFullScreen();

    /// <summary>
    /// An async void event handler: the action runs on the thread pool and the method continues on
    /// the UI thread. The path is captured first and compared afterwards, so no status is shown for
    /// a file that LoadFile has since replaced.
    /// </summary>
    private async void OnOpenLocation(object sender, RoutedEventArgs e)
    {
        if (_closed || _locationPending || CurrentPath is not { } path)
        {
            return;
        }
        _locationPending = true;
        UpdateControls();
        try
        {
            await System.Threading.Tasks.Task.Run(() => RecordingFileActions.OpenLocation(path));
            if (!_closed && CurrentPath == path)
            {
                ShowActionStatus("已在文件资源管理器中选中录像。");
            }
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            if (!_closed && CurrentPath == path)
            {
                ShowActionStatus("无法打开所在位置：" + cause.Message);
            }
        }
        finally
        {
            _locationPending = false;
            if (!_closed)
            {
                UpdateControls();
            }
        }
    }

    /// <summary>
    /// Follows the same pattern as OnOpenLocation, but pauses the built-in player first.
    /// </summary>
    private async void OnOpenExternal(object sender, RoutedEventArgs e)
    {
        if (_closed || _externalPending || CurrentPath is not { } path)
        {
            return;
        }
        PausePlayback();
        _externalPending = true;
        UpdateControls();
        try
        {
            await System.Threading.Tasks.Task.Run(() => RecordingFileActions.OpenExternal(path));
            if (!_closed && CurrentPath == path)
            {
                ShowActionStatus("已交给 Windows 默认播放器打开；内置播放已暂停。");
            }
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
            if (!_closed && CurrentPath == path)
            {
                ShowActionStatus("无法启动外部播放器，请检查 Windows 默认视频应用。" + cause.Message);
            }
        }
        finally
        {
            _externalPending = false;
            if (!_closed)
            {
                UpdateControls();
            }
        }
    }

    /// <summary>
    /// The message stays visible until the next LoadFile collapses it.
    /// </summary>
    private void ShowActionStatus(string message)
    {
        ActionStatusText.Text = message;
        ActionStatusText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The one place that derives every control's state from the fields; it is called after each
    /// change and on every tick. During a scrub the slider value is not overwritten, and the time
    /// text shows the slider value instead. Maximum falls back to 1 when there is no duration, so
    /// the range stays valid.
    /// </summary>
    private void UpdateControls()
    {
        if (!_uiReady || _closed)
        {
            return;
        }
        _updatingControls = true;
        try
        {
            ReplayButton.IsEnabled = PlayPauseButton.IsEnabled = ContextPlayItem.IsEnabled = IsMediaReady;
            PlayPauseButton.Content = IsPlaying ? "暂停" : _hasEnded ? "重播" : "播放";
            SeekSlider.IsEnabled = IsMediaReady && Duration > TimeSpan.Zero;
            SeekSlider.Maximum = Duration > TimeSpan.Zero ? Duration.TotalSeconds : 1;
            if (!_scrubbing)
            {
                SeekSlider.Value = Math.Min(_lastPosition.TotalSeconds, SeekSlider.Maximum);
            }
            var displayedPosition = _scrubbing ? TimeSpan.FromSeconds(SeekSlider.Value) : _lastPosition;
            TimeText.Text = $"{FormatTime(displayedPosition)} / {(Duration > TimeSpan.Zero ? FormatTime(Duration) : "--:--")}";
            MuteButton.IsEnabled = VolumeSlider.IsEnabled = IsMediaReady && HasAudio;
            VolumeSlider.Value = _volume * 100;
            VolumeText.Text = $"{_volume * 100:0}%";
            MuteButton.Content = IsMuted ? "恢复声音" : "静音";
            OpenLocationButton.IsEnabled = ContextLocationItem.IsEnabled = _fileExists && !_locationPending;
            ExternalPlayerButton.IsEnabled = ContextExternalItem.IsEnabled = _fileExists && !_externalPending;
            // Status priority: error, opening, scrubbing, ended, playing, paused.
            StatusText.Text = MediaError ?? (!IsMediaReady ? "正在打开录像…" :
                _scrubbing ? "正在调整播放进度…" :
                _hasEnded ? "播放结束 · 点击重播可从头观看" :
                IsPlaying ? "正在播放" : "已暂停");
            AudioStatusText.Text = !IsMediaReady ? "" :
                !HasAudio ? "未检测到可播放音轨。调高音量无法恢复声音，可用外部播放器确认。" :
                IsMuted ? "播放器已静音 · 点击“恢复声音”即可听到文件中的声音。" :
                "文件包含音轨 · 如听不到声音，请检查 Windows 输出设备、系统音量，以及录像本身是否为静音。";
        }
        finally
        {
            _updatingControls = false;
        }
    }

    /// <summary>
    /// Truncates to whole seconds and raises negative values to zero. Under an hour it gives mm:ss,
    /// from an hour on hh:mm:ss. For example, 75.9 s gives 01:15 and 3725 s gives 01:02:05.
    /// </summary>
    internal static string FormatTime(TimeSpan time)
    {
        var totalSeconds = Math.Max(0, (long)time.TotalSeconds);
        if (totalSeconds < 3600)
        {
            return $"{totalSeconds / 60:00}:{totalSeconds % 60:00}";
        }
        return $"{totalSeconds / 3600:00}:{totalSeconds / 60 % 60:00}:{totalSeconds % 60:00}";
    }

    /// <summary>
    /// Releases the element and clears the play and scrub state. The MediaError set here blocks
    /// PlayPlayback and keeps OnPlayerLoaded from reopening until LoadFile clears it. The status
    /// tooltip holds the exception message, or null when there is no exception.
    /// </summary>
    private void FailMedia(string message, Exception? error)
    {
        if (_closed)
        {
            return;
        }
        ReleaseMedia();
        _playWhenReady = false;
        _resumeAfterScrub = false;
        _scrubbing = false;
        _hasEnded = false;
        MediaError = message;
        StatusText.ToolTip = error?.Message;
        VideoPlaceholder.Text = "暂时无法播放\n可使用下方“外部播放器”，或打开所在位置检查文件。";
        VideoPlaceholder.Visibility = Visibility.Visible;
        UpdateControls();
    }

    /// <summary>
    /// Stops the timer first, so no tick reads an element that is being torn down. _media is
    /// cleared before Close, and the handlers are removed. Errors from Close and from clearing
    /// Source are swallowed, so the element is always detached from MediaHost.
    /// </summary>
    private void ReleaseMedia()
    {
        _timer.Stop();
        _opening.Reset();
        IsPlaying = false;
        IsMediaReady = false;
        var media = _media;
        _media = null;
        if (media is null)
        {
            return;
        }
        media.MediaOpened -= OnMediaOpened;
        media.MediaFailed -= OnMediaFailed;
        media.MediaEnded -= OnMediaEnded;
        try
        {
            media.Close();
        }
        catch (Exception cause) when (cause is not OutOfMemoryException)
        {
        }
        finally
        {
            try
            {
                media.Source = null;
            }
            catch (Exception cause) when (cause is not OutOfMemoryException)
            {
            }
            MediaHost.Child = null;
        }
    }

    /// <summary>
    /// _closed is set before the release, so every callback that arrives later returns early.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        _playWhenReady = false;
        _resumeAfterScrub = false;
        _scrubbing = false;
        _timer.Tick -= OnTimerTick;
        Loaded -= OnPlayerLoaded;
        ReleaseMedia();
        base.OnClosed(e);
    }
}
