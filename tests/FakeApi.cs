/*
 * Serves HTTP on a free loopback port for the SDK tests. A background loop takes one request at a
 * time, logs its path and body, and replies with whatever the settable Answer function returns.
 * The default answer, Translate, plays the language list and batch endpoints; tests swap Answer to
 * fake failures and read Requests or Batches to count calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Evravio.Sdk.Tests;

/// <summary>Test helper: an HTTP responder on 127.0.0.1 whose answers each test sets.</summary>
internal sealed class FakeApi : IDisposable
{
    public const string LanguagesJson =
        "{\"sourceLanguage\":\"en\",\"languages\":[{\"code\":\"en\"},{\"code\":\"fr\"},{\"code\":\"de\"},{\"code\":\"es\"}]}";

    private readonly HttpListener _listener = new HttpListener();

    public FakeApi()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseUrl = $"http://127.0.0.1:{port}/api";
        _ = Task.Run(ServeAsync);
    }

    public string BaseUrl { get; }

    /// <summary>
    /// Concurrent because the serving loop enqueues on another thread while tests read.
    /// </summary>
    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    /// <summary>Answers (path, request body) with a status, a body and an optional Retry-After in seconds.</summary>
    public Func<string, string, (int Status, string Body, int? RetryAfter)> Answer { get; set; } = Translate;

    /// <summary>The bodies of the /batch requests received so far.</summary>
    public List<JsonElement> Batches =>
        Requests.Where(r => r.Path.EndsWith("/batch")).Select(r => JsonDocument.Parse(r.Body).RootElement).ToList();

    /// <summary>The language list, and each batch text translated as "[language] text".</summary>
    public static (int, string, int?) Translate(string path, string body)
    {
        if (path.EndsWith("/languages")) return (200, LanguagesJson, null);
        // Any other path gets an empty JSON object with status 200.
        if (!path.EndsWith("/batch")) return (200, "{}", null);
        var request = JsonDocument.Parse(body).RootElement;
        var language = request.GetProperty("targetLanguage").GetString();
        // For a batch of targetLanguage fr and texts [Save], this yields one translation, [fr]
        // Save.
        var translations = request.GetProperty("texts").EnumerateArray()
            .Select(t => new { sourceText = t.GetString(), translatedText = $"[{language}] {t.GetString()}" });
        return (200, JsonSerializer.Serialize(new { translations }), null);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Closing the listener makes GetContextAsync throw, which ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            Requests.Enqueue((context.Request.Url!.AbsolutePath, body));
            // Answer is read per request, so a test's replacement takes effect on the next
            // request.
            var (status, answer, retryAfter) = Answer(context.Request.Url.AbsolutePath, body);
            context.Response.StatusCode = status;
            if (retryAfter != null) context.Response.AddHeader("Retry-After", retryAfter.ToString());
            var bytes = Encoding.UTF8.GetBytes(answer);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Stops the listener and with it the serving loop.
    /// </summary>
    public void Dispose() => _listener.Close();

    /// <summary>
    /// Each call creates a new uniquely named directory under the system temp folder, so tests
    /// don't see each other's files.
    /// </summary>
    public static string TempDirectory() => Directory.CreateTempSubdirectory("evravio-test").FullName;

    public static void NoLog(string level, string message)
    {
    }
}
