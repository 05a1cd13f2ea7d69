/*
 * Runs the Core web service in memory through WebApplicationFactory, with one client shared by the
 * class, and checks its HTTP answers: the root text, CORS preflights for a set of origins, the
 * reader list of /debug/pcsc and the problem answer of /read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;

namespace PeltaZa.Bridgr.Tests;

// The Core web service, 001_Core/src/Program.cs, as it is.
public class CoreServiceTests : IClassFixture<WebApplicationFactory<Program>>
{
    private readonly HttpClient _client;

    public CoreServiceTests(WebApplicationFactory<Program> factory) => _client = factory.CreateClient();

    [Fact]
    public async Task Root_says_the_bridge_runs()
    {
        Assert.Equal("eID Bridge is running!", await _client.GetStringAsync("/"));
    }

    /// <summary>
    /// The rejected origins test exact matching: a lookalike host, the allowed host used as a
    /// prefix of another domain, and a relative path that is no origin at all.
    /// </summary>
    [Theory]
    [InlineData("https://app.peltaza.eu", true)]
    [InlineData("http://localhost:3000", true)]
    [InlineData("https://peltaza.be", true)]
    [InlineData("https://evilpeltaza.be", false)]
    [InlineData("https://peltaza.be.example.org", false)]
    [InlineData("/relative", false)]
    public async Task Preflight_gets_cors_headers_only_for_allowed_origins(string origin, bool allowed)
    {
        var response = await _client.SendAsync(Preflight("/read", origin));

        Assert.Equal(allowed, response.Headers.Contains("Access-Control-Allow-Origin"));
        // An allowed origin must be echoed back once, exactly as sent, not as a wildcard.
        if (allowed)
            Assert.Equal(origin, Assert.Single(response.Headers.GetValues("Access-Control-Allow-Origin")));
    }

    [Fact]
    public async Task Debug_pcsc_lists_the_virtual_readers()
    {
        // Needs the virtual reader that vpcd adds to the machine's pcscd; the names come from the
        // readers array of the JSON body.
        var body = await _client.GetFromJsonAsync<JsonElement>("/debug/pcsc");

        var readers = body.GetProperty("readers").EnumerateArray().Select(r => r.GetString()).ToList();
        Assert.Contains("Virtual PCD 00 00", readers);
    }

    [Fact]
    public async Task Read_refuses_this_operating_system()
    {
        var response = await _client.GetAsync("/read");

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        var problem = await response.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Unsupported operating system (for now).", problem.GetProperty("detail").GetString());
    }

    /// <summary>
    /// Builds a CORS preflight, an OPTIONS request with both Origin and
    /// Access-Control-Request-Method; the TrayApp tests reuse it.
    /// </summary>
    internal static HttpRequestMessage Preflight(string path, string origin)
    {
        var request = new HttpRequestMessage(HttpMethod.Options, path);
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "GET");
        return request;
    }
}
