/*
 * Shows the update, usage, analytics and feedback state held by AppServices, and redraws it
 * through UpdateView whenever the services raise Changed. The buttons call into the services to
 * refresh, download an update package, submit feedback and read replies, and then report the
 * outcome in the text blocks under them. One cancellation source for the window's lifetime stops
 * feedback and reply requests and is linked into each download. Closing the window cancels that
 * source and any running download, then unsubscribes from Changed.
 */
using JijianLuping.Core.Analytics;
using JijianLuping.Core.Services;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace JijianLuping.Desktop;

public partial class ServicesWindow : Window
{
    private readonly AppServices _services;
    /// <summary>
    /// Set only while a download runs, so UpdateView can keep the download button disabled and a
    /// second download cannot start.
    /// </summary>
    private CancellationTokenSource? _download;
    /// <summary>
    /// Asked before a download starts, which is refused while it returns true.
    /// </summary>
    private readonly Func<bool> _recording;
    /// <summary>
    /// Cancelled once, when the window closes.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    internal ServicesWindow(AppServices services, Func<bool> recording)
    {
        InitializeComponent();
        _services = services;
        _recording = recording;
        VersionText.Text = "极简录屏 Windows · " + ThisAssembly.Version;
        IdBox.Text = services.Context.InstallationId;
        // Restores unsent feedback saved by an earlier submit attempt, so it survives reopening
        // the window.
        var draft = services.Context.Read<FeedbackDraft>("feedback-draft.json");
        if (draft is not null)
        {
            FeedbackBox.Text = draft.Content;
            ContactBox.Text = draft.Contact;
        }
        _services.Changed += OnChanged;
        SourceInitialized += (_, _) => NativeWindow.ExcludeFromCapture(this);
        // Cancels first, so any request still running ends and OnChanged stops queuing redraws.
        Closed += (_, _) =>
        {
            _closing.Cancel();
            _download?.Cancel();
            _services.Changed -= OnChanged;
        };
        UpdateView();
    }

    private void OnChanged()
    {
        // BeginInvoke queues the redraw on the window's dispatcher, so the handler can be raised
        // from any thread.
        if (!_closing.IsCancellationRequested) Dispatcher.BeginInvoke(UpdateView);
    }

    internal void UpdateView()
    {
        var state = _services.State;
        UpdateText.Text = _services.UpdateStatus + (state.UpdateCheckedAt is { } u ? $" · {u.ToLocalTime():MM-dd HH:mm}" : "") + (state.Update?.Required == true ? "\n此更新为继续录制所必需。" : "");
        NotesText.Text = state.Update?.Available == true ? state.Update.UpdateMessage + "\n" + string.Join("\n", state.Update.ReleaseNotes ?? []) : "启动时自动检查；运行期间每 5 分钟刷新。";
        // Both update buttons need an available update and a download URL that SafeUrl accepts.
        // The download button also needs no download in progress.
        var update = state.Update?.Available == true && ClientContext.SafeUrl(state.DownloadUrl) is not null;
        DownloadButton.IsEnabled = update && _download is null;
        UpdatePageButton.IsEnabled = update;
        // A start-block reason, when present, replaces the normal usage line with its level label.
        ControlText.Text = (_services.StartBlockReason ?? $"使用正常 · {_services.LevelLabel}") + "\n" + _services.ControlStatus + (state.ControlCheckedAt is { } c ? $" · {c.ToLocalTime():MM-dd HH:mm}" : "");
        GroupButton.Visibility = state.Control?.GroupAccess == true && ClientContext.SafeUrl(state.Control.GroupEntryUrl) is not null ? Visibility.Visible : Visibility.Collapsed;
        AnalyticsText.Text = $"匿名统计：{(_services.Analytics.Enabled ? "已开启" : "已关闭")} · {_services.Analytics.Status}\n待发送 {_services.Analytics.PendingCount} 条" + (_services.Analytics.LastSuccess is { } sent ? $" · 最近同步 {sent:HH:mm:ss}" : "");
    }

    private async void Refresh(object sender, RoutedEventArgs e)
    {
        RefreshButton.IsEnabled = false;
        try { await _services.RefreshAsync(true); await _services.Analytics.FlushAsync(); UpdateView(); }
        catch (OperationCanceledException) { }
        finally { RefreshButton.IsEnabled = true; }
    }

    private void CopyId(object sender, RoutedEventArgs e)
    {
        // The clipboard can throw while another process holds it. The fallback points the user to
        // the read-only box, which can still be selected.
        try { Clipboard.SetText(_services.Context.InstallationId); ControlText.Text += "\n安装编号已复制。"; }
        catch { ControlText.Text += "\n剪贴板暂不可用，可直接选中编号复制。"; }
    }

    internal static void OpenLink(string value)
    {
        // When SafeUrl rejects the value this throws, and callers show the message in their status
        // text.
        var url = ClientContext.SafeUrl(value) ?? throw new InvalidOperationException("暂时没有可用的 HTTPS 地址。");
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }

    private void OpenUpdatePage(object sender, RoutedEventArgs e)
    {
        try { OpenLink(_services.State.DownloadUrl!); }
        catch (Exception ex) { DownloadText.Text = ex.Message; }
    }

    private void OpenGroup(object sender, RoutedEventArgs e)
    {
        try { if (_services.State.Control?.GroupAccess == true) OpenLink(_services.State.Control.GroupEntryUrl!); }
        catch (Exception ex) { ControlText.Text += "\n" + ex.Message; }
    }

    private async void Download(object sender, RoutedEventArgs e)
    {
        if (_recording())
        {
            DownloadText.Text = "请先保存当前录像，再下载更新。";
            return;
        }
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "保存更新包",
            FileName = "JijianLuping-update.zip",
            Filter = "更新包|*.zip;*.exe;*.msi|所有文件|*.*",
            OverwritePrompt = false
        };
        var source = ClientContext.SafeUrl(_services.State.DownloadUrl);
        // A source path ending in setup.exe makes setup.exe the suggested name. Any other
        // extension keeps JijianLuping-update.zip.
        if (source is not null && Path.GetExtension(source.AbsolutePath) is ".zip" or ".exe" or ".msi")
            dialog.FileName = Path.GetFileName(source.LocalPath);
        if (dialog.ShowDialog(this) != true) return;
        // Linked to _closing, so closing the window aborts the download. It is assigned before
        // UpdateView so the download button turns disabled.
        _download = CancellationTokenSource.CreateLinkedTokenSource(_closing.Token);
        CancelDownloadButton.Visibility = Visibility.Visible; UpdateView();
        try
        {
            // Progress reports a byte count, shown in MB of 1,048,576 bytes: 5,242,880 bytes reads
            // as 5.0 MB. Afterwards Explorer opens with the saved file selected.
            var hash = await _services.DownloadUpdateAsync(dialog.FileName, new Progress<long>(bytes => DownloadText.Text = $"已下载 {bytes / 1_048_576.0:F1} MB…"), _download.Token);
            DownloadText.Text = $"下载完成：{dialog.FileName}\n请保存录像并关闭极简录屏，再解压到新文件夹运行或启动安装程序。现有录像和设置会保留。\nSHA-256：{hash}";
            Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{dialog.FileName}\"") { UseShellExecute = true });
        }
        catch (OperationCanceledException) { DownloadText.Text = "下载已取消，未完成的文件已清除。"; }
        catch (Exception ex) { DownloadText.Text = "下载失败：" + ex.Message; }
        finally { _download.Dispose(); _download = null; CancelDownloadButton.Visibility = Visibility.Collapsed; UpdateView(); }
    }

    private void CancelDownload(object sender, RoutedEventArgs e) => _download?.Cancel();

    private async void SendFeedback(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(FeedbackBox.Text)) { FeedbackStatus.Text = "请先填写反馈内容。"; return; }
        SendButton.IsEnabled = FeedbackBox.IsEnabled = ContactBox.IsEnabled = false;
        try
        {
            var draft = _services.Context.Read<FeedbackDraft>("feedback-draft.json");
            // An unchanged draft is reused with its Id, so resending after an unconfirmed submit
            // repeats the same Id. Edited text gets a fresh Id. The draft is written before the
            // request, so a failure leaves it on disk.
            var current = draft?.Content == FeedbackBox.Text && draft.Contact == ContactBox.Text
                ? draft : new FeedbackDraft(Guid.NewGuid().ToString("N"), FeedbackBox.Text, ContactBox.Text);
            _services.Context.Write("feedback-draft.json", current);
            await _services.SubmitFeedbackAsync(current.Id, current.Content, current.Contact, _closing.Token);
            // The draft file is removed only after the submit call returns without throwing.
            File.Delete(Path.Combine(_services.Context.DirectoryPath, "feedback-draft.json"));
            FeedbackBox.Clear(); ContactBox.Clear();
            FeedbackStatus.Text = "反馈已提交，可点击下方查看开发者回复。";
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { FeedbackStatus.Text = "未确认提交成功，草稿已保留。再次提交会避免重复发送。"; }
        finally { SendButton.IsEnabled = FeedbackBox.IsEnabled = ContactBox.IsEnabled = true; }
    }

    private async void LoadReplies(object sender, RoutedEventArgs e)
    {
        RepliesButton.IsEnabled = false;
        try
        {
            // Only HTTP, cancellation and JSON errors are turned into the retry message. A reply
            // that is null shows as waiting for a reply.
            var rows = await _services.MyFeedbackAsync(_closing.Token);
            RepliesText.Text = rows.Length == 0 ? "还没有已提交的反馈。" : string.Join("\n\n", rows.Select(r => $"{r.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}\n{r.Content}\n回复：{r.Reply ?? "等待回复"}"));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException) { RepliesText.Text = "暂时无法读取反馈，请稍后重试。"; }
        finally { RepliesButton.IsEnabled = true; }
    }
}
