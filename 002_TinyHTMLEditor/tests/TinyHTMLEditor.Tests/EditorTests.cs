/*
 * Drives the editor's Form1 through Ui. Each test primes the clipboard before the window opens and
 * then waits until TinyMCE in the page reports initialized. Toolbar buttons are clicked by their
 * aria-label, and the content is read back as JSON through getContent. Hints are read from the
 * text of the notifications. The tests cover start-up with and without editor.html, clipboard load
 * and copy, closing with placement saving, the pipe, engine failure in Polish, and the IsHtml
 * check.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using TinyHTMLEditor;
using Xunit;

[TestCaseOrderer("PipeTestFirst", "TinyHTMLEditor.Tests")]
public class EditorTests
{
    /// <summary>
    /// English is pinned so that hint texts such as "Loaded HTML from clipboard" match.
    /// </summary>
    public EditorTests() => Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");

    // Under the test host, Application.StartupPath is the host's folder; Mono takes it from the
    // first command-line argument, which is pointed here at the program in the test output.
    [DllImport("__Internal")]
    private static extern int mono_runtime_set_main_args(int argc, string[] argv);

    /// <summary>
    /// The static constructor runs once before any test of the class, so every Form1 finds
    /// editor.html beside the TinyHTMLEditor.exe in the test output.
    /// </summary>
    static EditorTests() => mono_runtime_set_main_args(1, new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TinyHTMLEditor.exe") });

    /// <summary>Starts the editor with the given clipboard and waits until TinyMCE is ready.</summary>
    private static Form1 Open(string clipboard)
    {
        // The clipboard is set before the form is built because the form reads it at start-up, as
        // HtmlOnClipboardIsLoadedWhenEditorIsReady shows.
        Clipboard.SetText(clipboard);
        var form = Ui.Show(new Form1());
        // Until initialized is true, activeEditor may be missing, and Content or Click would fail.
        Ui.WaitFor(() => Ui.Script(form, "!!(window.tinymce && tinymce.activeEditor && tinymce.activeEditor.initialized)") == "true", "the editor");
        return form;
    }

    private static string Content(Form form) => Ui.Script(form, "tinymce.activeEditor.getContent()");

    /// <summary>
    /// Picks the toolbar button by label; for example, Close becomes button[aria-label="Close"].
    /// </summary>
    private static void Click(Form form, string button) => Ui.Script(form, $"document.querySelector('button[aria-label=\"{button}\"]').click()");

    /// <summary>
    /// The texts of all stacked notifications are joined with '|', so a hint counts if any
    /// notification contains it.
    /// </summary>
    private static void WaitForHint(Form form, string hint) =>
        Ui.WaitFor(() => Ui.Script(form, "Array.from(document.querySelectorAll('.tox-notification__body')).map(n => n.innerText).join('|')").Contains(hint), "the hint " + hint);

    [Fact]
    public void StartShowsEditorPageOrWarningWithoutItWhoseCoffeeButtonWorks()
    {
        Func<string> opened = Ui.FakeBrowser();
        using (var form = Open("plain text"))
            Assert.EndsWith("/editor.html", Ui.View(form).Source!.AbsolutePath);

        // Application.StartupPath points at the test output because of the static constructor.
        string editor = Path.Combine(Application.StartupPath, "editor.html");
        // Moving editor.html aside forces the warning page. The finally block moves it back, so
        // later tests find it even when this one fails.
        File.Move(editor, editor + ".away");
        try
        {
            using var form = Ui.Show(new Form1());
            Ui.WaitFor(() => Ui.Script(form, "!!document.body && document.body.innerText.includes('Missing file editor.html !!!')") == "true", "the warning page");
            Ui.Script(form, "document.getElementById('coffeeBtn').click()");
            Ui.WaitFor(() => opened() == "https://buycoffee.to/valdatia", "the support address in the browser");
        }
        finally
        {
            File.Move(editor + ".away", editor);
        }
    }

    [Fact]
    public void HtmlOnClipboardIsLoadedWhenEditorIsReady()
    {
        using var form = Open("<p>from the clipboard</p>");
        Ui.WaitFor(() => Content(form) == "\"<p>from the clipboard</p>\"", "the clipboard's HTML");
        WaitForHint(form, "Loaded HTML from clipboard");
    }

    [Fact]
    public void LoadFromClipboardHintsOrFillsEmptyEditor()
    {
        // Three clicks follow. Plain text gives a hint, HTML fills the editor, and the same HTML
        // again gives "Already same content".
        using var form = Open("plain text");

        Click(form, "Load from clipboard");
        WaitForHint(form, "Clipboard does not contain HTML");

        Clipboard.SetText("<p>loaded</p>");
        Click(form, "Load from clipboard");
        Ui.WaitFor(() => Content(form) == "\"<p>loaded</p>\"", "the loaded HTML");

        Click(form, "Load from clipboard");
        WaitForHint(form, "Already same content");
    }

    [Fact]
    public void CopyPutsEditorHtmlOnClipboard()
    {
        using var form = Open("plain text");
        // TinyMCE normalises <b> to <strong> inside a paragraph, which is the text the copy is
        // expected to produce.
        Ui.Script(form, "tinymce.activeEditor.insertContent('<b>typed</b>')");

        Click(form, "Copy to clipboard");
        // The copy is finished once the clipboard no longer holds the text primed by Open.
        Ui.WaitFor(() => Clipboard.GetText() != "plain text", "the copy");

        Assert.Equal("<p><strong>typed</strong></p>", Clipboard.GetText());
        // A copy must also mark the editor clean.
        Assert.Equal("false", Ui.Script(form, "tinymce.activeEditor.isDirty()"));
    }

    [Fact]
    public void CloseWithCleanEditorClosesWindowAndSavesPlacement()
    {
        // The editor saves its placement into the same HTML_Viewer folder that the viewer uses.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HTML_Viewer", "window-settings.json");
        using var form = Open("plain text");
        form.DesktopBounds = new Rectangle(60, 50, 900, 400);

        Click(form, "Close");
        Ui.WaitFor(() => form.IsDisposed, "the window to close");
        // The space after the colon shows that the settings JSON is written indented.
        Assert.Contains("\"Width\": 900", File.ReadAllText(settings));
    }

    [Fact]
    public void HelloOnPipeLoadsClipboard()
    {
        using var form = Open("plain text");
        // The clipboard changes only after the window is open, so only the pipe message can cause
        // it to load.
        Clipboard.SetText("<p>from a second launch</p>");

        Ui.SendToPipe("tinyHtmlEditor_pipe", "hello");
        Ui.WaitFor(() => Content(form) == "\"<p>from a second launch</p>\"", "the clipboard's HTML");
    }

    [Fact]
    public void EngineThatCannotStartHidesViewAndShowsErrorInPolish()
    {
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", "/nonexistent/chromium");
        try
        {
            using var form = Ui.Show(new Form1());
            Label label = Ui.Find<Label>(form, "labelError");
            Ui.WaitFor(() => label.Visible, "the error label");
            Assert.StartsWith("Błąd WebView2:", label.Text);
            // On failure the view is hidden and only the label remains.
            Assert.False(Ui.View(form).Visible);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", null);
        }
    }

    /// <summary>
    /// A closing tag or a self-closing tag counts, with surrounding spaces ignored. A bare
    /// &lt;br&gt;, angle brackets that form no tag, and blank text do not count.
    /// </summary>
    [Theory]
    [InlineData("<b>x</b>", true)]
    [InlineData("  <br/>  ", true)]
    [InlineData("<br>", false)]
    [InlineData("a < b > c", false)]
    [InlineData("   ", false)]
    public void IsHtmlWantsClosingOrSelfClosingTag(string text, bool isHtml) => Assert.Equal(isHtml, Form1.IsHtml(text));
}
