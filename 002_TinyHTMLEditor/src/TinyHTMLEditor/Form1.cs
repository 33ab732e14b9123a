/*
 * Hosts an editor page, editor.html next to the executable, in WebView2 and bridges it to the
 * Windows clipboard and to later launches of the program. The page talks to the form through web
 * messages: fixed tokens trigger actions, and any other non-empty message is copied to the
 * clipboard. A named mutex in Main keeps a single running instance. A second launch with HTML on
 * the clipboard pings that instance over a named pipe, and the instance's background listener
 * hands the request to the UI thread. Closing is intercepted so unsaved TinyMCE content can be
 * copied out, and window placement is restored on load and saved on close.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;
using System.Windows.Forms;

namespace TinyHTMLEditor
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set only after WebView2 initializes successfully. Pipe-driven pastes check it because,
        /// until then, no script can run.
        /// </summary>
        private bool webViewReady = false;

        public Form1()
        {
            InitializeComponent();
            // Runs before any Lang.t call in Load or in the web view callbacks, so every localized
            // string uses the detected culture.
            Lang.Load();
            this.KeyPreview = true;
         }

        private void Form1_Load(object sender, EventArgs e) {
            mySettings.RestoreWindowPlacement(this);
            // The pipe server starts before the web view exists, which is why
            // HandlePasteFromClipboard checks webViewReady.
            StartPipeServer();

            // The handler is attached before EnsureCoreWebView2Async, so the completion event
            // cannot be missed. The call is not awaited, and its result arrives through
            // WebView_Ready.
            webView21.CoreWebView2InitializationCompleted += WebView_Ready;
            webView21.EnsureCoreWebView2Async();
        }

        private void WebView_Ready(object sender, CoreWebView2InitializationCompletedEventArgs e)
        {
            // On failure the web view is hidden and the error label is shown in its place.
            // webViewReady stays false, so pipe pastes are ignored for the rest of the session.
            if (!e.IsSuccess)
            {
                webView21.Visible = false;
                labelError.Text = Lang.t("WebView2 error:\r\n", "Błąd WebView2:\r\n") + e.InitializationException?.Message;
                labelError.Visible = true;
                return;
            }

         
            // Subscribing before any navigation ensures that the page's first message, such as the
            // ready token, is received.
            webView21.CoreWebView2.WebMessageReceived += OnWebMessage;
            webViewReady = true;

            string path = Path.Combine(Application.StartupPath, "editor.html");
            if (File.Exists(path))
            {
                webView21.Source = new Uri(path);
            }
            else
            {
                // When editor.html is absent, the generated card page is shown instead, with a
                // warning passed as its subtitle HTML.
                webView21.NavigateToString(About.SimplePage("<h1>⚠️</h1> "+ Lang.t("Missing file editor.html !!!", "Brak pliku editor.html !!!")));
            }
        }

        /// <summary>
        /// This is an async void event handler. Each token is matched exactly and returns, and any
        /// other message falls through to the clipboard copy at the end.
        /// </summary>
        private async void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg = e.TryGetWebMessageAsString();

            // This is the token posted by the button on the About card page.
            if (msg == "__postaw|kawe__")
            {
                showInWebBrowser.Show("https://buycoffee.to/valdatia");
                return;
            }

            if (msg == "__close__")
            {
                Close();
                return;
            }

            // This is an explicit load request. Unlike the pipe path, it compares the clipboard
            // with the current editor content and asks before replacing content that is non-empty
            // and different.
            if (msg == "__load__")
            {
                string clip = Clipboard.ContainsText() ? Clipboard.GetText() : "";

                // Check if valid HTML
                if (string.IsNullOrWhiteSpace(clip) || !IsHtml(clip))
                {
                    // JsonSerializer.Serialize produces a quoted, escaped JavaScript string
                    // literal, so the text cannot break the script. The same pattern wraps every
                    // string passed to the page.
                    await webView21.ExecuteScriptAsync("showHint(" + JsonSerializer.Serialize(Lang.t("Clipboard does not contain HTML", "Schowek nie zawiera HTML")) + ",'info')");
                    return;
                }

                // Check if current content
                string editorContent = JsonSerializer.Deserialize<string>(
                    await webView21.ExecuteScriptAsync("tinymce.activeEditor.getContent()")
                ) ?? "";

                // editor is empty
                if (string.IsNullOrWhiteSpace(editorContent))
                {
                    // An empty editor is filled without asking, because nothing would be lost.
                    await webView21.ExecuteScriptAsync("setContent(" + JsonSerializer.Serialize(clip) + ")");
                    return;
                }

                // content identical
                if (editorContent.Trim() == clip.Trim())
                {
                    // no need to reload
                    await webView21.ExecuteScriptAsync("showHint(" + JsonSerializer.Serialize(Lang.t("Already same content", "Zawartość schowka jest identyczna")) + ",'info')");
                    return;
                }

                // content differ  → ask user
                var result = MessageBox.Show(
                    this,
                    Lang.t("Replace current content?\r\nThis opreation cannot be undone.", "Zastąpić obecną zawartość?\r\nTa operacja nie może byc cofnięta."),
                    Lang.t("Warning", "Uwaga"),
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning
                );

                // Choosing No, or closing the dialog, leaves the editor unchanged.
                if (result == DialogResult.Yes)
                {
                    await webView21.ExecuteScriptAsync("setContent(" + JsonSerializer.Serialize(clip) + ")");
                    await webView21.ExecuteScriptAsync("showHint(" + JsonSerializer.Serialize(Lang.t("HTML loaded from clipboard", "Wczytano HTML ze schowka")) + ",'info')");
                }

                return;
            }

            // The page sends this once it has loaded. Clipboard HTML, if present, is loaded at
            // once without any prompt.
            if (msg == "__ready__")
            {
                // Any clipboard or script failure here is swallowed, and the page is left as it
                // is.
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        string clip = Clipboard.GetText();

                        if (IsHtml(clip))
                        {
                            // Both calls go in one script, so setContent runs before showHint.
                            // Here showHint gets a single argument.
                            string js =
                                $"setContent({JsonSerializer.Serialize(clip)}); " +
                                $"showHint({JsonSerializer.Serialize(Lang.t("Loaded HTML from clipboard", "Załadowano HTML ze schowka"))});";

                            await webView21.ExecuteScriptAsync(js);
                        }
                    }
                }
                catch  { }
                return;
            }

            // domyślne zachowanie przy innych wiadomościach; SetText refuses an empty text, so an
            // empty editor leaves the clipboard as it is.
            if (msg != "")
                Clipboard.SetText(msg);

        }

        /// <summary>
        /// This is a loose heuristic. After trimming, the text needs both angle brackets plus
        /// either "&lt;/" or "/&gt;". For example, "&lt;b&gt;x&lt;/b&gt;" passes, while
        /// "&lt;br&gt;" and "a &lt; b &gt; c" fail. Main uses the same test, so both instances
        /// agree on what counts as HTML.
        /// </summary>
        public static bool IsHtml(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();

            // basic HTML tags check
            return text.Contains("<") && text.Contains(">") &&
                (text.Contains("</") || text.Contains("/>"));
        }


        // ------------————————————————————————--------------
        // -- Copy data from secondary (repeated) instance
        // ------------————————————————————--------------

        private void StartPipeServer()
        {
            // Runs on a thread-pool task for the life of the process and serves one client
            // connection per loop pass. A new server stream is created on each pass and disposed
            // at the end of that pass by the using declarations.
            Task.Run(async () =>
            {
                while (true)
                {
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(
                        "tinyHtmlEditor_pipe",
                        System.IO.Pipes.PipeDirection.In);

                    await pipe.WaitForConnectionAsync();

                    using var reader = new StreamReader(pipe);
                    // Only the first line is read. Anything other than the hello token is ignored.
                    string msg = await reader.ReadLineAsync();

                    if (msg == "hello")
                    {
                        // Clipboard access and the web view both need the UI thread, so the work
                        // is posted there with BeginInvoke instead of running on the pool thread.
                        this.BeginInvoke(new Action(async () => await HandlePasteFromClipboard()));
                    }
                }
            });
        }


        /// <summary>
        /// Guards against re-entry: the dialog and script awaits pump messages, so another pipe
        /// request can arrive meanwhile. A second request is dropped, not queued, and so is one that
        /// comes before the web view is ready.
        /// </summary>
        private bool _pasteInProgress = false;

        /// <summary>
        /// Loads clipboard HTML into the editor for a pipe request, and asks first only when
        /// TinyMCE reports unsaved changes.
        /// </summary>
        private async Task HandlePasteFromClipboard()
        {
            if (_pasteInProgress || !webViewReady)
                return;

            _pasteInProgress = true;

            try
            {
                if (!Clipboard.ContainsText())
                    return;

                string html = Clipboard.GetText();

                if (string.IsNullOrWhiteSpace(html) || !IsHtml(html))
                    return;

                // Sprawdź czy edytor zawiera niezapisane zmiany
                string dirtyJs = await webView21.ExecuteScriptAsync(
                    "tinymce.activeEditor ? tinymce.activeEditor.isDirty() : false"
                );

                bool editorDirty = false;
                // ExecuteScriptAsync returns its result as JSON text, so "true" and "false" parse
                // to a bool. A "null" or unparseable result leaves editorDirty false, and the
                // paste then proceeds without asking.
                if (!string.IsNullOrEmpty(dirtyJs) && dirtyJs != "null")
                {
                    try
                    {
                        editorDirty = JsonSerializer.Deserialize<bool>(dirtyJs);
                    }
                    catch
                    {
                    }
                }

                // A clean editor is replaced without asking.
                if (editorDirty)
                {
                    var result = MessageBox.Show(
                        this,
                        Lang.t("Replace current content?", "Zastąpić obecną zawartość?"),
                        Lang.t("Warning", "Uwaga"),
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning
                    );

                    if (result != DialogResult.Yes)
                        return;
                }

                // Pobierz ponownie schowek w przypadku dialogu MessageBox
                html = Clipboard.GetText();

                // The re-read text must pass the same HTML test again before it is loaded.
                if (string.IsNullOrWhiteSpace(html) || !IsHtml(html))
                    return;

                // Załaduj HTML do edytora
                await webView21.ExecuteScriptAsync(
                    "setContent(" + JsonSerializer.Serialize(html) + ")"
                );
                
                await webView21.ExecuteScriptAsync(
                    "showHint(" + JsonSerializer.Serialize(Lang.t("HTML loaded from clipboard", "Wczytano HTML ze schowka")) + ",'info')"
                );
            }
            finally
            {
                // Cleared in finally so that an early return or a failing script call does not
                // block every later pipe request.
                _pasteInProgress = false;
            }
        }

        /// <summary>
        /// Set just before the second Close, so the re-entered FormClosing lets the form close
        /// instead of cancelling again.
        /// </summary>
        private bool _allowClose = false;

        /// <summary>
        /// Closing is cancelled first because this handler must await script calls, and an async
        /// void handler returns to WinForms at its first await. Once the checks finish, the form is
        /// closed again at the end.
        /// </summary>
        private async void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Zawsze pozwól zamknąć, jeśli wymusza to system (np. shutdown, menedżer zadań)
            if (e.CloseReason == CloseReason.WindowsShutDown ||
                e.CloseReason == CloseReason.TaskManagerClosing)
                return;

            // Jeśli już ustawiona flaga bezpiecznego zamknięcia — zamykamy
            if (_allowClose)
                return;

            // anuluj natychmiast
            e.Cancel = true;

            bool isDirty = false;
            try
            {
                string dirtyJs = await webView21.ExecuteScriptAsync(
                    "tinymce.activeEditor ? tinymce.activeEditor.isDirty() : false"
                );

                // Same JSON-to-bool parsing as in HandlePasteFromClipboard. A script or parse
                // error lands in the catch and counts as clean.
                if (!string.IsNullOrEmpty(dirtyJs) && dirtyJs != "null")
                    isDirty = JsonSerializer.Deserialize<bool>(dirtyJs);
            }
            catch
            {
                // brak edytora → nie ma niezapisanych zmian
                isDirty = false;
            }

            if (isDirty)
            {
                DialogResult result = MessageBox.Show(
                    this,
                    Lang.t("You have unsaved changes. Copy to clipboard?",
                           "Masz niezapisane zmiany. Skopiować do schowka?"),
                    Lang.t("Warning", "Uwaga"),
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning
                );

                // Cancel keeps the window open. _allowClose stays false, so the next close attempt
                // asks again.
                if (result == DialogResult.Cancel)
                {
                    // użytkownik anulował → zostajemy
                    return;
                }

                // Yes copies the content before closing, and No closes without copying.
                if (result == DialogResult.Yes)
                {
                    try
                    {
                        // getContent comes back JSON-encoded, and Deserialize turns it back into
                        // the raw HTML.
                        string content = await webView21.ExecuteScriptAsync("tinymce.activeEditor.getContent()");
                        string clean = JsonSerializer.Deserialize<string>(content) ?? "";

                        Clipboard.SetText(clean);
                    }
                    catch
                    {
                        // ignorujemy problemy schowka (rzadkie)
                    }
                }
            }

            // ——— bezpieczne zamknięcie ———
            mySettings.SaveWindowPlacement(this);
            // Placement is saved only on this path. Shutdown and Task Manager closes return before
            // reaching it.
            _allowClose = true;
            // This Close raises FormClosing again, which now returns at the _allowClose check.
            this.Close();
        }

    }

    /// <summary>
    /// Entry point that enforces a single instance. A second launch forwards the clipboard to the
    /// first instance and exits.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            const string mutexName = @"TinyHTMLEditor_SINGLE_INSTANCE";

            // createdNew reports whether this process created the named mutex. The using keeps the
            // mutex alive until Main returns, which covers the whole Application.Run.
            using var mutex = new System.Threading.Mutex(true, mutexName, out bool createdNew);

            if (!createdNew)
            {
                // uruchomiona jest już inna instancja programu
                try
                {
                    // Clipboard access needs an STA thread, which the STAThread attribute on Main
                    // provides even though Initialize has not run yet.
                    if (Clipboard.ContainsText())
                    {
                        string clip = Clipboard.GetText();
                        if (Form1.IsHtml(clip)) // użyj istniejącej definicji, by zachować spójność z kodem Form1
                        {
                            Clipboard.SetText(clip);
                            // Only a ping is sent. The running instance reads the HTML from the
                            // shared clipboard itself, so no content crosses the pipe.
                            SendToRunningInstance("hello");
                        }
                    }
                }
                catch { }
                return; // wychodzimy, nie uruchamiamy nowej instancji
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new Form1());
        }

        private static void SendToRunningInstance(string val)
        {
            if (string.IsNullOrWhiteSpace(val))
                return;

            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(
                    ".",
                    "tinyHtmlEditor_pipe",
                    System.IO.Pipes.PipeDirection.Out
                );

                // Waits at most 500 ms for the server. A timeout or any other pipe error falls
                // into the catch, and the launch ends with no message.
                pipe.Connect(500);

                using var writer = new StreamWriter(pipe)
                {
                    AutoFlush = true
                };

                // WriteLine supplies the line ending that ReadLineAsync in StartPipeServer waits
                // for.
                writer.WriteLine(val);
                writer.Flush();
            }
            catch
            {
                // ciche zignorowanie błędów IPC – nie chcemy crashować nowej instancji
            }
        }
    }


}
