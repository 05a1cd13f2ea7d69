/*
 * An ASP.NET Core minimal web host that lets browser pages on allowed origins read data from a
 * local smart-card reader. On macOS it first installs a native-library resolver so the PCSC
 * wrapper can find the system framework. It then registers a CORS policy, builds the app and maps
 * routes for preflight, status, reader listing and identity reading. The identity route chooses a
 * Retriever function by operating system.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using PCSC;
using static PeltaZa.Bridgr.Core.Retriever;

var builder = WebApplication.CreateBuilder(args);

// Candidate framework locations, tried in this order until one loads.
const string central_pcsc_path_mac = "/System/Library/Frameworks/PCSC.framework/PCSC";
const string versioned_pcsc_path_mac = "/System/Library/Frameworks/PCSC.framework/Versions/A/PCSC";

if (OperatingSystem.IsMacOS())
{
    var pcscCoreAssembly = typeof(ContextFactory).Assembly;
    // Must be registered before any PCSC call. It applies only to imports from the PCSC wrapper
    // assembly, and returning IntPtr.Zero lets the runtime fall back to its default probing.
    NativeLibrary.SetDllImportResolver(pcscCoreAssembly, (name, asm, searchPath) =>
    {
        if (name.Equals("PCSC", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PCSC.framework/PCSC", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("PCSC.framework/PCSC.dylib", StringComparison.OrdinalIgnoreCase))
        {
            var paths = new[] { central_pcsc_path_mac, versioned_pcsc_path_mac };
            foreach (var p in paths)
            {
                if (NativeLibrary.TryLoad(p, out var handle))
                    return handle;
            }
        }

        return IntPtr.Zero;
    });
}

builder.Services.AddCors(options =>
{
    options.AddPolicy("AllowedOrigins", policy =>
    {
        // Runs IsAllowedOrigin on the Origin header of each cross-origin request.
        policy.SetIsOriginAllowed(IsAllowedOrigin)
            .AllowAnyMethod()
            .AllowAnyHeader();
    });
});

// Only http(s)-style absolute origins pass; a missing, blank or relative Origin is rejected.
// Subdomains must end with a dot plus the apex, so "evilpeltaza.be" does not match.
static bool IsAllowedOrigin(string origin)
{
    if (string.IsNullOrWhiteSpace(origin)) return false;

    if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        return false;

    var host = uri.Host;

    // Local development
    var isLocalhost = host.Equals("localhost", StringComparison.OrdinalIgnoreCase) ||
                      host == "127.0.0.1" ||
                      host == "::1";

    // Allowed apex hosts
    var isApex = host.Equals("peltaza.be", StringComparison.OrdinalIgnoreCase) ||
                 host.Equals("peltaza.eu", StringComparison.OrdinalIgnoreCase);

    // Subdomains of the allowed apex hosts
    var isSubdomain = host.EndsWith(".peltaza.be", StringComparison.OrdinalIgnoreCase) ||
                      host.EndsWith(".peltaza.eu", StringComparison.OrdinalIgnoreCase);

    return isLocalhost || isApex || isSubdomain;
}

var app = builder.Build();

app.UseRouting();
// Placed after UseRouting so the per-endpoint RequireCors metadata is seen.
app.UseCors("AllowedOrigins");

// A catch-all OPTIONS route answers 200 to preflight on any path, so the CORS headers get
// attached.
app.MapMethods("{*path}", new[] { "OPTIONS" }, () => Results.Ok()).RequireCors("AllowedOrigins");

app.MapGet("/", () => "eID Bridge is running!").RequireCors("AllowedOrigins");

app.MapGet("/debug/pcsc", () =>
{
    try
    {
        var factory = ContextFactory.Instance;
        using var ctx = factory.Establish(SCardScope.System);
        // A null reader list becomes an empty array, so the JSON shows [] instead of null.
        var readers = ctx.GetReaders() ?? Array.Empty<string>();
        return Results.Ok(new { readers });
    }
    catch (Exception ex)
    {
        // The full exception text, stack included, is returned in the problem detail.
        return Results.Problem(detail: ex.ToString());
    }
}).RequireCors("AllowedOrigins");

app.MapGet("/read", () =>
{
    try
    {
        if (OperatingSystem.IsMacOS())
        {
            var eidData = ReadIdentityEFOnMac();
            // A null read becomes 204 No Content rather than an error.
            return eidData == null ? Results.NoContent() : Results.Ok(eidData);
        }

        if (OperatingSystem.IsWindows())
        {
            var eidData = ReadIdentityEFOnWin();
            return eidData == null ? Results.NoContent() : Results.Ok(eidData);
        }

        // Any other operating system gets a 500 problem response.
        return Results.Problem("Unsupported operating system (for now).");
    }
    catch (Exception e)
    {
        return Results.Problem("An error occurred: " + e.Message);
    }
}).RequireCors("AllowedOrigins");

app.Run();
