/*
 * Shows a dimmed overlay over one monitor as a dialog, where the user drags out a rectangle. On
 * release, the drag is converted to pixel coordinates relative to that monitor and stored in
 * Region, and DialogResult is set to true. Escape ends the dialog with false instead.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using JijianLuping.Core.Interop;

namespace JijianLuping.Desktop;

internal sealed class RegionWindow : Window
{
    private readonly MonitorInfo _monitor;
    private readonly Canvas _canvas;
    private readonly Rectangle _selection;
    private readonly TextBlock _label;
    private Point? _start;
    public CaptureRegion? Region { get; private set; }
    public RegionWindow(MonitorInfo monitor)
    {
        _monitor = monitor;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize; ShowInTaskbar = false; AllowsTransparency = true;
        Background = new SolidColorBrush(Color.FromArgb(100, 0, 0, 0)); Topmost = true; Cursor = Cursors.Cross;
        _canvas = new Canvas(); _selection = new Rectangle { Stroke = Brushes.White, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(45, 100, 100, 255)) };
        _label = new TextBlock { Text = "拖动选择录制区域 · Esc 取消", Foreground = Brushes.White, FontSize = 22, Background = new SolidColorBrush(Color.FromArgb(210, 24, 35, 55)), Padding = new Thickness(18, 12, 18, 12) };
        Content = _canvas; _canvas.Children.Add(_selection); _canvas.Children.Add(_label); Canvas.SetLeft(_label, 24); Canvas.SetTop(_label, 24);
        // The overlay is sized to the monitor only once its handle exists, so it covers exactly
        // that screen.
        SourceInitialized += (_, _) => { NativeWindow.Place(this, monitor.Left, monitor.Top, monitor.Width, monitor.Height); NativeWindow.ExcludeFromCapture(this); };
        KeyDown += (_, e) => { if (e.Key == Key.Escape) { DialogResult = false; Close(); } };
        // Capturing the mouse keeps move and release events coming to this window for the whole
        // drag.
        MouseLeftButtonDown += (_, e) => { _start = e.GetPosition(_canvas); CaptureMouse(); };
        MouseMove += (_, e) =>
        {
            if (_start is not { } s) return;
            var p = e.GetPosition(_canvas);
            // Using Min and Abs lets the drag go in any direction, with the start point at any
            // corner.
            Canvas.SetLeft(_selection, Math.Min(s.X, p.X)); Canvas.SetTop(_selection, Math.Min(s.Y, p.Y));
            _selection.Width = Math.Abs(p.X - s.X); _selection.Height = Math.Abs(p.Y - s.Y);
        };
        MouseLeftButtonUp += (_, e) =>
        {
            if (_start is not { } start) return;
            ReleaseMouseCapture();
            var a = _canvas.PointToScreen(start);
            var b = _canvas.PointToScreen(e.GetPosition(_canvas));
            int left = (int)Math.Clamp(Math.Min(a.X, b.X) - _monitor.Left, 0, monitor.Width);
            int top = (int)Math.Clamp(Math.Min(a.Y, b.Y) - _monitor.Top, 0, monitor.Height);
            int right = (int)Math.Clamp(Math.Max(a.X, b.X) - _monitor.Left, 0, monitor.Width);
            int bottom = (int)Math.Clamp(Math.Max(a.Y, b.Y) - _monitor.Top, 0, monitor.Height);
            // Clamping keeps the region inside the monitor, and & ~1 rounds each size down to an
            // even number. For example, with Left 1920, a drag from x 2000 to 2301 gives left 80
            // and right 381, so the width is 301, stored as 300.
            int w = (right - left) & ~1, h = (bottom - top) & ~1;
            // A plain click, or a drag under two pixels in either direction, clears the start
            // point and leaves the overlay open for another try.
            if (w < 2 || h < 2) { _start = null; return; }
            Region = new CaptureRegion(left, top, w, h);
            DialogResult = true;
        };
    }
}
