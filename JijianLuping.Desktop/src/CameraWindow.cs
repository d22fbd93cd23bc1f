/*
 * Shows the live colour webcam picture in a small, topmost, borderless window that is built
 * entirely in code. StartAsync runs a single initialization that finds a colour source, opens the
 * camera exclusively and starts a frame reader. For each frame, OnFrame copies the pixels on the
 * reader's thread and posts them to the dispatcher, which sets them as the image source. The _busy
 * flag keeps at most one frame in flight, and _closing stops new work. The Closing handler cancels
 * the first close, releases the reader and the capture, and then closes the window again.
 */
using System.IO;
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Storage.Streams;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JijianLuping.Desktop;

internal sealed class CameraWindow : Window
{
    private readonly System.Windows.Controls.Image _image;
    private readonly TextBlock _status;
    private readonly MediaCapture _capture;
    private MediaFrameReader? _reader;
    private Task? _initialization;
    /// <summary>
    /// Holds 0 or 1 and is changed only through Interlocked. It is 1 from the moment a frame is
    /// taken until the UI thread has shown that frame or an error path resets it.
    /// </summary>
    private int _busy;
    /// <summary>
    /// Read on frame-reader threads and written on the UI thread, which is why it is volatile.
    /// </summary>
    private volatile bool _closing;
    /// <summary>
    /// Becomes true only after cleanup, so that the second Close call gets past the cancel in the
    /// Closing handler.
    /// </summary>
    private bool _allowClose;

    internal bool HasPreviewFrame => _image.Source is not null;

    public CameraWindow()
    {
        _image = new System.Windows.Controls.Image { Stretch = Stretch.UniformToFill };
        _status = new TextBlock
        {
            Text = "正在打开摄像头…",
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(12)
        };
        _capture = new MediaCapture();
        Title = "极简录屏 · 摄像头";
        Width = 280;
        Height = 210;
        MinWidth = 160;
        MinHeight = 120;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        ShowInTaskbar = false;
        Background = Brushes.Black;
        // Places the window 30 pixels in from the bottom-right corner of the work area. For
        // example, with a right edge of 1920, Left is 1920 - 280 - 30 = 1610.
        Left = SystemParameters.WorkArea.Right - Width - 30;
        Top = SystemParameters.WorkArea.Bottom - Height - 30;

        var grid = new Grid();
        grid.ClipToBounds = true;
        var closeButton = new Button { Content = "×", Padding = new Thickness(8, 3, 8, 3), FontSize = 11 };
        var mirrorButton = new Button { Content = "镜像", Padding = new Thickness(6, 3, 6, 3), FontSize = 11 };
        var controls = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0.85
        };
        controls.Children.Add(mirrorButton);
        controls.Children.Add(closeButton);
        grid.Children.Add(_image);
        grid.Children.Add(_status);
        grid.Children.Add(controls);
        mirrorButton.Click += (_, _) =>
        {
            _image.RenderTransformOrigin = new Point(0.5, 0.5);
            // Toggles the flip: a negative ScaleX goes back to identity, and anything else is
            // mirrored horizontally around the centre origin set above.
            _image.RenderTransform = _image.RenderTransform is ScaleTransform { ScaleX: < 0 }
                ? Transform.Identity
                : new ScaleTransform(-1, 1);
        };
        closeButton.Click += (_, _) => Close();
        // 整个窗口都能拖动（Topmost 且无边框，拖拽是唯一的移动方式；按钮上的点击不拖动）
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (e.OriginalSource is not Button) DragMove();
        };
        Content = grid;
        Closing += async (_, e) =>
        {
            if (_allowClose)
            {
                return;
            }
            // Must be set before the first await, because WPF reads e.Cancel as soon as the
            // handler yields.
            e.Cancel = true;
            // Extra close requests that arrive during cleanup are ignored.
            if (_closing)
            {
                return;
            }
            _closing = true;
            if (_initialization is not null)
            {
                // Waits so that the reader cannot be created after cleanup has run. Errors are
                // swallowed here, including the OperationCanceledException that InitializeAsync
                // throws when _closing is set.
                try { await _initialization; } catch { }
            }

            if (_reader is not null)
            {
                _reader.FrameArrived -= OnFrame;
                try { await _reader.StopAsync(); } catch { }
                _reader.Dispose();
                _reader = null;
            }
            _capture.Dispose();
            _allowClose = true;
            // This runs the Closing handler again, and because _allowClose is now true, the window
            // really closes. It is posted, since WPF refuses Close while this close is still under
            // way, which is the case when no await above yielded.
            Dispatcher.BeginInvoke(Close);
        };
    }

    /// <summary>
    /// The ??= operator caches the task, so repeated calls and the Closing handler all share one
    /// initialization.
    /// </summary>
    public Task StartAsync() => _initialization ??= InitializeAsync();

    private async Task InitializeAsync()
    {
        var source = await MediaFrameSourceGroup.FindAllAsync();
        var group = source.FirstOrDefault(g => g.SourceInfos.Any(i => i.SourceKind == MediaFrameSourceKind.Color))
            ?? throw new InvalidOperationException("未找到摄像头。请连接摄像头并检查 Windows 的相机访问设置。");
        // The window may start closing during any await, so each await is followed by a check that
        // stops setup before more resources are taken.
        if (_closing)
        {
            throw new OperationCanceledException();
        }

        // With the CPU memory preference, frames arrive with a SoftwareBitmap that OnFrame can
        // read.
        await _capture.InitializeAsync(new MediaCaptureInitializationSettings
        {
            SourceGroup = group,
            SharingMode = MediaCaptureSharingMode.ExclusiveControl,
            StreamingCaptureMode = StreamingCaptureMode.Video,
            MemoryPreference = MediaCaptureMemoryPreference.Cpu
        });
        if (_closing)
        {
            throw new OperationCanceledException();
        }

        var frameSource = _capture.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
            ?? throw new InvalidOperationException("摄像头没有可用的彩色预览。");
        _reader = await _capture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
        if (_closing)
        {
            throw new OperationCanceledException();
        }
        // Realtime mode lets the reader drop frames when handling falls behind.
        _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
        _reader.FrameArrived += OnFrame;
        var status = await _reader.StartAsync();
        if (status != MediaFrameReaderStartStatus.Success)
        {
            throw new InvalidOperationException($"无法启动摄像头：{status}");
        }
        _capture.Failed += (_, args) => Dispatcher.BeginInvoke(() => _status.Text = "摄像头已断开，请重新开启预览。");
    }

    private void OnFrame(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // Exchange sets the flag to 1 and returns the old value. A nonzero old value means a frame
        // is still pending, so this one is dropped.
        if (_closing || Interlocked.Exchange(ref _busy, 1) != 0)
        {
            return;
        }
        try
        {
            using var reference = sender.TryAcquireLatestFrame();
            using var source = reference?.VideoMediaFrame?.SoftwareBitmap;
            if (source is null)
            {
                // Every path that does not post to the dispatcher must clear the flag itself, or
                // every later frame would be dropped.
                Interlocked.Exchange(ref _busy, 0);
                return;
            }
            // Converts to premultiplied BGRA so the bytes match the Pbgra32 format used below.
            using var bitmap = SoftwareBitmap.Convert(source, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
            var width = bitmap.PixelWidth;
            var height = bitmap.PixelHeight;
            // Allocates 4 bytes per pixel, so 640×480 needs 1,228,800 bytes. The checked
            // arithmetic turns an overflow into an exception that the catch handles.
            var pixels = new byte[checked(width * height * 4)];
            var buffer = new Windows.Storage.Streams.Buffer((uint)pixels.Length);
            bitmap.CopyToBuffer(buffer);
            using var reader = DataReader.FromBuffer(buffer);
            reader.ReadBytes(pixels);

            // The pixels are already in a managed array, so the native bitmaps can be disposed
            // before this delegate runs.
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    if (_closing)
                    {
                        return;
                    }
                    _image.Source = BitmapSource.Create(width, height, 96, 96, PixelFormats.Pbgra32, null,
                        pixels, width * 4);
                    _status.Text = "";
                }
                finally
                {
                    // The flag is cleared only after the frame is displayed, which throttles
                    // capture to the UI's pace.
                    Interlocked.Exchange(ref _busy, 0);
                }
            });
        }
        catch (Exception)
        {
            // Clears the flag so later frames can retry, and shows a message unless the window is
            // closing.
            Interlocked.Exchange(ref _busy, 0);
            if (!_closing)
            {
                Dispatcher.BeginInvoke(() => _status.Text = "暂时无法获取摄像头画面。");
            }
        }
    }
}
