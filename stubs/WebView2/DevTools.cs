// Stand-in for the WebView2 runtime, which exists only on Windows: a connection to a headless
// Debian chromium over the DevTools protocol, to which the stand-in control hands its pages.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

internal sealed class DevTools : IDisposable
{
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private static readonly JsonSerializerOptions IgnoreNulls = new() { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private readonly ClientWebSocket socket = new();
    private readonly string userDataDir = Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N"));
    private Process? browser;
    private int lastId;

    /// <summary>Raised on the receiving thread with each event's method and params.</summary>
    public event Action<string, JsonElement>? EventReceived;

    /// <summary>
    /// Starts the browser named by WEBVIEW2_BROWSER (else chromium) and connects to its page.
    /// </summary>
    public static async Task<DevTools> StartAsync()
    {
        var devTools = new DevTools();
        try
        {
            await devTools.ConnectAsync();
            return devTools;
        }
        catch
        {
            devTools.Dispose();
            throw;
        }
    }

    private async Task ConnectAsync()
    {
        browser = Process.Start(new ProcessStartInfo
        {
            FileName = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER") ?? "chromium",
            Arguments = "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking"
                      + " --disable-component-update --disable-sync --remote-debugging-port=0"
                      + " --user-data-dir=\"" + userDataDir + "\" about:blank",
            UseShellExecute = false,
            RedirectStandardError = true
        });

        const string prefix = "DevTools listening on ";
        string? line;
        while ((line = await browser.StandardError.ReadLineAsync()) != null && !line.StartsWith(prefix)) { }
        if (line == null)
            throw new InvalidOperationException("The browser ended before it opened DevTools.");
        _ = browser.StandardError.ReadToEndAsync();

        var browserUri = new Uri(line.Substring(prefix.Length).Trim());
        using var http = new HttpClient();
        using var targets = JsonDocument.Parse(await http.GetStringAsync("http://" + browserUri.Authority + "/json/list"));
        string pageUrl = targets.RootElement.EnumerateArray()
            .First(t => t.GetProperty("type").GetString() == "page")
            .GetProperty("webSocketDebuggerUrl").GetString()!;

        await socket.ConnectAsync(new Uri(pageUrl), CancellationToken.None);
        _ = Task.Run(ReceiveLoop);
    }

    /// <summary>Sends one command; the task ends with its result, or fails with its error.</summary>
    public async Task<JsonElement> Send(string method, object? parameters = null)
    {
        int id = Interlocked.Increment(ref lastId);
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(new { id, method, @params = parameters ?? new { } }, IgnoreNulls);
        await sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sendLock.Release();
        }
        return await reply.Task;
    }

    private async Task ReceiveLoop()
    {
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (part.MessageType == WebSocketMessageType.Close)
                    break;
                message.Write(buffer, 0, part.Count);
                if (!part.EndOfMessage)
                    continue;
                Dispatch(message.ToArray());
                message.SetLength(0);
            }
        }
        catch { }
        foreach (var reply in pending.Values)
            reply.TrySetException(new InvalidOperationException("The browser connection is closed."));
    }

    private void Dispatch(byte[] json)
    {
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        if (root.TryGetProperty("id", out JsonElement id))
        {
            if (!pending.TryRemove(id.GetInt32(), out var reply))
                return;
            if (root.TryGetProperty("error", out JsonElement error))
                reply.TrySetException(new InvalidOperationException(error.GetProperty("message").GetString()));
            else
                reply.TrySetResult(root.GetProperty("result").Clone());
        }
        else if (root.TryGetProperty("method", out JsonElement method))
        {
            EventReceived?.Invoke(method.GetString()!, root.GetProperty("params").Clone());
        }
    }

    public void Dispose()
    {
        try { socket.Abort(); } catch { }
        try
        {
            if (browser != null && !browser.HasExited)
            {
                browser.Kill();
                browser.WaitForExit(5000);
            }
        }
        catch { }
        try { Directory.Delete(userDataDir, true); } catch { }
    }
}
