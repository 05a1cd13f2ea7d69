/*
 * Runs a tray-style Avalonia desktop app that hosts a small ASP.NET Core server on localhost port
 * 7777 alongside the UI. At framework startup the app switches to explicit shutdown, builds a
 * hidden window and notification manager on macOS, and starts the web host on a background task.
 * The server exposes a status route and a /read route behind a CORS policy driven by
 * IsAllowedOrigin. The tray commands either open the status page in the browser or stop the server
 * and shut the app down. The web host, the notification manager and the _isShuttingDown flag are
 * shared between the UI thread, the background startup task and the shutdown handler.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using PeltaZa.Bridgr.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Avalonia.Threading;
using System.Diagnostics;
using Avalonia.Media;
using System.Net.Http;
using System.Net.Http.Json;

namespace PeltaZa.Bridgr.TrayApp;

public class App : Application
{
    private WebApplication _webHost = null!;
    private Window _hiddenWindow = null!;
    private const string IconPath = "avares://PeltaZa.Bridgr.TrayApp/Assets/bridgr";
    /// <summary>
    /// Created only on macOS; elsewhere it stays null, so ShowNotification and HandleError skip
    /// notifications and only console output remains.
    /// </summary>
    private WindowNotificationManager _notificationManager = null!;
    /// <summary>
    /// Set by the shutdown handler; once true, notifications and error reporting are suppressed.
    /// </summary>
    private bool _isShuttingDown = false;
    private WindowIcon? _trayIconSource;
    /// <summary>
    /// Loaded lazily on first access and cached: the .icns asset on macOS, the .ico asset on every
    /// other platform.
    /// </summary>
    public WindowIcon TrayIconSource => _trayIconSource ??= new WindowIcon(AssetLoader.Open(new Uri(
        OperatingSystem.IsMacOS() ? $"{IconPath}.icns" : $"{IconPath}.ico")));

    public ICommand ShowStatusCommand { get; }
    public ICommand ExitCommand { get; }

    public App()
    {
        ShowStatusCommand = new RelayCommand(() =>
        {
            ShowNotification("Status", "Bridgr running at http://localhost:7777");
            // UseShellExecute lets the operating system hand the URL to the default browser.
            Process.Start(new ProcessStartInfo
            {
                FileName = "http://localhost:7777/",
                UseShellExecute = true
            });
        });

        ExitCommand = new AsyncRelayCommand(async () =>
        {
            try
            {
                // Null until StartWebHostAsync has assigned it, so exiting before the server is up
                // skips the stop and goes straight to shutdown.
                if (_webHost is not null)
                {
                    await _webHost.StopAsync();
                    ShowNotification("Bridgr", "Bridgr stopped successfully");
                }
            }
            catch (Exception ex)
            {
                ShowNotification("Error", $"Failed to stop Bridgr: {ex.Message}");
            }
            finally
            {
                // Runs in finally so the app still shuts down when stopping the server throws.
                var appLifetime = Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
                appLifetime?.Shutdown();
            }
        });
    }

    public override void Initialize()
    {
        try
        {
            AvaloniaXamlLoader.Load(this);
            // Makes bindings in the loaded XAML resolve against this App's public commands and
            // icon.
            DataContext = this;
        }
        catch (Exception ex)
        {
            HandleError("Initialization Error", ex);
            throw;
        }
    }

    public override void OnFrameworkInitializationCompleted()
    {
        try
        {
            var desktop = ApplicationLifetime as IClassicDesktopStyleApplicationLifetime;
            // Everything below, including starting the web host, happens only under the classic
            // desktop lifetime.
            if (desktop != null)
            {
                // Set the shutdown mode and handle cleanup
                desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                desktop.ShutdownRequested += Desktop_ShutdownRequested;

                // Initialize hidden window and notification manager for macOS
                if (OperatingSystem.IsMacOS())
                {
                    // The window is zero-sized, invisible and placed far off-screen so it never
                    // appears, yet it still gives the notification manager a window to attach to.
                    _hiddenWindow = new Window
                    {
                        Width = 0,
                        Height = 0,
                        WindowState = WindowState.Minimized,
                        ShowInTaskbar = false,
                        IsVisible = false,
                        Title = "Bridgr Hidden",
                        CanResize = false,
                        SystemDecorations = SystemDecorations.None,
                        Position = new PixelPoint(-10000, -10000)
                    };

                    // Gives the lifetime a main window without showing any UI.
                    desktop.MainWindow = _hiddenWindow;

                    _notificationManager = new WindowNotificationManager(_hiddenWindow)
                    {
                        Position = NotificationPosition.BottomRight,
                        MaxItems = 3
                    };
                }

                // Start the web host
                _ = Task.Run(async () =>
                {
                    // Runs off the UI thread, which is why ShowNotification marshals to the
                    // dispatcher; errors are reported instead of being left on an unobserved task.
                    try
                    {
                        await StartWebHostAsync();
                    }
                    catch (Exception ex)
                    {
                        HandleError("Web Host Error", ex);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            HandleError("Startup Error", ex);
            throw;
        }
    }

    private static bool IsAllowedOrigin(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin))
            return false;

        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
            return false;

        var host = uri.Host;

        // --- localhost / IP locale ---
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
            host == "127.0.0.1" ||
            host == "::1")
        {
            return true;
        }

        // --- domaines autorisés + sous-domaines ---
        if (host.Equals("peltaza.be", StringComparison.OrdinalIgnoreCase) ||
            host.Equals("peltaza.eu", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".peltaza.be", StringComparison.OrdinalIgnoreCase) ||
            host.EndsWith(".peltaza.eu", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Does nothing once shutdown has begun. Otherwise it logs to stderr and also shows a
    /// notification when a manager exists; any failure inside is written to stderr instead of being
    /// thrown.
    /// </summary>
    private void HandleError(string type, Exception ex)
    {
        if (_isShuttingDown)
            return;

        try
        {
            Console.Error.WriteLine($"{type}: {ex.Message}");
            Console.Error.WriteLine($"StackTrace: {ex.StackTrace}");

            if (_notificationManager != null && !_isShuttingDown)
            {
                ShowNotification("Error", $"{type}: {ex.Message}");
            }
        }
        catch
        {
            Console.Error.WriteLine($"Failed to show error notification: {type} - {ex.Message}");
        }
    }

    private async Task StartWebHostAsync()
    {
        try
        {
            var builder = WebApplication.CreateBuilder();

            builder.Services.AddCors(options =>
            {
                options.AddPolicy("AllowedOrigins", policy =>
                {
                    policy
                        .SetIsOriginAllowed(IsAllowedOrigin)
                        .AllowAnyHeader()
                        .AllowAnyMethod();
                });
            });

            // The localhost binding keeps the server on loopback, at the fixed port that the
            // commands and notifications refer to.
            builder.WebHost.UseUrls("http://localhost:7777");
            var app = builder.Build();

            // An OPTIONS request carrying Access-Control-Request-Private-Network gets the matching
            // allow header so browsers let public pages call this local server. It is added ahead
            // of the CORS middleware, which answers preflights itself without reaching endpoints.
            app.Use((ctx, next) =>
            {
                if (HttpMethods.IsOptions(ctx.Request.Method) &&
                    ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                {
                    ctx.Response.Headers.Append("Access-Control-Allow-Private-Network", "true");
                }

                return next(ctx);
            });

            // Answers the OPTIONS requests that are not preflights.
            app.MapMethods("{*path}", new[] { "OPTIONS" }, (HttpContext ctx) =>
            {
                ctx.Response.Headers.Append("Vary", "Origin");
                return Results.Ok();
            })
            .RequireCors("AllowedOrigins");

            app.UseCors("AllowedOrigins");

            // Failures in later middleware or endpoints get a fixed JSON body without exception
            // details, and the private-network header is kept for requests that asked for it.
            app.UseExceptionHandler(a => a.Run(async ctx =>
            {
                if (ctx.Request.Headers.ContainsKey("Access-Control-Request-Private-Network"))
                {
                    ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
                }

                ctx.Response.ContentType = "application/json";
                await ctx.Response.WriteAsync("{\"error\":\"Internal error\"}");
            }));

            app.MapGet("/", () => "Bridgr up and running!").RequireCors("AllowedOrigins");

            app.MapGet("/read", () =>
            {
                try
                {
                    // On platforms other than macOS and Windows no read is attempted, so data
                    // stays null.
                    var data = OperatingSystem.IsMacOS() ? Retriever.ReadIdentityEFOnMac() :
                                OperatingSystem.IsWindows() ? Retriever.ReadIdentityEFOnWin() : null;
                    // Null yields 204 No Content; otherwise the response is 200 with the data
                    // serialized as JSON. Exceptions become a problem response that carries the
                    // message.
                    return data is null ? Results.NoContent() : Results.Ok(data);
                }
                catch (Exception ex)
                {
                    return Results.Problem($"An error occurred: {ex.Message}");
                }
            }).RequireCors("AllowedOrigins");

            // Assigned before starting so ExitCommand and the shutdown handler can stop it.
            _webHost = app;
            await _webHost.StartAsync();

            ShowNotification("Server", "Server started at http://localhost:7777");
        }
        catch (Exception ex)
        {
            HandleError("Web Host Error", ex);
        }
    }

    /// <summary>
    /// Sets the flag first so nothing is posted during teardown, then blocks on StopAsync so the
    /// server is down before the app exits.
    /// </summary>
    private void Desktop_ShutdownRequested(object? sender, ShutdownRequestedEventArgs e)
    {
        _isShuttingDown = true;

        try
        {
            // Stop the web server if it's running
            if (_webHost != null)
            {
                try
                {
                    _webHost.StopAsync().Wait();
                }
                catch (Exception ex)
                {
                    // Just log stop errors
                    Console.Error.WriteLine($"Failed to stop web server: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Just log any shutdown errors
            Console.Error.WriteLine($"Error during shutdown: {ex.Message}");
        }
    }

    /// <summary>
    /// Callable from any thread because the notification is posted to the UI thread. It is skipped
    /// silently when no manager exists or shutdown has started.
    /// </summary>
    public void ShowNotification(string title, string message)
    {
        try
        {
            if (_notificationManager != null && !_isShuttingDown)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _notificationManager.Show(new Notification(
                        title,
                        message,
                        NotificationType.Information));
                });
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed to show notification: {ex.Message}");
        }
    }
}
