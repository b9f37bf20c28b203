using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace PixelVolume;

internal sealed class VolumeWindow : Window
{
    // Imported scenes are served from memory at this address because NavigateToString stops at
    // 2 MB while SceneLibrary allows 8 MB; the built-in pages are mapped from the Scenes folder.
    private const string ImportedAddress = "https://imported.pixelvolume/scene.html";
    private const string BuiltInHost = "scenes.pixelvolume";
    private static readonly string DataFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PixelVolume");
    private readonly SceneLibrary library = new();
    private readonly ComboBox scenes = new() { DisplayMemberPath = nameof(SceneEntry.Title), Width = 160 };
    private readonly Slider volume = new() { Minimum = 0, Maximum = 100, Width = 160, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button update = new() { Content = "检查更新" };
    private readonly WebView2 web = new();
    private readonly Border welcome;
    private readonly bool diagnostics;
    // The device is kept so its endpoint, and with it the volume notification, stays alive;
    // in preview mode it is never opened and the slider moves the scene's level only.
    private readonly MMDevice? device;
    private string? importedHtml;

    internal VolumeWindow(bool preview, bool diagnostics, bool showWelcome)
    {
        this.diagnostics = diagnostics;
        Title = "像素音量";
        var import = new Button { Content = "导入场景" };
        import.Click += (_, _) => ImportScene();
        var remove = new Button { Content = "删除场景" };
        remove.Click += (_, _) => Attempt(() =>
        {
            if (scenes.SelectedItem is SceneEntry scene)
            {
                library.Remove(scene.Id);
                ListScenes(SceneLibrary.Room.Id);
            }
        });
        update.Click += async (_, _) => await UpdateAsync();
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Children = { scenes, import, remove, volume, update } };
        DockPanel.SetDock(bar, Dock.Top);
        var close = new Button { Content = "开始使用", HorizontalAlignment = HorizontalAlignment.Center };
        welcome = new Border
        {
            Background = Brushes.White,
            Visibility = showWelcome ? Visibility.Visible : Visibility.Collapsed,
            Child = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    new TextBlock
                    {
                        Text = "欢迎使用像素音量！拖动顶部的滑块调节系统音量，场景会随音量变化；也可以导入自己的 HTML 场景。关闭窗口后程序仍在后台运行。",
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(24)
                    },
                    close
                }
            }
        };
        close.Click += (_, _) => welcome.Visibility = Visibility.Collapsed;
        Content = new Grid { Children = { new DockPanel { Children = { bar, web } }, welcome } };
        // The folder beside an installed exe is not writable, so WebView2 keeps its data next to
        // the scenes folder.
        web.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(DataFolder, "WebView2") };
        if (!preview)
        {
            device = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            var endpoint = device.AudioEndpointVolume;
            // The slider's own changes carry this context and are skipped, so late notifications
            // during a drag cannot pull the slider back.
            endpoint.NotificationGuid = Guid.NewGuid();
            volume.Value = endpoint.MasterVolumeLevelScalar * 100;
            // Notifications arrive on an audio thread, so the slider is updated on the dispatcher.
            endpoint.OnVolumeNotification += data =>
            {
                if (data.EventContext != endpoint.NotificationGuid)
                {
                    Dispatcher.InvokeAsync(() => volume.Value = data.MasterVolume * 100);
                }
            };
        }
        volume.ValueChanged += (_, _) =>
        {
            if (device is not null)
            {
                device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)(volume.Value / 100);
            }
            SendVolume();
        };
        Loaded += async (_, _) => await StartAsync();
    }

    internal void OpenWelcome()
    {
        welcome.Visibility = Visibility.Visible;
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // A closed WPF window cannot be shown again and closing does not end the app, so the
        // window only hides; Shutdown closes it regardless of this cancel.
        e.Cancel = true;
        Hide();
    }

    private async Task StartAsync()
    {
        await web.EnsureCoreWebView2Async();
        var core = web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = diagnostics;
        core.Settings.AreDefaultContextMenusEnabled = diagnostics;
        core.SetVirtualHostNameToFolderMapping(
            BuiltInHost, Path.Combine(AppContext.BaseDirectory, "Scenes"), CoreWebView2HostResourceAccessKind.Deny);
        core.AddWebResourceRequestedFilter(ImportedAddress, CoreWebView2WebResourceContext.All);
        // no-store keeps the browser from showing a cached copy of the previous imported scene,
        // since every imported scene shares the one address.
        core.WebResourceRequested += (_, request) => request.Response = core.Environment.CreateWebResourceResponse(
            new MemoryStream(Encoding.UTF8.GetBytes(importedHtml ?? "")), 200, "OK",
            "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-store");
        core.NavigationCompleted += (_, _) => SendVolume();
        scenes.SelectionChanged += (_, _) => Attempt(ShowScene);
        ListScenes(library.SelectedId());
    }

    private void ListScenes(string id)
    {
        var list = new[] { SceneLibrary.Room, SceneLibrary.Village }.Concat(library.Imported()).ToList();
        scenes.ItemsSource = list;
        // A saved id that is no longer listed, as after a removal, falls back to the room.
        scenes.SelectedItem = list.Find(scene => scene.Id == id) ?? SceneLibrary.Room;
    }

    private void ShowScene()
    {
        if (scenes.SelectedItem is not SceneEntry scene)
        {
            return;
        }
        var content = library.Load(scene.Id);
        library.Remember(scene.Id);
        importedHtml = content.Html;
        web.CoreWebView2.Navigate(content.Kind == "html" ? ImportedAddress : $"https://{BuiltInHost}/{content.Kind}.html");
    }

    private void ImportScene()
    {
        var dialog = new OpenFileDialog { Filter = "HTML 场景|*.html;*.htm" };
        if (dialog.ShowDialog(this) == true)
        {
            Attempt(() => ListScenes(library.Import(dialog.FileName).Id));
        }
    }

    private void SendVolume()
    {
        // Before WebView2 is ready there is no page; each page gets the level once it has loaded.
        web.CoreWebView2?.PostWebMessageAsJson(JsonSerializer.Serialize(new { volume = (int)Math.Round(volume.Value) }));
    }

    private void Attempt(Action action)
    {
        // The library reports bad files and unknown scenes with these two exceptions; the window
        // shows the message and goes on.
        try
        {
            action();
        }
        catch (Exception error) when (error is InvalidDataException or IOException)
        {
            MessageBox.Show(this, error.Message, Title);
        }
    }

    private async Task UpdateAsync()
    {
        update.IsEnabled = false;
        try
        {
            var release = await UpdateClient.CheckAsync();
            if (!release.IsNewer)
            {
                MessageBox.Show(this, "当前已是最新版本。", "像素音量更新");
                return;
            }
            if (MessageBox.Show(this, $"发现新版本 {release.Version}：\n\n{release.Notes}\n\n是否下载并安装？",
                    "像素音量更新", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
            {
                return;
            }
            using var download = new UpdateDownload();
            var path = await download.DownloadAsync(release, Path.Combine(DataFolder, "Updates"),
                new Progress<long>(received => update.Content = $"{received * 100 / release.Size}%"),
                CancellationToken.None);
            // The verified file stays open while the installer starts, so it cannot be swapped
            // between the check and the start.
            using (await UpdateDownload.OpenVerifiedAsync(path, release, CancellationToken.None))
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            // The installer replaces the running files and relaunches with --updated or
            // --update-failed.
            Application.Current.Shutdown();
        }
        catch (Exception error)
        {
            MessageBox.Show(this, error.Message, "像素音量更新");
        }
        finally
        {
            update.Content = "检查更新";
            update.IsEnabled = true;
        }
    }
}
