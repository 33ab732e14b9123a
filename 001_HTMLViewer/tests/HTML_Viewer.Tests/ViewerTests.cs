/*
 * Drives the viewer's Form1 end to end through Ui. Each test gets a new temporary folder holding
 * page.html, other.html and style.css, and the UI culture is pinned to en-US. The test shows a
 * window and pumps its messages until the page engine reports a URL. It then checks the title, the
 * path box and page text read back by scripts, along with reloads, the pipe hand-off, saved
 * placement, the external link, engine failure and Polish texts. xUnit builds a new instance for
 * each test, so the constructor and Dispose give every test fresh files. PipeTestFirst puts the
 * pipe test ahead of the others.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using HTML_Viewer;
using Xunit;

[TestCaseOrderer("PipeTestFirst", "HTML_Viewer.Tests")]
public class ViewerTests : IDisposable
{
    /// <summary>
    /// The Guid in "N" form is 32 hex digits with no hyphens, so every test instance gets its own
    /// folder.
    /// </summary>
    private readonly string site = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));
    private readonly string page;

    public ViewerTests()
    {
        Directory.CreateDirectory(site);
        page = Path.Combine(site, "page.html");
        // The 5000px div makes the page tall enough to scroll to 1200, which the reload test needs
        // in order to see the scroll position survive.
        File.WriteAllText(page, "<h1>Hello</h1><div style='height:5000px'></div>");
        File.WriteAllText(Path.Combine(site, "other.html"), "<h1>Other</h1>");
        File.WriteAllText(Path.Combine(site, "style.css"), "h1 { color: red }");
        // English texts such as "Web Preview" are expected by default; the Polish test sets its
        // culture after this runs.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
    }

    /// <summary>
    /// The recursive delete also removes files that a test rewrote or added.
    /// </summary>
    public void Dispose() => Directory.Delete(site, true);

    private static Form1 Open(params string[] args)
    {
        var form = Ui.Show(new Form1(args));
        // Source stays null until the engine has navigated once, so callers of Open can use Url
        // without a null check.
        Ui.WaitFor(() => Ui.View(form).Source != null, "the first page");
        return form;
    }

    private static string Url(Form form) => Ui.View(form).Source!.AbsoluteUri;

    /// <summary>
    /// Script returns JSON, so a heading Hello comes back as "\"Hello\"" with its quotes. When
    /// there is no h1, the &amp;&amp; yields null and the result is the text null.
    /// </summary>
    private static string Heading(Form form) => Ui.Script(form, "document.querySelector('h1') && document.querySelector('h1').textContent");

    // Sets a mark in the page that a reload wipes out, and returns a check for that.
    private static Func<bool> MarkPage(Form form)
    {
        Ui.Script(form, "window.mark = 1");
        // A reload gives a new window object, so mark reads as undefined and comes back as null.
        // Requiring a non-null heading as well ensures the new document has finished parsing its
        // h1.
        return () => Ui.Script(form, "window.mark") == "null" && Heading(form) != "null";
    }

    [Fact]
    public void StartWithPathShowsThatPage()
    {
        Environment.CurrentDirectory = Path.GetDirectoryName(site)!;
        // The argument has surrounding spaces, quotes and a relative path with a forward slash.
        // The test expects Form1 to resolve it against the current directory to exactly the full
        // path of page.
        using var form = Open("  \"" + Path.GetFileName(site) + "/page.html\" ");
        Ui.WaitFor(() => Heading(form) == "\"Hello\"", "the page");

        Assert.Equal("Web Preview - page.html", form.Text);
        Assert.Equal(page, Ui.Find<TextBox>(form, "textBox1").Text);
        // StartsWith rather than Equal, because the loaded URL may carry a query such as ?t=.
        Assert.StartsWith(new Uri(page).AbsoluteUri, Url(form));
    }

    [Theory]
    [InlineData()]
    [InlineData("missing.html")]
    public void NoPathOrMissingFileShowsStartPage(params string[] args)
    {
        using var form = Open(args);
        Ui.WaitFor(() => Ui.Script(form, "!!document.body && document.body.innerText.includes('Click button 📂 on top to open file.')") == "true", "the start page");

        Assert.Equal("Web Preview", form.Text);
        // The start page is shown without a file URL, so Source stays about:blank.
        Assert.Equal("about:blank", Url(form));
    }

    [Fact]
    public void ChangeInFolderReloadsHtmlInPlaceAndOtherFilesFresh()
    {
        using var form = Open(page);
        Ui.WaitFor(() => Heading(form) == "\"Hello\"", "the page");
        string first = Url(form);

        // The page is scrolled first so the assert can tell an in-place reload, which keeps
        // scrollY at 1200, from a fresh load.
        Ui.Script(form, "window.scrollTo(0, 1200)");
        Func<bool> reloaded = MarkPage(form);
        File.WriteAllText(page, "<h1>Changed</h1><div style='height:5000px'></div>");
        Ui.WaitFor(reloaded, "the reload after an html change");
        // An extra half second of pumping lets a late second navigation or scroll change show up
        // before the asserts run.
        Ui.Pump(500);
        Assert.Equal("\"Changed\"", Heading(form));
        Assert.Equal("1200", Ui.Script(form, "window.scrollY"));
        Assert.Equal(first, Url(form));

        // A change to a non-html file must give a fresh load whose URL differs by a ?t= query.
        File.WriteAllText(Path.Combine(site, "style.css"), "h1 { color: blue }");
        Ui.WaitFor(() => Url(form) != first, "a fresh load after a css change");
        Assert.Contains("?t=", Url(form));
    }

    [Fact]
    public void F5ReloadsInPlaceAndCtrlF5ForcesFreshLoad()
    {
        using var form = Open(page);
        Ui.WaitFor(() => Heading(form) == "\"Hello\"", "the page");
        string first = Url(form);
        // ProcessCmdKey is protected, so it is called through reflection with an empty Message. A
        // true result means the form handled the key.
        MethodInfo processCmdKey = typeof(Form1).GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)!;

        Func<bool> reloaded = MarkPage(form);
        Assert.True((bool)processCmdKey.Invoke(form, new object[] { new Message(), Keys.F5 })!);
        Ui.WaitFor(reloaded, "the reload after F5");
        Assert.Equal(first, Url(form));

        // Keys.Control | Keys.F5 combines the modifier flag with the key code, as a real Ctrl+F5
        // press does.
        processCmdKey.Invoke(form, new object[] { new Message(), Keys.Control | Keys.F5 });
        Ui.WaitFor(() => Url(form) != first, "a fresh load after Ctrl+F5");
    }

    [Fact]
    public void PathOnPipeSwitchesRunningWindowAndRestoresIt()
    {
        using var form = Open(page);
        // The window is minimised first so the test can check that a path arriving on the pipe
        // brings it back to Normal.
        form.WindowState = FormWindowState.Minimized;

        Ui.SendToPipe("htmlviewer_pipe", Path.Combine(site, "other.html"));
        Ui.WaitFor(() => Heading(form) == "\"Other\"", "the other page");

        Assert.Equal("Web Preview - other.html", form.Text);
        Assert.Equal(FormWindowState.Normal, form.WindowState);
    }

    [Fact]
    public void PlacementIsSavedOnCloseAndRestoredUnlessUnusable()
    {
        // On this platform LocalApplicationData follows XDG_DATA_HOME, which Ui points at a test
        // folder.
        string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HTML_Viewer", "window-settings.json");
        var placement = new Rectangle(120, 90, 700, 420);
        // The test does not wait for a page, since only placement matters; Close is what writes
        // the settings file.
        var form = Ui.Show(new Form1(new string[0]));
        form.DesktopBounds = placement;
        form.Close();
        Assert.Equal(700, JsonDocument.Parse(File.ReadAllText(settings)).RootElement.GetProperty("Width").GetInt32());

        using (var restored = Ui.Show(new Form1(new string[0])))
            Assert.Equal(placement, restored.DesktopBounds);

        // The cases are a width of 150, text that is not JSON, and a position far off screen. Each
        // must be rejected, leaving StartPosition as something other than Manual.
        foreach (string unusable in new[]
        {
            "{\"Left\":120,\"Top\":90,\"Width\":150,\"Height\":420}",
            "not json",
            "{\"Left\":-9000,\"Top\":-9000,\"Width\":700,\"Height\":420}"
        })
        {
            File.WriteAllText(settings, unusable);
            using var ignored = Ui.Show(new Form1(new string[0]));
            Assert.NotEqual(FormStartPosition.Manual, ignored.StartPosition);
        }
    }

    [Fact]
    public void CoffeeButtonOpensSupportAddressInBrowser()
    {
        // The browser hook is set up before the window opens, so the click's launch goes to the
        // script that notes the address.
        Func<string> opened = Ui.FakeBrowser();
        using var form = Open();
        Ui.WaitFor(() => Ui.Script(form, "!!document.getElementById('coffeeBtn')") == "true", "the coffee button");
        Ui.Script(form, "document.getElementById('coffeeBtn').click()");

        Ui.WaitFor(() => opened() == "https://buycoffee.to/example-author", "the support address in the browser");
    }

    [Fact]
    public void EngineThatCannotStartShowsError()
    {
        // A browser path that does not exist makes engine start-up fail. The finally block clears
        // the variable so later tests start normally.
        Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", "/nonexistent/chromium");
        try
        {
            using var form = Ui.Show(new Form1(new string[0]));
            Label label = Ui.Find<Label>(form, "labelError");
            Ui.WaitFor(() => label.Visible, "the error label");
            Assert.StartsWith("WebView2 init error:", label.Text);
        }
        finally
        {
            Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER", null);
        }
    }

    [Fact]
    public void PolishUiCultureGivesPolishTexts()
    {
        // This is set after the constructor's en-US and before Form1 is built, so the form picks
        // up Polish.
        Thread.CurrentThread.CurrentUICulture = new CultureInfo("pl-PL");
        using var form = Open();
        Ui.WaitFor(() => Ui.Script(form, "!!document.body && document.body.innerText.includes('Kliknij przycisk 📂')") == "true", "the Polish start page");
        Assert.Equal("Podgląd strony web", form.Text);
    }
}
