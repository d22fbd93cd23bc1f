/*
 * The WPF application: its resources hold the shared brushes, and StartupUri opens MainWindow.
 */
using System.Windows;

namespace JijianLuping.Desktop;

public partial class App : Application
{
}
