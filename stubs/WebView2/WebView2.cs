// Stand-in for the WebView2 runtime, which exists only on Windows: a control that shows the page of a
// headless Debian chromium (its screencast frames) and hands it clicks, the wheel and typed keys.
using System.ComponentModel;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control, ISupportInitialize
{
    private const string BindingName = "__webview2Post";
    private string? url;
    private Bitmap? frame;

    /// <summary>
    /// Stored but never read in this stub, unlike WebView2, where it controls whether items can be
    /// dropped onto the control.
    /// </summary>
    public bool AllowExternalDrop { get; set; }

    /// <summary>
    /// Ignored in this stub, unlike WebView2, which uses it to create its environment when
    /// initialization starts.
    /// </summary>
    public CoreWebView2CreationProperties? CreationProperties { get; set; }

    public Color DefaultBackgroundColor { get; set; } = Color.White;

    /// <summary>
    /// Never applied to the page in this stub, unlike WebView2, where setting it zooms the content.
    /// </summary>
    public double ZoomFactor { get; set; } = 1;

    public CoreWebView2? CoreWebView2 { get; private set; }

    public event EventHandler<CoreWebView2InitializationCompletedEventArgs>? CoreWebView2InitializationCompleted;

    /// <summary>The URL the page shows; about:blank after NavigateToString.</summary>
    public Uri? Source
    {
        get => url == null ? null : new Uri(url);
        // Until EnsureCoreWebView2Async has finished, CoreWebView2 is null here and the setter
        // throws NullReferenceException. WebView2 instead starts initialization itself when Source
        // is set.
        set => CoreWebView2!.Navigate(value!.AbsoluteUri);
    }

    public void BeginInit() { }

    public void EndInit() { }

    /// <summary>
    /// Starts the browser; CoreWebView2InitializationCompleted follows on the UI thread, with the
    /// error when the browser can't start.
    /// </summary>
    public async Task EnsureCoreWebView2Async()
    {
        SynchronizationContext ui = SynchronizationContext.Current!;
        Exception? error = null;
        try
        {
            DevTools devTools = await Task.Run(DevTools.StartAsync);
            if (IsDisposed)
            {
                // Closed while the browser started: it ends with the control.
                devTools.Dispose();
                return;
            }
            devTools.EventReceived += (method, args) => ui.Post(_ => OnDevToolsEvent(method, args), null);
            await devTools.Send("Page.enable");
            await devTools.Send("Runtime.enable");
            await devTools.Send("Runtime.addBinding", new { name = BindingName });
            await devTools.Send("Page.addScriptToEvaluateOnNewDocument", new
            {
                source = "window.chrome = window.chrome || {}; window.chrome.webview = { postMessage: m => " + BindingName + "(JSON.stringify(m)) };"
            });
            CoreWebView2 = new CoreWebView2(devTools);
            SendViewportSize();
            await devTools.Send("Page.startScreencast", new { format = "png" });
        }
        catch (Exception e)
        {
            error = e;
        }
        CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(error));
    }

    /// <summary>Shows the HTML while Source reads about:blank.</summary>
    public async void NavigateToString(string html)
    {
        JsonElement blank = await CoreWebView2!.DevTools.Send("Page.navigate", new { url = "about:blank" });
        await CoreWebView2.DevTools.Send("Page.setDocumentContent", new { frameId = blank.GetProperty("frameId").GetString(), html });
    }

    /// <summary>Runs the script in the page and returns its result as JSON, "null" for undefined.</summary>
    public async Task<string> ExecuteScriptAsync(string script)
    {
        JsonElement reply = await CoreWebView2!.DevTools.Send("Runtime.evaluate", new { expression = script, returnByValue = true });
        if (reply.TryGetProperty("exceptionDetails", out _) || !reply.GetProperty("result").TryGetProperty("value", out JsonElement value))
            return "null";
        return value.GetRawText();
    }

    private void OnDevToolsEvent(string method, JsonElement args)
    {
        if (IsDisposed || CoreWebView2 == null)
            return;
        switch (method)
        {
            case "Runtime.bindingCalled" when args.GetProperty("name").GetString() == BindingName:
                CoreWebView2.OnWebMessage(args.GetProperty("payload").GetString()!);
                break;
            case "Page.frameNavigated":
                JsonElement navigated = args.GetProperty("frame");
                if (!navigated.TryGetProperty("parentId", out _))
                    url = navigated.GetProperty("url").GetString() + (navigated.TryGetProperty("urlFragment", out JsonElement fragment) ? fragment.GetString() : "");
                break;
            case "Page.screencastFrame":
                _ = CoreWebView2.DevTools.Send("Page.screencastFrameAck", new { sessionId = args.GetProperty("sessionId").GetInt32() });
                using (var png = new MemoryStream(Convert.FromBase64String(args.GetProperty("data").GetString()!)))
                using (var image = Image.FromStream(png))
                {
                    frame?.Dispose();
                    frame = new Bitmap(image);
                }
                Invalidate();
                break;
        }
    }

    private void SendViewportSize()
    {
        if (CoreWebView2 != null && Width > 0 && Height > 0)
            _ = CoreWebView2.DevTools.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        SendViewportSize();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(DefaultBackgroundColor);
        if (frame != null)
            e.Graphics.DrawImage(frame, 0, 0, frame.Width, frame.Height);
    }

    private void SendMouse(string type, MouseEventArgs e, int deltaY = 0)
    {
        string button = e.Button switch { MouseButtons.Left => "left", MouseButtons.Right => "right", MouseButtons.Middle => "middle", _ => "none" };
        _ = CoreWebView2?.DevTools.Send("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button, clickCount = Math.Max(e.Clicks, 1), deltaX = 0, deltaY });
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Focus();
        SendMouse("mousePressed", e);
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        SendMouse("mouseReleased", e);
        base.OnMouseUp(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        SendMouse("mouseMoved", e);
        base.OnMouseMove(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        SendMouse("mouseWheel", e, -e.Delta);
        base.OnMouseWheel(e);
    }

    protected override bool IsInputKey(Keys keyData) => true;

    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        if (!char.IsControl(e.KeyChar))
            _ = CoreWebView2?.DevTools.Send("Input.insertText", new { text = e.KeyChar.ToString() });
        base.OnKeyPress(e);
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Only these eight keys, plus printable characters from OnKeyPress, reach the page in this
        // stub, whereas WebView2 hands the page the whole keyboard.
        string? key = e.KeyCode switch
        {
            Keys.Enter => "Enter", Keys.Back => "Backspace", Keys.Delete => "Delete", Keys.Tab => "Tab",
            Keys.Left => "ArrowLeft", Keys.Right => "ArrowRight", Keys.Up => "ArrowUp", Keys.Down => "ArrowDown",
            _ => null
        };
        if (key != null && CoreWebView2 != null)
        {
            string? text = e.KeyCode == Keys.Enter ? "\r" : null;
            int code = (int)e.KeyCode;
            _ = CoreWebView2.DevTools.Send("Input.dispatchKeyEvent", new { type = text == null ? "rawKeyDown" : "keyDown", key, code = key, windowsVirtualKeyCode = code, text });
            _ = CoreWebView2.DevTools.Send("Input.dispatchKeyEvent", new { type = "keyUp", key, code = key, windowsVirtualKeyCode = code });
        }
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            CoreWebView2?.DevTools.Dispose();
            frame?.Dispose();
        }
        base.Dispose(disposing);
    }
}
