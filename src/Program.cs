/*
 * Acts as a one-shot command handler or as the single running desktop instance, depending on its
 * arguments. Update-check and WebView checks report through a JSON file or the exit code. Quit and
 * uninstall signal an already running instance through named events. Otherwise a named mutex
 * decides whether this process becomes the instance or just wakes the existing one. The instance
 * then runs the window until another process sets the quit event.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace PixelVolume;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // Both arguments are required: args[1] is the output path. Success writes version details
        // and exits 0; any exception writes only the message and exits 2.
        if (args.Length == 2 && args[0] == "--check-update-to")
        {
            try
            {
                var release = UpdateClient.CheckAsync().GetAwaiter().GetResult();
                File.WriteAllText(args[1], JsonSerializer.Serialize(new
                {
                    current = UpdateClient.CurrentVersion,
                    latest = release.Version,
                    newer = release.IsNewer,
                    configured = true,
                    downloadUrl = release.Download.AbsoluteUri,
                    sha256 = release.Sha256
                }));
                return 0;
            }
            catch (Exception error)
            {
                File.WriteAllText(args[1], JsonSerializer.Serialize(new { error = error.Message }));
                return 2;
            }
        }
        if (Array.Exists(args, arg => arg == "--check-webview"))
        {
            try
            {
                var version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                // Exit code 1 means no runtime version was reported or the query threw.
                return string.IsNullOrEmpty(version) ? 1 : 0;
            }
            catch
            {
                return 1;
            }
        }
        if (Array.Exists(args, arg => arg is "--quit" or "--uninstall"))
        {
            Signal("Local\\PixelVolume.Quit");
            // Quit is signalled before shortcuts are removed, and it works the same whether or not
            // an instance is running.
            if (Array.Exists(args, arg => arg == "--uninstall")) LoginStartup.RemoveOwnedShortcuts();
            return 0;
        }
        var instance = new Mutex(true, "Local\\PixelVolume.Desktop", out var created);
        try
        {
            // A second launch wakes the first instance's welcome view, except for login launches,
            // which exit silently.
            if (!created)
            {
                if (!Array.Exists(args, arg => arg == "--login")) Signal("Local\\PixelVolume.ShowWelcome");
                return 0;
            }

            var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            if (Array.Exists(args, arg => arg == "--update-failed"))
                MessageBox.Show("此次更新未完成，已保留当前版本。请稍后重新检查更新。", "像素音量更新");
            var window = new VolumeWindow(
                Array.Exists(args, arg => arg == "--preview"),
                Array.Exists(args, arg => arg == "--diagnostics"),
                !Array.Exists(args, arg => arg is "--login" or "--updated"));
            using var showWelcome = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PixelVolume.ShowWelcome");
            using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\PixelVolume.Quit");
            // The waits fire on pool threads, so the work is posted to the UI dispatcher. A
            // timeout of -1 waits forever, and false keeps the wait registered for every signal.
            var showRegistration = ThreadPool.RegisterWaitForSingleObject(showWelcome, (_, _) => app.Dispatcher.BeginInvoke(new Action(window.OpenWelcome)), null, -1, false);
            var quitRegistration = ThreadPool.RegisterWaitForSingleObject(quit, (_, _) => app.Dispatcher.BeginInvoke(new Action(app.Shutdown)), null, -1, false);
            app.Run(window);
            // Unregistering after Run returns stops callbacks from posting to the finished
            // dispatcher.
            showRegistration.Unregister(null);
            quitRegistration.Unregister(null);
            return 0;
        }
        finally { instance.Dispose(); }
    }

    /// <summary>
    /// A missing event means no instance is listening, so the failure to open it is ignored.
    /// </summary>
    private static void Signal(string name)
    {
        try
        {
            using var signal = EventWaitHandle.OpenExisting(name);
            signal.Set();
        }
        catch (WaitHandleCannotBeOpenedException) { }
    }
}
