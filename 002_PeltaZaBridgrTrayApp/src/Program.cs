/*
 * Entry point that starts the Avalonia app under the classic desktop lifetime, with no macOS dock
 * icon.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using System;
using System.IO;

namespace PeltaZa.Bridgr.TrayApp;

internal class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        try
        {
            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            // Log startup errors to a file since console might not be visible in background mode
            var logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Bridgr", "logs");
            // A startup failure writes a timestamped log file under
            // LocalApplicationData/Bridgr/logs, named for example
            // bridgr_error_20240101_120000.log, then prints to stderr and rethrows so the process
            // still fails.
            Directory.CreateDirectory(logPath);
            var logFile = Path.Combine(logPath, $"bridgr_error_{DateTime.Now:yyyyMMdd_HHmmss}.log");
            File.WriteAllText(logFile, $"Time: {DateTime.Now}\nError: {ex.Message}\nStack Trace:\n{ex.StackTrace}");

            // Also write to console for foreground debugging
            Console.Error.WriteLine($"Application Error: {ex.Message}");
            Console.Error.WriteLine($"StackTrace: {ex.StackTrace}");
            throw;
        }
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .With(new MacOSPlatformOptions { ShowInDock = false });
}
