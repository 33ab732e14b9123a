// Stand-in for the WebView2 runtime, which exists only on Windows: the Core types that the programs
// use, with only the members that they call.
namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2CreationProperties { }

public class CoreWebView2InitializationCompletedEventArgs : EventArgs
{
    internal CoreWebView2InitializationCompletedEventArgs(Exception? error) => InitializationException = error;

    public bool IsSuccess => InitializationException == null;

    public Exception? InitializationException { get; }
}

public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    private readonly string messageJson;

    internal CoreWebView2WebMessageReceivedEventArgs(string messageJson) => this.messageJson = messageJson;

    /// <summary>The posted message when it is a string; any other kind throws ArgumentException.</summary>
    public string TryGetWebMessageAsString()
    {
        using var message = System.Text.Json.JsonDocument.Parse(messageJson);
        return message.RootElement.ValueKind == System.Text.Json.JsonValueKind.String ? message.RootElement.GetString()! : throw new ArgumentException("The posted message is not a string.");
    }
}

public class CoreWebView2
{
    internal readonly DevTools DevTools;

    internal CoreWebView2(DevTools devTools) => DevTools = devTools;

    /// <summary>Raised on the UI thread for each window.chrome.webview.postMessage of the page.</summary>
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    internal void OnWebMessage(string messageJson) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(messageJson));

    public void Navigate(string uri) => _ = DevTools.Send("Page.navigate", new { url = uri });

    public void Reload() => _ = DevTools.Send("Page.reload");
}
