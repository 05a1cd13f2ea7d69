/*
 * Starts the tray app once, on a background thread with a desktop lifetime, and tests its web host
 * on localhost:7777, its status and exit commands, and a start without a display. The fixture puts
 * a fake xdg-open first on PATH and waits until the host answers. All tests share that one app, so
 * the exit test is ordered last, and the display test runs a separate process.
 */
using System.Diagnostics;
using System.Net;
using Avalonia;
using Avalonia.Threading;
using PeltaZa.Bridgr.TrayApp;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace PeltaZa.Bridgr.Tests;

// The tray app as Program.BuildAvaloniaApp() builds it, started once with a desktop lifetime on the
// display in DISPLAY (Avalonia starts once a process). "xdg-open", through which the system opens
// addresses, is a script here that writes down what it was asked to open.
public sealed class TrayAppFixture
{
    public readonly string Opened;
    public readonly Task Lifetime;
    public readonly App App;

    public TrayAppFixture()
    {
        var bin = Directory.CreateTempSubdirectory("bridgr-bin-").FullName;
        Opened = Path.Combine(bin, "opened");
        var xdgOpen = Path.Combine(bin, "xdg-open");
        // The script saves its first argument and needs the execute bit; the PATH change applies
        // to the whole test process.
        File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" > '{Opened}'\n");
        File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));

        // Turns the end of the lifetime, or an exception at start, into a Task that the tests can
        // await.
        var lifetime = new TaskCompletionSource();
        var thread = new Thread(() =>
        {
            try
            {
                PeltaZa.Bridgr.TrayApp.Program.BuildAvaloniaApp().StartWithClassicDesktopLifetime(Array.Empty<string>());
                lifetime.SetResult();
            }
            catch (Exception e)
            {
                lifetime.SetException(e);
            }
        }) { IsBackground = true };
        thread.Start();
        Lifetime = lifetime.Task;

        using var client = new HttpClient();
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            // Fails at once if the app thread has already thrown, instead of polling for a minute.
            Assert.False(Lifetime.IsFaulted, Lifetime.Exception?.ToString());
            try
            {
                // .Result wraps a failed connection in AggregateException, which is retried until
                // the deadline. A non-success status throws HttpRequestException unwrapped, which
                // ends the wait at once.
                client.GetAsync(TrayAppTests.Address).Result.EnsureSuccessStatusCode();
                break;
            }
            catch (AggregateException) when (DateTime.UtcNow < deadline)
            {
                Thread.Sleep(250);
            }
        }
        App = (App)Application.Current!;
    }
}

// The exit command ends the app, so its test runs last.
public class ExitCommandLast : ITestCaseOrderer
{
    /// <summary>
    /// OrderBy on a bool sorts false first and keeps equal keys in order, so only the exit test
    /// moves, to the end.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(test =>
            test.TestMethod.Method.Name == nameof(TrayAppTests.Exit_command_stops_the_web_host_and_ends_the_app));
}

[TestCaseOrderer("PeltaZa.Bridgr.Tests.ExitCommandLast", "PeltaZa.Bridgr.Tests")]
public class TrayAppTests : IClassFixture<TrayAppFixture>
{
    public const string Address = "http://localhost:7777/";
    private readonly TrayAppFixture _tray;
    private readonly HttpClient _client = new() { BaseAddress = new Uri(Address) };

    public TrayAppTests(TrayAppFixture tray) => _tray = tray;

    [Fact]
    public async Task Web_host_answers_root_and_read()
    {
        Assert.Equal("Bridgr up and running!", await _client.GetStringAsync("/"));
        // Here /read answers 204, unlike the 500 of the Core service.
        Assert.Equal(HttpStatusCode.NoContent, (await _client.GetAsync("/read")).StatusCode);
    }

    [Theory]
    [InlineData("https://app.peltaza.be", true, true)]
    [InlineData("http://127.0.0.1:8080", false, true)]
    [InlineData("https://evilpeltaza.be", false, false)]
    public async Task Preflight_gets_cors_and_the_private_network_header(string origin, bool privateNetwork,
        bool allowed)
    {
        var request = CoreServiceTests.Preflight("/read", origin);
        // Access-Control-Allow-Private-Network must come back as exactly true only when the
        // preflight asked for it, whatever the origin.
        if (privateNetwork) request.Headers.Add("Access-Control-Request-Private-Network", "true");

        var response = await _client.SendAsync(request);

        Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
        Assert.Equal(privateNetwork,
            response.Headers.TryGetValues("Access-Control-Allow-Private-Network", out var values) &&
            values.SequenceEqual(new[] { "true" }));
    }

    [Fact]
    public async Task Status_command_opens_the_local_page()
    {
        File.Delete(_tray.Opened);

        Dispatcher.UIThread.Invoke(() => _tray.App.ShowStatusCommand.Execute(null));

        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!File.Exists(_tray.Opened) && DateTime.UtcNow < deadline) await Task.Delay(100);
        Assert.Equal(Address, (await File.ReadAllTextAsync(_tray.Opened)).Trim());
    }

    [Fact]
    public async Task Exit_command_stops_the_web_host_and_ends_the_app()
    {
        Dispatcher.UIThread.Invoke(() => _tray.App.ExitCommand.Execute(null));

        // A lifetime that does not end within 30 seconds throws TimeoutException. Once it has
        // ended, the host no longer accepts connections.
        await _tray.Lifetime.WaitAsync(TimeSpan.FromSeconds(30));
        await Assert.ThrowsAsync<HttpRequestException>(() => _client.GetAsync("/"));
    }

    [Fact]
    public void A_start_without_display_writes_an_error_log()
    {
        // Runs the app as its own process, since Avalonia starts only once a process. DISPLAY is
        // removed so the start fails, and XDG_DATA_HOME points to a temp folder where the log must
        // land.
        var data = Directory.CreateTempSubdirectory("bridgr-data-").FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "PeltaZa.Bridgr.TrayApp.dll"));
        start.Environment.Remove("DISPLAY");
        start.Environment["XDG_DATA_HOME"] = data;

        using var process = Process.Start(start)!;
        // Reading stderr to the end before waiting keeps a full pipe from blocking the child
        // process.
        var stderr = process.StandardError.ReadToEnd();
        process.WaitForExit();

        Assert.NotEqual(0, process.ExitCode);
        Assert.Contains("Application Error", stderr);
        var log = Assert.Single(Directory.GetFiles(Path.Combine(data, "Bridgr", "logs"), "bridgr_error_*.log"));
        Assert.Contains("Error: ", File.ReadAllText(log));
    }
}
