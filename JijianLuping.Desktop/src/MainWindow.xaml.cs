/*
 * Runs the main window of the recorder: it gathers capture, audio and save settings, runs a
 * recording, and lists saved recordings for playback. Audio device lists are loaded on a worker
 * thread. An optional level test opens an AudioPipeline for 15 seconds. A 200 ms timer drives the
 * level meters, the elapsed time, the toolbar and a free disk space check. A recording starts only
 * after a service refresh reports no block reason. It then runs through a countdown and a
 * RecordingSession on the thread pool, with a marker file on disk for the whole run. Fields such
 * as _runTask, _session, _closing and _stopping are shared flags that the handlers check before
 * acting. Closing is cancelled once, so the window can wait for any recording to finish saving
 * before it really closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using JijianLuping.Core.Audio;
using JijianLuping.Core.Audio.Wasapi;
using JijianLuping.Core.Interop;
using JijianLuping.Core.Recording;
using JijianLuping.Core.Analytics;
using JijianLuping.Core.Services;

namespace JijianLuping.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// The running level test, if any. It is kept apart from _session, and UpdateAudioMeters reads
    /// the session's status first when both exist.
    /// </summary>
    AudioPipeline _audioTest;
    /// <summary>
    /// Counter bumped by every start and stop of a test. A test that finishes opening after being
    /// stopped sees a newer value and disposes itself instead of becoming current.
    /// </summary>
    int _audioTestGeneration;
    /// <summary>
    /// True while a test is opening on a worker thread. It lets the test button act as a stop
    /// button before _audioTest has been set.
    /// </summary>
    bool _audioTestOpening;
    bool _audioDevicesLoading;
    /// <summary>
    /// UTC moment at which UpdateAudioMeters ends the running test. It is set to 15 seconds after
    /// the test opened.
    /// </summary>
    DateTime _audioTestUntil;
    /// <summary>
    /// Device id from the saved settings. SelectedSystemDeviceId returns it while the combo box is
    /// still empty, so saving settings before the list loads, or after loading failed, keeps the
    /// earlier choice.
    /// </summary>
    string _savedSystemDeviceId;
    string _savedMicrophoneDeviceId;

    /// <summary>
    /// Maps the AudioBox index to a source set. The index is clamped to 0..3, so an index of -1
    /// from an empty selection reads as SystemAndMicrophone.
    /// </summary>
    AudioSources SelectedAudio =>
        new[] { AudioSources.SystemAndMicrophone, AudioSources.System, AudioSources.Microphone, AudioSources.None }[
            Math.Clamp(AudioBox.SelectedIndex, 0, 3)];

    string SelectedSystemDeviceId => SystemDeviceBox.Items.Count > 0
        ? (SystemDeviceBox.SelectedItem as AudioDeviceInfo)?.Id
        : _savedSystemDeviceId;

    string SelectedMicrophoneDeviceId => MicrophoneDeviceBox.Items.Count > 0
        ? (MicrophoneDeviceBox.SelectedItem as AudioDeviceInfo)?.Id
        : _savedMicrophoneDeviceId;

    /// <summary>
    /// Re-enumerates playback and capture devices and reselects the given ids. Buttons that depend
    /// on the lists stay disabled until the finally block restores them. A second call while one is
    /// running, or any call during closing, is ignored.
    /// </summary>
    async Task LoadAudioDevicesAsync(string systemId, string microphoneId)
    {
        if (_audioDevicesLoading || _closing)
            return;
        _audioDevicesLoading = true;
        RefreshAudioDevicesButton.IsEnabled = false;
        TestAudioButton.IsEnabled = false;
        // The record button is touched only when no recording is running, because during a
        // recording it acts as the stop button.
        if (_runTask is null)
            RecordButton.IsEnabled = false;
        // A level test holds the devices open, so it is stopped before the lists are replaced.
        StopAudioTest();
        try
        {
            // Both lists are read on the thread pool. The tuple then comes back to the UI thread,
            // where the combo boxes are filled.
            var lists = await Task.Run(() => (AudioDevices.List(DataFlow.Render), AudioDevices.List(DataFlow.Capture)));
            // The window may have started closing during the await, so the controls are left alone
            // then.
            if (_closing)
                return;
            Fill(SystemDeviceBox, lists.Item1, systemId);
            Fill(MicrophoneDeviceBox, lists.Item2, microphoneId);
        }
        catch (Exception ex) { Notice("无法读取声音设备，请检查 Windows 声音设置后刷新：" + ex.Message); }
        finally
        {
            // Runs on success and failure alike. The UI is unlocked, and the record button is
            // re-enabled only if no recording, start check or close is under way.
            _audioDevicesLoading = false;
            RefreshAudioDevicesButton.IsEnabled = true;
            UpdateAudioOptions();
            if (_runTask is null && !_checkingStart && !_closing)
                RecordButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Binds a device list to a combo box and selects the entry whose Id equals selected. An id
    /// that is no longer present gets a placeholder entry marked as not connected, so an unplugged
    /// device is shown rather than silently replaced. Any exception from here reaches the catch in
    /// LoadAudioDevicesAsync.
    /// </summary>
    static void Fill(System.Windows.Controls.ComboBox box, IReadOnlyList<AudioDeviceInfo> devices, string selected)
    {
        var list = devices.ToList();
        if (selected is not null && list.All(d => d.Id != selected))
            list.Add(new AudioDeviceInfo(selected, "之前选择的设备（未连接，请重新选择）"));
        box.ItemsSource = list;
        box.SelectedItem = list.FirstOrDefault(d => d.Id == selected);
    }

    async void RefreshAudioDevices(object sender, RoutedEventArgs e)
        => await LoadAudioDevicesAsync(SelectedSystemDeviceId, SelectedMicrophoneDeviceId);

    /// <summary>
    /// Changing the source set invalidates a running test, because the test was opened for the old
    /// sources.
    /// </summary>
    void AudioModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_loaded)
            return;
        StopAudioTest();
        UpdateAudioOptions();
    }

    void AudioDeviceChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Assigning ItemsSource in Fill raises SelectionChanged. Those events are ignored while
        // loading, so the reload itself does not stop or reset anything.
        if (!_loaded || _audioDevicesLoading)
            return;
        StopAudioTest();
        UpdateAudioOptions();
    }

    /// <summary>
    /// Enables each device box only when its source is part of the selected set. Meters and status
    /// texts are reset to an untested state, so old levels are never shown for a new choice.
    /// </summary>
    void UpdateAudioOptions()
    {
        SystemDeviceBox.IsEnabled = SelectedAudio.HasFlag(AudioSources.System);
        MicrophoneDeviceBox.IsEnabled = SelectedAudio.HasFlag(AudioSources.Microphone);
        TestAudioButton.IsEnabled = !_audioDevicesLoading && SelectedAudio != AudioSources.None;
        SystemAudioMeter.Value = 0;
        MicrophoneAudioMeter.Value = 0;
        SystemAudioStatus.Text = "系统声音 · " + (SystemDeviceBox.IsEnabled ? "尚未检测" : "未开启");
        MicrophoneAudioStatus.Text = "麦克风 · " + (MicrophoneDeviceBox.IsEnabled ? "尚未检测" : "未开启");
        AudioHint.Text = SelectedAudio == AudioSources.None
            ? "当前选择不录声音，成片不会有音轨。"
            : "点击“检测声音”，播放电脑声音或对麦克风说话，确认电平有变化后开始录制。";
    }

    /// <summary>
    /// Acts as a toggle. If a test is running or opening, the click stops it. Otherwise a new
    /// pipeline is opened off the UI thread for the current sources and devices, and the level
    /// meters then read from it.
    /// </summary>
    async void ToggleAudioTest(object sender, RoutedEventArgs e)
    {
        if (_audioTest is not null || _audioTestOpening)
        { StopAudioTest(); AudioHint.Text = "声音检测已停止。"; return; }
        // No test during a recording, during a device reload, or when no source is selected.
        if (_runTask is not null || _audioDevicesLoading || SelectedAudio == AudioSources.None)
            return;
        // This call's generation. Any StopAudioTest before Start returns will raise
        // _audioTestGeneration past it.
        int generation = ++_audioTestGeneration;
        _audioTestOpening = true;
        TestAudioButton.Content = "停止检测";
        AudioHint.Text = "正在连接所选设备…";
        var test = new AudioPipeline(new RecordingClock(), SelectedAudio,
            SelectedSystemDeviceId, SelectedMicrophoneDeviceId);
        try
        {
            // The TextWriter.Null argument means no log text from the test reaches the UI.
            await Task.Run(() => test.Start(TextWriter.Null));
            // The test was stopped or the window is closing, so this pipeline is discarded instead
            // of being stored.
            if (generation != _audioTestGeneration || _closing) { test.Dispose(); return; }
            _audioTest = test;
            _audioTestUntil = DateTime.UtcNow.AddSeconds(15);
            AudioHint.Text = "检测中（15 秒）· 请播放声音或说话，此过程只显示电平，不保存音频。";
        }
        catch (Exception ex) { test.Dispose(); if (!_closing) Notice("声音检测失败：" + ex.Message); }
        finally { if (generation == _audioTestGeneration) _audioTestOpening = false; }
    }

    /// <summary>
    /// Bumping the generation makes any test still opening dispose itself when its start completes.
    /// Stopping is therefore immediate even mid-open.
    /// </summary>
    void StopAudioTest()
    {
        _audioTestGeneration++;
        _audioTestOpening = false;
        _audioTest?.Dispose();
        _audioTest = null;
        TestAudioButton.Content = "检测声音";
        SystemAudioMeter.Value = 0;
        MicrophoneAudioMeter.Value = 0;
    }

    void UpdateAudioMeters()
    {
        // Ends a test once its 15 seconds are up. The warnings are read before disposing, and an
        // empty warning string counts as success.
        if (_audioTest is not null && DateTime.UtcNow >= _audioTestUntil)
        {
            string warning = _audioTest.Warnings;
            StopAudioTest();
            AudioHint.Text = warning.Length > 0 ? warning : "检测完成，所选音源均检测到声音，可以开始录制。";
        }
        // A running session has priority over a test. Index 0 is shown as the system meter and
        // index 1 as the microphone meter.
        var states = _session?.AudioStatus ?? _audioTest?.Status;
        if (states is null || states.Count == 0)
            return;
        SetMeter(SystemAudioMeter, SystemAudioStatus, states[0]);
        SetMeter(MicrophoneAudioMeter, MicrophoneAudioStatus, states[1]);
        // Only sources the user asked for can raise a problem. Their texts are joined into one
        // hint, such as "label：problem；label：problem".
        var problems = states.Where(s => s.Requested && s.Problem is not null).ToArray();
        if (problems.Length > 0)
            AudioHint.Text = string.Join("；", problems.Select(s => s.Label + "：" + s.Problem));
        else if (_session is not null)
            AudioHint.Text = _session.Clock.IsPaused
                ? "已暂停，暂停期间的声音不会写入录像。"
                : "录制中 · 电平不动时，请检查所选扬声器/耳机、麦克风、应用音量和 Windows 访问权限。";
    }

    /// <summary>
    /// Maps a peak level to the 0..1 meter. With Peak 0.1, 20·log10(0.1) = -20 dB, and 1 + (-20)/60
    /// ≈ 0.67. Peak 1.0 fills the bar. Peak 0.001 (-60 dB) or lower reads 0. A paused session
    /// always shows 0.
    /// </summary>
    void SetMeter(System.Windows.Controls.ProgressBar meter, System.Windows.Controls.TextBlock label, AudioInputStatus state)
    {
        // logarithmic meter from -60..0 dBFS; complete silence remains 0, not -60 dB.
        meter.Value = _session?.Clock.IsPaused == true || state.Peak <= 0.0001f
            ? 0
            : Math.Clamp(1 + 20 * Math.Log10(state.Peak) / 60, 0, 1);
        label.Text = state.Label + " · " + state.Text;
        label.ToolTip = state.DeviceName;
        // A status with a problem turns the label red. Otherwise the label uses the Ink resource.
        label.Foreground = state.Problem is null
            ? (System.Windows.Media.Brush)FindResource("Ink")
            : System.Windows.Media.Brushes.Firebrick;
    }
    internal AppServices Services { get; }
    RecordingSession _session;
    /// <summary>
    /// Non-null exactly while RecordAsync is in progress, countdown included. Many handlers treat
    /// it as "a recording is running".
    /// </summary>
    Task _runTask;
    /// <summary>
    /// Cancels the countdown delay. StopRecording cancels it, so a stop pressed during the
    /// countdown ends as a cancelled recording.
    /// </summary>
    System.Threading.CancellationTokenSource _countdown;
    RecordingToolbar _toolbar;
    CameraWindow _camera;
    PlayerWindow? _player;
    internal PlayerWindow? CurrentPlayer => _player;
    /// <summary>
    /// _allowClose lets the second, real Close pass through OnClosing. _stopping keeps Tick from
    /// overwriting the saving status and blocks pause.
    /// </summary>
    bool _loaded, _allowClose, _closing, _cameraOpening, _stopping;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    IntPtr _handle;
    CaptureRegion? _region;
    /// <summary>
    /// Time of the last free-space check. Tick checks the disk only every 5 seconds.
    /// </summary>
    DateTime _lastWatch;
    ServicesWindow? _servicesWindow;
    /// <summary>
    /// The announcement currently on screen. Comparing its Id and Version keeps ApplyServiceState
    /// from recording the same notice as shown again.
    /// </summary>
    AppNotice? _visibleNotice;
    /// <summary>
    /// True while the pre-start service refresh is awaited. It blocks a second start and keeps
    /// LoadAudioDevicesAsync from re-enabling the button early.
    /// </summary>
    bool _checkingStart;

    /// <summary>
    /// Log writer handed to the session, which runs on the thread pool. Each WriteLine is posted to
    /// the dispatcher so Notice updates the UI on its own thread.
    /// </summary>
    sealed class UiLog(MainWindow window) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value)
        {
            if (value is not null)
                window.Dispatcher.BeginInvoke(() => window.Notice(value));
        }
    }

    public MainWindow() : this(new AppServices(new ClientContext(DesktopSettings.DataDirectory, null, "direct"))) { }

    /// <summary>
    /// Wires settings, analytics and window events. Work that needs loaded controls or a window
    /// handle is deferred to Loaded and SourceInitialized.
    /// </summary>
    internal MainWindow(AppServices services)
    {
        Services = services;
        AnalyticsClient.Store = services.Analytics;
        InitializeComponent();
        // Keeps the window 24 units shorter than the work area, so small screens do not cut off
        // its bottom.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height - 24);
        var settings = DesktopSettings.Load();
        _savedSystemDeviceId = settings.SystemDeviceId;
        _savedMicrophoneDeviceId = settings.MicrophoneDeviceId;
        FolderBox.Text = settings.Folder;
        AudioBox.SelectedIndex = settings.Audio;
        FpsBox.SelectedIndex = settings.Fps;
        QualityBox.SelectedIndex = settings.Quality;
        CountdownBox.SelectedIndex = settings.Countdown;
        CursorCheck.IsChecked = settings.Cursor;
        AnalyticsCheck.IsChecked = settings.Analytics;
        AnalyticsClient.Start(settings.Analytics);
        AnalyticsClient.Track("app_open", "engagement");
        // After load, targets, recordings and devices are listed. Then the service monitor is
        // started and the notice and update state is applied.
        Loaded += (_, _) => { _loaded = true; LoadTargets(); LoadRecordings();
            LoadAudioDevicesAsync(settings.SystemDeviceId, settings.MicrophoneDeviceId);
            Services.Changed += ServicesChanged; Services.StartBackground();
            ApplyServiceState();
            // The marker is written when a recording starts and deleted when RecordAsync ends. If
            // it still exists at startup, the previous recording ended without reaching that
            // cleanup.
            if (File.Exists(DesktopSettings.Marker))
            {
                Notice("上次录制未正常结束。未完成的文件保留在保存目录，可查找带 partial 的文件；它可能无法直接播放。");
                AnalyticsClient.Track("recording_killed", "recording");
                try { File.Delete(DesktopSettings.Marker); } catch { }
            } };
        SourceInitialized += (_, _) =>
        {
            // The handle exists only from this event on. It is needed for the message hook and for
            // the hotkey registrations, whose ids 1 and 2 are what WindowMessage dispatches on.
            _handle = new WindowInteropHelper(this).Handle;
            NativeWindow.ExcludeFromCapture(this);
            HwndSource.FromHwnd(_handle)?.AddHook(WindowMessage);
            bool recordKey = NativeWindow.RegisterHotKey(_handle, 1, 0x0001 | 0x0002 | 0x4000, 0x52);
            bool pauseKey = NativeWindow.RegisterHotKey(_handle, 2, 0x0001 | 0x0002 | 0x4000, 0x50);
            // A failed registration only produces a notice. The buttons and the toolbar still
            // work.
            if (!recordKey || !pauseKey) Notice("部分快捷键已被其他程序占用，仍可使用界面和悬浮条操作。");
        };
        _timer.Tick += Tick;
        _timer.Start();
        Closing += OnClosing;
        // Undoes the subscriptions and registrations made in Loaded and SourceInitialized, using
        // the same handle and hotkey ids.
        Closed += (_, _) =>
        {
            Services.Changed -= ServicesChanged;
            _timer.Stop();
            NativeWindow.UnregisterHotKey(_handle, 1);
            NativeWindow.UnregisterHotKey(_handle, 2);
            HwndSource.FromHwnd(_handle)?.RemoveHook(WindowMessage);
        };
    }

    /// <summary>
    /// Hook for window messages. The hotkey id arrives in wParam, and the returned task of
    /// StartOrStopAsync is not awaited here.
    /// </summary>
    IntPtr WindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == 0x0312) // WM_HOTKEY
        {
            handled = true;
            if (wParam == 1)
                StartOrStopAsync();
            else if (wParam == 2)
                PauseOrResume();
        }
        return 0;
    }

    /// <summary>
    /// Lists monitors, selecting the primary one or else the first, and lists windows, selecting
    /// the first. A failure is shown as a notice and leaves the old lists in place.
    /// </summary>
    void LoadTargets()
    {
        try
        {
            var monitors = CaptureInterop.ListMonitors();
            MonitorBox.ItemsSource = monitors;
            MonitorBox.SelectedItem = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.FirstOrDefault();
            WindowBox.ItemsSource = WindowInfo.List();
            WindowBox.SelectedIndex = 0;
        }
        catch (Exception ex) { Notice(ex.Message); }
    }

    void RefreshTargets(object sender, RoutedEventArgs e) => LoadTargets();
    /// <summary>
    /// Index 0 records a monitor, 1 a single window, 2 a region of a monitor. The camera option is
    /// turned off for single-window capture, since the camera window is meant to be moved into the
    /// recorded screen or region.
    /// </summary>
    void ModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_loaded) return;
        bool window = ModeBox.SelectedIndex == 1, region = ModeBox.SelectedIndex == 2;
        MonitorBox.Visibility = window ? Visibility.Collapsed : Visibility.Visible;
        WindowBox.Visibility = window ? Visibility.Visible : Visibility.Collapsed;
        SelectRegionButton.Visibility = region ? Visibility.Visible : Visibility.Collapsed;
        RefreshButton.Visibility = region ? Visibility.Collapsed : Visibility.Visible;
        RegionLabel.Visibility = region ? Visibility.Visible : Visibility.Collapsed;
        CameraCheck.IsEnabled = !window;
        if (window) CameraCheck.IsChecked = false;
        UpdateRegionLabel();
    }

    /// <summary>
    /// A region belongs to the monitor it was drawn on, so any monitor change discards it.
    /// </summary>
    void MonitorChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        _region = null;
        if (_loaded) UpdateRegionLabel();
    }

    void UpdateRegionLabel()
    {
        RegionLabel.Text = _region is { } r
            ? $"已选择 {r.Width} × {r.Height} 像素，左上角 ({r.X}, {r.Y})"
            : "请选择当前显示器中的录制区域。";
    }

    /// <summary>
    /// Hides the main window while the region picker runs, so the window does not cover the screen
    /// being framed. The finally block brings it back even if the picker throws.
    /// </summary>
    void SelectRegion(object sender, RoutedEventArgs e)
    {
        if (MonitorBox.SelectedItem is not MonitorInfo monitor)
            return;
        Hide();
        try
        {
            var picker = new RegionWindow(monitor);
            if (picker.ShowDialog() == true)
                _region = picker.Region;
        }
        finally { Show(); Activate(); UpdateRegionLabel(); }
    }

    /// <summary>
    /// Opens or closes the camera window as the checkbox changes. Setting IsChecked back to false
    /// inside this method raises this handler again, and the _cameraOpening check makes that call
    /// return at once.
    /// </summary>
    async void CameraChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (!_loaded || _cameraOpening) return;
        if (CameraCheck.IsChecked != true)
        {
            _camera?.Close(); _camera = null; return;
        }
        _cameraOpening = true;
        // Recording is held off until the camera has either started or failed.
        RecordButton.IsEnabled = false;
        var camera = new CameraWindow();
        _camera = camera;
        // The handler clears the field only if this camera is still the current one, so closing an
        // old window never unchecks a newer one.
        camera.Closed += (_, _) => { if (_camera == camera) { _camera = null; CameraCheck.IsChecked = false; } };
        try
        {
            camera.Show();
            await camera.StartAsync();
            Notice("摄像头窗口可拖动、缩放和镜像。请将它移入录制屏幕或所选区域。");
        }
        catch (Exception ex)
        {
            camera.Close(); _camera = null; CameraCheck.IsChecked = false;
            Notice("摄像头未开启：" + ex.Message);
        }
        finally { _cameraOpening = false; RecordButton.IsEnabled = true; }
    }

    async void ToggleRecord(object sender, RoutedEventArgs e) => await StartOrStopAsync();

    /// <summary>
    /// The same entry point is used by the button and the hotkey. A running recording is stopped.
    /// Otherwise services are refreshed, and the start is refused if they report a block reason.
    /// </summary>
    async Task StartOrStopAsync()
    {
        // No start or stop while the camera opens, the window closes, or devices reload.
        if (_cameraOpening || _closing || _audioDevicesLoading) return;
        if (_runTask is not null) { StopRecording(); return; }
        if (_checkingStart) return;
        _checkingStart = true; RecordButton.IsEnabled = false;
        // Refreshes service state before a start. A cancelled refresh ends the attempt without a
        // notice.
        try { await Services.RefreshAsync(false); }
        catch (OperationCanceledException) { return; }
        finally { _checkingStart = false; RecordButton.IsEnabled = true; }
        if (_closing)
            return;
        ApplyServiceState();
        if (Services.StartBlockReason is { } block) { Notice(block); return; }
        // Stored before awaiting, so handlers that run during the recording see it as in progress.
        _runTask = RecordAsync();
        try { await _runTask; } finally { _runTask = null; }
    }

    /// <summary>
    /// Stop request used by the button, the toolbar, the hotkey, the disk check and closing. It
    /// only signals. RecordAsync's finally block does the cleanup once the session returns.
    /// </summary>
    void StopRecording()
    {
        _stopping = true;
        _countdown?.Cancel();
        _session?.Stop();
        StatusText.Text = "正在保存，请稍候…";
        RecordButton.IsEnabled = false;
        PauseButton.IsEnabled = false;
    }

    /// <summary>
    /// Validates the inputs, builds the options, runs the countdown and the session, and reports
    /// the result. Whatever happens, its finally block returns the window to idle.
    /// </summary>
    async Task RecordAsync()
    {
        NoticeText.Visibility = Visibility.Collapsed;
        StopAudioTest();
        _player?.PausePlayback();
        UiLog? log = null;
        bool markerWritten = false;
        try
        {
            // Auto-stop minutes are parsed with the invariant culture and must lie in 0..1440. A
            // value of 0 later becomes a null time limit.
            if (!double.TryParse(MinutesBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes)
                || !double.IsFinite(minutes) || minutes is < 0 or > 1440)
                throw new ArgumentException("自动停止时间请输入 0～1440 分钟。");
            bool fixedWindow = ModeBox.SelectedIndex == 1;
            var monitor = MonitorBox.SelectedItem as MonitorInfo;
            if (!fixedWindow && monitor is null)
                throw new ArgumentException("没有可用显示器，请连接显示器后刷新。");
            // Region mode needs a region selected earlier. Other modes pass null, and the whole
            // capture item is recorded.
            CaptureRegion? region = ModeBox.SelectedIndex == 2 ? _region ?? throw new ArgumentException("请先框选录制区域。") : null;
            var item = fixedWindow
                ? CaptureInterop.CreateItemForWindow((WindowBox.SelectedItem as WindowInfo ?? throw new ArgumentException("请先选择一个非最小化窗口。")).Handle)
                : CaptureInterop.CreateItemForMonitor(monitor!.Handle);
            // Checks the region against the captured item's size before anything is written.
            region?.Validate(item.Size.Width, item.Size.Height);

            string folder = Path.GetFullPath(FolderBox.Text);
            Directory.CreateDirectory(folder);
            // Local timestamp plus the first 6 hex digits of a new GUID. Two starts within one
            // second still get different names.
            string output = Path.Combine(folder, $"极简录屏_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..6]}.mp4");
            SaveSettings();
            AnalyticsClient.Start(AnalyticsCheck.IsChecked == true);
            // Bitrate is width × height × fps × quality multiplier, clamped to 0.5–80 Mbit/s. For
            // 1920×1080 at 30 fps with 0.12: 2,073,600 × 30 × 0.12 ≈ 7.46 Mbit/s. A 3840×2160 area
            // at 60 fps with 0.20 gives ≈ 99.5 Mbit/s, clamped to 80,000,000.
            int fps = FpsBox.SelectedIndex == 1 ? 60 : 30;
            double multiplier = new[] { 0.07, 0.12, 0.20 }[QualityBox.SelectedIndex];
            uint bitrate = (uint)Math.Clamp(((double)(region?.Width ?? item.Size.Width) *
                (region?.Height ?? item.Size.Height)) * fps * multiplier, 500_000, 80_000_000);
            var audioSources = new[] { AudioSources.SystemAndMicrophone, AudioSources.System, AudioSources.Microphone, AudioSources.None }[AudioBox.SelectedIndex];
            var options = new RecordingOptions(item, output, audioSources, (uint)fps, bitrate,
                CursorCheck.IsChecked == true, minutes > 0 ? TimeSpan.FromMinutes(minutes) : null, region,
                SelectedSystemDeviceId, SelectedMicrophoneDeviceId);

            SettingsPanel.IsEnabled = false;
            RecordButton.Content = "取消倒计时";
            _stopping = false;
            _countdown = new System.Threading.CancellationTokenSource();
            // Countdown of 0, 3 or 5 seconds. Cancelling the token during a delay throws
            // OperationCanceledException, which the catch below reports as a cancelled recording.
            int seconds = new[] { 0, 3, 5 }[CountdownBox.SelectedIndex];
            for (; seconds > 0; seconds--)
            {
                TimerText.Text = seconds.ToString();
                StatusText.Text = "即将开始录制…";
                await Task.Delay(1000, _countdown.Token);
            }
            // Catches a cancellation that arrived after the last delay finished, or with no
            // countdown at all.
            _countdown.Token.ThrowIfCancellationRequested();
            // Service state may have changed during the countdown, so the block reason is checked
            // again right before capture starts.
            string? blockReason = Services.StartBlockReason;
            if (blockReason is not null)
                throw new InvalidOperationException(blockReason);

            _session = new RecordingSession();
            _toolbar = new RecordingToolbar(PauseOrResume, StopRecording, ShowMain);
            _toolbar.Show();
            Directory.CreateDirectory(DesktopSettings.DataDirectory);
            // Writes the marker with the output path and start time. markerWritten is set only
            // after this succeeds, and finally deletes the marker only when it is true.
            File.WriteAllText(DesktopSettings.Marker,
                System.Text.Json.JsonSerializer.Serialize(new { output, startedAt = DateTimeOffset.Now }));
            markerWritten = true;
            RecordButton.Content = "■  停止并保存";
            StatusText.Text = "正在启动录制…";
            // The main window is minimized during capture. The toolbar offers pause, stop and a
            // way back to this window.
            WindowState = WindowState.Minimized;
            log = new UiLog(this);
            // The session runs on the thread pool. The code after this await resumes on the UI
            // thread.
            RecordingResult result = await Task.Run(() => _session.RunAsync(options, log));
            StatusText.Text = $"已保存 · {result.Width} × {result.Height} · {result.Duration.TotalSeconds:F1} 秒 · 声音：{result.Audio}";
            TimerText.Text = result.Duration.ToString(@"hh\:mm\:ss");
            if (result.Notice is { Length: > 0 })
                Notice(result.Notice);
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消录制";
            TimerText.Text = "00:00:00";
        }
        catch (Exception ex)
        {
            StatusText.Text = "未完成录制";
            Notice(ex.Message);
            AnalyticsClient.Track("recording_error", "recording", new Dictionary<string, object?> { ["errorType"] = ex.GetType().Name, ["hresult"] = ex.HResult });
        }
        finally
        {
            log?.Dispose();
            if (markerWritten)
            {
                try { File.Delete(DesktopSettings.Marker); } catch { }
            }
            _session?.Dispose();
            _session = null;
            _countdown?.Dispose();
            _countdown = null;
            _toolbar?.Finish();
            _toolbar = null;
            _stopping = false;
            SettingsPanel.IsEnabled = true;
            RecordButton.Content = "●  开始录制";
            RecordButton.IsEnabled = true;
            PauseButton.IsEnabled = false;
            PauseButton.Content = "暂停";
            // While closing, the window is not shown again and the list is not reloaded.
            if (!_closing)
            {
                ShowMain();
                LoadRecordings();
                RecordingsList.BringIntoView();
            }
            AnalyticsClient.FlushAsync();
        }
    }

    void TogglePause(object sender, RoutedEventArgs e) => PauseOrResume();

    /// <summary>
    /// Pause is ignored until the clock has an origin, meaning recording has really started, and
    /// while stopping.
    /// </summary>
    void PauseOrResume()
    {
        if (_session is null || _stopping || !_session.Clock.HasOrigin)
            return;
        if (_session.Clock.IsPaused)
            _session.Resume();
        else
            _session.Pause();
        PauseButton.Content = _session.Clock.IsPaused ? "继续" : "暂停";
    }

    /// <summary>
    /// Runs every 200 ms. Meters always update; the rest applies only while a session exists.
    /// </summary>
    void Tick(object sender, EventArgs e)
    {
        UpdateAudioMeters();
        if (_session is null)
            return;
        var clock = _session.Clock;
        TimerText.Text = clock.Elapsed.ToString(@"hh\:mm\:ss");
        _toolbar?.Update(clock.Elapsed, clock.IsPaused, _stopping || clock.IsStopped, clock.HasOrigin);
        _toolbar?.UpdateAudio(_session.AudioStatus, clock.IsPaused);
        // After a stop request, StatusText keeps the saving message, and the pause button stays
        // disabled.
        if (!_stopping)
        {
            PauseButton.IsEnabled = clock.HasOrigin && !clock.IsStopped;
            StatusText.Text = clock.IsStopped ? "正在保存…" :
                clock.IsPaused ? "已暂停 · 暂停时间不会计入录像" :
                clock.HasOrigin ? "正在录制 · Ctrl+Alt+P 暂停" : "正在启动录制…";
        }
        // The free-space check runs at most once every 5 seconds.
        if (DateTime.UtcNow - _lastWatch < TimeSpan.FromSeconds(5)) return;
        _lastWatch = DateTime.UtcNow;
        try
        {
            string? root = Path.GetPathRoot(FolderBox.Text);
            // 200L << 20 is 209,715,200 bytes (200 MB). Below that, the recording is stopped and
            // saved. An invalid folder text or unavailable drive throws, and the catch below skips
            // the check.
            if (root is not null && new DriveInfo(root).AvailableFreeSpace < 200L << 20)
            {
                Notice("磁盘剩余空间不足 200 MB，正在停止并保存当前录像。");
                StopRecording();
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException) { }
    }

    void ShowMain()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Writes the current control values to settings. The device ids go through the Selected…
    /// properties, so saved ids survive while the device lists are empty.
    /// </summary>
    void SaveSettings() => new DesktopSettings
    {
        Folder = FolderBox.Text,
        Audio = AudioBox.SelectedIndex,
        SystemDeviceId = SelectedSystemDeviceId,
        MicrophoneDeviceId = SelectedMicrophoneDeviceId,
        Fps = FpsBox.SelectedIndex,
        Quality = QualityBox.SelectedIndex,
        Countdown = CountdownBox.SelectedIndex,
        Cursor = CursorCheck.IsChecked == true,
        Analytics = AnalyticsCheck.IsChecked == true
    }.Save();

    /// <summary>
    /// Applies the new analytics choice before saving and flushing, so the flush follows the new
    /// setting.
    /// </summary>
    void AnalyticsChanged(object sender, RoutedEventArgs e)
    {
        if (!_loaded)
            return;
        AnalyticsClient.Start(AnalyticsCheck.IsChecked == true);
        try { SaveSettings(); } catch (Exception ex) { Notice("设置未能保存：" + ex.Message); }
        AnalyticsClient.FlushAsync();
    }

    /// <summary>
    /// Changed may be raised from any thread. The state is applied on the UI thread and is skipped
    /// once closing has begun.
    /// </summary>
    void ServicesChanged()
    {
        if (!_closing)
            Dispatcher.BeginInvoke(ApplyServiceState);
    }

    /// <summary>
    /// Shows the block reason in red if there is one; otherwise it shows an update hint or the
    /// default text. It also shows the service notice at most once per Id and Version.
    /// </summary>
    internal void ApplyServiceState()
    {
        var block = Services.StartBlockReason;
        ServiceStatus.Text = block ?? (Services.State.Update?.Available == true
            ? "发现新版本 " + Services.State.Update.LatestVersionName + "，可打开“版本与服务”下载。"
            : "随机安装编号用于版本和使用状态检查 · 匿名使用统计可选");
        ServiceStatus.Foreground = block is null ? (System.Windows.Media.Brush)FindResource("Muted") : System.Windows.Media.Brushes.Firebrick;
        var notice = Services.State.Control?.Notice;
        if (notice is null)
        { Announcement.Visibility = Visibility.Collapsed; _visibleNotice = null; return; }
        if (_visibleNotice?.Id == notice.Id && _visibleNotice.Version == notice.Version) return;
        try
        {
            // A notice the services decide not to show hides the banner. NoticeShown(notice,
            // false) records that it was displayed, and true is passed later once the user acts on
            // it.
            if (!Services.ShouldShowNotice(notice))
            { Announcement.Visibility = Visibility.Collapsed; _visibleNotice = null; return; }
            Services.NoticeShown(notice, false);
            _visibleNotice = notice;
            AnnouncementText.Text = notice.Title + "\n" + notice.Body;
            Announcement.Visibility = Visibility.Visible;
            AnnouncementAction.Content = notice.Positive ?? "查看详情";
            // Each button is hidden when its label is null or blank, so a notice may show only one
            // button or none.
            AnnouncementAction.Visibility = string.IsNullOrWhiteSpace(notice.Positive) ? Visibility.Collapsed : Visibility.Visible;
            AnnouncementDismiss.Content = notice.Negative ?? "知道了";
            AnnouncementDismiss.Visibility = notice.Negative is null ? Visibility.Collapsed : Visibility.Visible;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice("公告状态暂时无法保存。");
        }
    }

    void ShowServices(object sender, RoutedEventArgs e)
    {
        if (_servicesWindow is not null)
        { _servicesWindow.Activate(); return; }
        // A single services window is kept. The delegate lets it ask whether a recording is
        // running.
        _servicesWindow = new ServicesWindow(Services, () => _runTask is not null) { Owner = this };
        _servicesWindow.Closed += (_, _) => _servicesWindow = null;
        _servicesWindow.Show();
    }

    void OpenAnnouncement(object sender, RoutedEventArgs e)
    {
        try
        {
            var notice = _visibleNotice;
            if (notice is null) return;
            // URL opens the notice's own link. MARKET opens the download link. Any other action
            // just marks the notice handled and closes the banner.
            if (notice.PositiveAction?.Equals("URL", StringComparison.OrdinalIgnoreCase) == true)
                ServicesWindow.OpenLink(notice.PositiveUrl);
            else if (notice.PositiveAction?.Equals("MARKET", StringComparison.OrdinalIgnoreCase) == true)
                ServicesWindow.OpenLink(Services.State.DownloadUrl);
            Services.NoticeShown(notice, true);
            _visibleNotice = null;
            Announcement.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex) { Notice(ex.Message); }
    }

    void DismissAnnouncement(object sender, RoutedEventArgs e)
    {
        try
        {
            var notice = _visibleNotice;
            // Only notices that carry a Negative label can be dismissed. The button is hidden for
            // the others.
            if (notice?.Negative is not null)
            {
                Services.NoticeShown(notice, true);
                _visibleNotice = null;
                Announcement.Visibility = Visibility.Collapsed;
            }
        }
        catch (IOException) { Notice("暂时无法保存公告状态。"); }
    }

    void ChooseFolder(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "选择录像保存位置",
            InitialDirectory = FolderBox.Text
        };
        if (dialog.ShowDialog(this) == true)
        {
            FolderBox.Text = dialog.FolderName;
            LoadRecordings();
        }
    }

    void OpenFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(FolderBox.Text);
            Process.Start(new ProcessStartInfo(FolderBox.Text) { UseShellExecute = true });
        }
        catch (Exception ex) { Notice(ex.Message); }
    }

    void RefreshRecordings(object sender, RoutedEventArgs e) => LoadRecordings();

    /// <summary>
    /// Lists up to 50 .mp4 files, newest first, from the save folder. Names containing ".partial-"
    /// are skipped. Size is shown as bytes / 1,048,576 with one decimal, so 15,728,640 bytes shows
    /// as "15.0 MB".
    /// </summary>
    void LoadRecordings()
    {
        try
        {
            var items = Directory.Exists(FolderBox.Text)
                ? new DirectoryInfo(FolderBox.Text).EnumerateFiles("*.mp4")
                    .Where(f => !f.Name.Contains(".partial-", StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(f => f.LastWriteTime)
                    .Take(50)
                    .Select(f => new RecordingFile(f.FullName, f.Name, f.LastWriteTime.ToString("yyyy/MM/dd HH:mm"),
                        $"{f.Length / 1_048_576.0:F1} MB"))
                    .ToList()
                : [];
            RecordingsList.ItemsSource = items;
            EmptyText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { Notice("无法读取录像列表：" + ex.Message); }
    }

    /// <summary>
    /// Double-click handler for the list. It walks up from the clicked element to its row, but
    /// returns if it meets a button on the way, because the row's play button handles its own
    /// click.
    /// </summary>
    void PlayRecording(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left)
            return;
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not System.Windows.Controls.ListBoxItem)
        {
            if (source is System.Windows.Controls.Primitives.ButtonBase)
                return;
            // Visual and Visual3D elements go up through the visual tree. Content elements such as
            // text runs go up through their logical parent, because VisualTreeHelper.GetParent
            // accepts only visuals.
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : (source as System.Windows.FrameworkContentElement)?.Parent;
        }
        if (source is System.Windows.Controls.ListBoxItem { Content: RecordingFile file })
        {
            OpenRecording(file);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Refuses playback during a recording. A single player window is reused, and a missing file
    /// shows a notice.
    /// </summary>
    internal void OpenRecording(RecordingFile file)
    {
        try
        {
            if (_runTask is not null)
            { Notice("请先结束录制，再播放录像，避免播放器声音录入当前录像。"); return; }
            if (!File.Exists(file.Path))
                throw new FileNotFoundException("录像已被移动或删除，请刷新列表。", file.Path);
            if (_player is null)
            {
                _player = new PlayerWindow(file.Path) { Owner = this };
                _player.Closed += (_, _) => _player = null;
                _player.Show();
            }
            else
            {
                _player.LoadFile(file.Path);
                _player.WindowState = WindowState.Normal;
                _player.Activate();
            }
        }
        catch (Exception ex) { Notice("无法播放：" + ex.Message); }
    }

    void PlayFromButton(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingFile file })
            OpenRecording(file);
        // Marks the click handled whether or not a file was found.
        e.Handled = true;
    }

    void PlayFromMenu(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: RecordingFile file })
            OpenRecording(file);
    }

    /// <summary>
    /// Builds a row's context menu once; Loaded may fire again for the same row. Its DataContext is
    /// bound to the placement target's, so the menu items carry the row's RecordingFile for their
    /// handlers.
    /// </summary>
    void RecordingRowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.ListBoxItem row || row.ContextMenu is not null)
            return;
        var menu = new System.Windows.Controls.ContextMenu();
        menu.SetBinding(DataContextProperty, new System.Windows.Data.Binding("PlacementTarget.DataContext")
        {
            RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.Self)
        });
        var play = new System.Windows.Controls.MenuItem { Header = "播放" };
        play.Click += PlayFromMenu;
        var location = new System.Windows.Controls.MenuItem { Header = "打开所在位置" };
        location.Click += OpenRecordingLocation;
        System.Windows.Automation.AutomationProperties.SetAutomationId(location, "OpenRecordingLocationMenu");
        var system = new System.Windows.Controls.MenuItem { Header = "使用系统播放器打开" };
        system.Click += OpenWithSystemPlayer;
        menu.Items.Add(play);
        menu.Items.Add(location);
        menu.Items.Add(system);
        row.ContextMenu = menu;
    }

    /// <summary>
    /// Selects and focuses the row before its context menu opens, so the menu acts on the row that
    /// was clicked.
    /// </summary>
    void SelectRecordingOnRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is System.Windows.Controls.ListBoxItem row)
        {
            row.IsSelected = true;
            row.Focus();
        }
    }

    void OpenRecordingLocation(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RecordingFile file })
            return;
        try { RecordingFileActions.OpenLocation(file.Path); }
        catch (Exception ex) { Notice("无法打开所在位置：" + ex.Message); }
    }

    void OpenWithSystemPlayer(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: RecordingFile file })
            return;
        try
        {
            if (!File.Exists(file.Path))
                throw new FileNotFoundException("录像已被移动或删除。");
            Process.Start(new ProcessStartInfo(file.Path) { UseShellExecute = true });
        }
        catch (Exception ex) { Notice("无法打开录像：" + ex.Message); }
    }

    /// <summary>
    /// A single notice area; each call replaces the previous message. RecordAsync hides it again
    /// when a new recording starts.
    /// </summary>
    void Notice(string text)
    {
        NoticeText.Text = text;
        NoticeText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Cancels the first close request and runs the shutdown: stop the test, player and recording,
    /// wait for saving, close the camera, save settings, and stop services. It then closes again
    /// with _allowClose set, so that second close passes through.
    /// </summary>
    async void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_allowClose)
            return;
        e.Cancel = true;
        // Further close requests during shutdown are cancelled and ignored.
        if (_closing)
            return;
        _closing = true;
        try
        {
            StopAudioTest();
            _player?.Close();
            StopRecording();
            if (_runTask is not null)
                await _runTask;
            _camera?.Close();
            try { SaveSettings(); } catch { }
            _servicesWindow?.Close();
            await Services.StopAsync();
        }
        finally
        {
            // Services are disposed even if a step above threw. The global analytics store is
            // cleared only if it still points at this window's store.
            Services.Dispose();
            if (AnalyticsClient.Store == Services.Analytics)
                AnalyticsClient.Store = null;
            _allowClose = true;
            Close();
        }
    }
}
