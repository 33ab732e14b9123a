/*
 * Shows a local HTML file in a WebView2 control and reloads it when files in its folder tree
 * change. The path can come from the first command-line argument, the open dialog, or a line that
 * another process sends over a named pipe; the last two go through SetCurrentFile and
 * LoadCurrentDocument. Nothing is loaded until WebView_Ready sets webViewReady, so a path given at
 * startup is shown only after initialization succeeds. Watcher events are passed to the UI thread
 * and restart a 500 ms timer, so a burst of changes leads to one NavigateToHtmlFile call. The
 * shared forceReload flag, set on opening a file, by most watcher events and by Ctrl+F5, chooses
 * between a cache-busting navigation and an in-place reload that restores the vertical scroll
 * position.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace HTML_Viewer;

public class Form1 : Form
{
    /// <summary>
    /// Absolute path of the shown file, or null when there is none; set at construction and by
    /// SetCurrentFile.
    /// </summary>
    private string? htmlFilePath;
    private System.Windows.Forms.Timer? reloadTimer;
    private FileSystemWatcher? htmlFileWatcher;
    /// <summary>
    /// Becomes true only after CoreWebView2 initialization succeeds; until then LoadCurrentDocument
    /// and NavigateToHtmlFile return at once.
    /// </summary>
    private bool webViewReady;
    private bool isReloading;
    /// <summary>
    /// When set, the next NavigateToHtmlFile navigates to the URL with a unique query instead of
    /// calling Reload, and clears the flag.
    /// </summary>
    private bool forceReload;

    private System.ComponentModel.IContainer? components = null;
    private Panel topPanel;
    private Button buttonOpen;
    private TextBox textBox1;
    private Microsoft.Web.WebView2.WinForms.WebView2 webView21;
    private Label labelError;

    public Form1(string[] args)
    {
        InitializeComponent();
        Lang.Load();
        this.KeyPreview = true;
        // Only the path is stored here; it is loaded once the WebView reports that it is ready.
        htmlFilePath = GetHtmlFilePath(args);
    }

    /// <summary>
    /// Uses only the first argument and trims whitespace and then quotes, so "  \"a b.html\" "
    /// becomes a b.html, resolved against the current directory. An empty result gives null, and
    /// the file's existence is not checked.
    /// </summary>
    internal static string? GetHtmlFilePath(string[] args)
    {
        if (args.Length == 0)
            return null;

        string raw = args[0].Trim().Trim('"');
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        return Path.GetFullPath(raw);
    }

    private void Form1_Load(object sender, EventArgs e)
    {
        StartPipeServer();

        mySettings.RestoreWindowPlacement(this);

        // Debounce timer: each ScheduleReload restarts it, so it ticks only 500 ms after the last
        // file event.
        reloadTimer = new System.Windows.Forms.Timer { Interval = 500 };
        reloadTimer.Tick += ReloadTimer_Tick;

        ShowCurrentPath();
        // The handler is attached before initialization is requested, and the result arrives
        // through that event rather than the returned task.
        webView21.CoreWebView2InitializationCompleted += WebView_Ready;
        webView21.EnsureCoreWebView2Async();
        ActiveControl = webView21;

    }

    /// <summary>
    /// On failure, shows the error label and leaves webViewReady false, so no document is ever
    /// loaded; on success, hooks page messages and loads the current path.
    /// </summary>
    private void WebView_Ready(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {

            labelError.Text = Lang.t("WebView2 init error", "WebView2 błąd inicjalizacji") + ":" + e.InitializationException?.Message;
            labelError.Visible = true;
            return;
        }
        webView21.CoreWebView2.WebMessageReceived += OnWebMessage;
        webViewReady = true;
        LoadCurrentDocument();
    }
    void OnWebMessage( object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? message;
        // A message that is not a string throws ArgumentException and is dropped.
        try { message = e.TryGetWebMessageAsString(); }
        catch (ArgumentException) { return; }
        // Only this exact message from the page opens the external browser; all others, strings
        // or not, are ignored.
        if( message == "__postaw|kawe__")
        {
            showInWebBrowser.Show("https://buycoffee.to/example-author");
            return;
        }
    }
    private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
    {
        // The timer and watcher are shut down so that no tick or file event reaches the form after
        // it closes.
        mySettings.SaveWindowPlacement(this);
        reloadTimer?.Stop();
        reloadTimer?.Dispose();
        reloadTimer = null;
        DisposeWatcher();
    }

    private void buttonOpen_Click(object sender, EventArgs e)
    {
        using (var dialog = new OpenFileDialog())
        {
            // file filters - proposed list
            dialog.Filter = Lang.t("HTML files (*.html;*.htm)|*.html;*.htm|All files (*.*)|*.*", "Pliki html (*.html;*.htm)|*.html;*.htm|Wszystkie pliki (*.*)|*.*");
            dialog.Title = Lang.t("Select HTML file", "Wybierz plik html");

            //opening dialog in the iniitla/previous folder
            if (!string.IsNullOrWhiteSpace(htmlFilePath) && File.Exists(htmlFilePath))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(htmlFilePath);
                dialog.FileName = Path.GetFileName(htmlFilePath);
            }

            if(dialog.ShowDialog( this ) != DialogResult.OK)
            {
                return;
            }

            SetCurrentFile(dialog.FileName);
         }
    }

    private void SetCurrentFile(string? filePath)
    {
        // A null or blank path clears the current file, which LoadCurrentDocument answers with the
        // welcome page and no watcher.
        htmlFilePath = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetFullPath(filePath);
        ShowCurrentPath();
        LoadCurrentDocument();
    }

    private void ShowCurrentPath()
    {
        textBox1.Text = htmlFilePath ?? string.Empty;
        // Moves the caret to the end so the file-name end of a long path stays visible.
        textBox1.SelectionStart = textBox1.Text.Length;
        textBox1.SelectionLength = 0;
        textBox1.ScrollToCaret();
        string lbl = Lang.t("Web Preview", "Podgląd strony web");
        this.Text = string.IsNullOrWhiteSpace(htmlFilePath) || !File.Exists(htmlFilePath) ? lbl : lbl + " - " + Path.GetFileName(htmlFilePath);
    }

    private void LoadCurrentDocument()
    {
        if (!webViewReady)
            return;

        // A missing file drops the watcher and shows the placeholder page instead.
        if (string.IsNullOrWhiteSpace(htmlFilePath) || !File.Exists(htmlFilePath))
        {
            DisposeWatcher();        // stop watcher
            webView21.NavigateToString(About.SimplePage(Lang.t("<h3>Html Viewer</h3>Click button 📂 on top to open file.<br>","<h3>Html Viewer</h3>Kliknij przycisk 📂 na górze aby otworzyć plik.<br>")));
            return;
        }

        // A newly opened file always gets a real navigation that bypasses the cache rather than a
        // Reload.
        forceReload = true;        // when we open new file we want full reload
        UpdateWatcher(htmlFilePath);
        NavigateToHtmlFile();
    }

    /// <summary>
    /// Watches every file in the document's folder and its subfolders, so edits to linked styles,
    /// scripts or images also trigger a reload. The previous watcher is disposed first, so only one
    /// exists at a time.
    /// </summary>
    private void UpdateWatcher(string filePath)
    {
        DisposeWatcher();

        string? dir = Path.GetDirectoryName(filePath);
        string? file = Path.GetFileName(filePath);
        if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(file))
            return;

        htmlFileWatcher = new FileSystemWatcher(dir)
        {
            Filter = "*.*",
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName
                         | NotifyFilters.Size
                         | NotifyFilters.LastWrite,
            EnableRaisingEvents = true
        };

        htmlFileWatcher.Changed += HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Created += HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Renamed += HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Deleted += HtmlFileWatcher_OnFileChanged;
    }

    private void DisposeWatcher()
    {
        if (htmlFileWatcher == null)
            return;

        // Events are switched off and handlers detached before disposal, so the disposed watcher
        // calls nothing.
        htmlFileWatcher.EnableRaisingEvents = false;
        htmlFileWatcher.Changed -= HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Created -= HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Renamed -= HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Deleted -= HtmlFileWatcher_OnFileChanged;
        htmlFileWatcher.Dispose();
        htmlFileWatcher = null;
    }

    /// <summary>
    /// Runs off the UI thread. Files with no extension, or with .html or .htm in any case, leave
    /// forceReload as it is and get the scroll-keeping reload; any other extension, such as
    /// style.css, forces a full navigation.
    /// </summary>
    private void HtmlFileWatcher_OnFileChanged(object? sender, FileSystemEventArgs e)
    {
        string ext = Path.GetExtension(e.FullPath).ToLower();
        if (!String.IsNullOrEmpty(ext) && ext != ".html" && ext != ".htm")
        {
            forceReload = true;        // zmiana innego typu pliku niż root index.html - wymaga pelnego odswiezenia
        }
  
        // BeginInvoke posts the work to the UI thread without waiting for it.
        BeginInvoke(new Action(ScheduleReload));
    }

    private void ScheduleReload()
    {
        // The timer is null after the form closes, so late events do nothing.
        if (reloadTimer == null)
            return;

        reloadTimer.Stop();
        reloadTimer.Start();
    }

    private void ReloadTimer_Tick(object? sender, EventArgs e)
    {
        // NavigateToHtmlFile is async void, so this flag covers it only until its first await.
        if (isReloading)
            return;

        isReloading = true;

        try
        {
            // Stopped so that each burst of changes gives exactly one tick.
            reloadTimer?.Stop();
            NavigateToHtmlFile();
        }
        finally
        {
            isReloading = false;
        }
    }

    /// <summary>
    /// Each loop pass creates a new inbound pipe server, waits for one client, reads one line as a
    /// file path and applies it on the UI thread; Invoke blocks until that is done. Any exception
    /// is swallowed, and the loop retries after 100 ms.
    /// </summary>
    private void StartPipeServer()
    {
        Task.Run(async () =>
        {
            while (true)
            {
                try
                {
                    using var server = new NamedPipeServerStream(
                        "htmlviewer_pipe",
                        PipeDirection.In,
                        1,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous
                    );

                    await server.WaitForConnectionAsync();

                    using var reader = new StreamReader(server);
                    var path = await reader.ReadLineAsync();

                    // An empty line, or a client that closes without sending data, is ignored.
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        Invoke(new Action(() =>
                        {
                            SetCurrentFile(path);
                            BringToFrontSafe();
                        }));
                    }
                }
                catch
                {
                    // prosty demon - ignorujemy błędy pipe
                    await Task.Delay(100);
                }
            }
        });
    }
    /// <summary>
    /// Acts only when the window is minimized: it restores the window, moves it back on screen and
    /// activates it; otherwise nothing happens.
    /// </summary>
    private void BringToFrontSafe()
    {
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
            EnsureWindowVisible();
            Show();
            BringToFront();
            Activate();
        }
    }
    /// <summary>
    /// Moves the window when its top is above the working area or less than 40 px above its bottom.
    /// Example: working area 0–1040 and 0–1920, Top 1020, Left -200, Width 800: 1020 + 40 &gt;
    /// 1040, so Top becomes 10 and Left becomes Max(0, Min(-200, 1120)) = 0.
    /// </summary>
    private void EnsureWindowVisible()
    {
        // RestoreBounds gives the normal-state rectangle when the window is not in the Normal
        // state.
        Rectangle current = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;

        Rectangle workingArea = Screen.FromRectangle(current).WorkingArea;

        // wystarczy korekta wyłącznie zbyt wysoko na głównym ekranie - sytuacja powstała po odłączeniu drugiego ekranu
        int titleProbeHeight = 40;

        if( current.Top < workingArea.Top || current.Top + titleProbeHeight > workingArea.Bottom ) 
        {
            int left = Math.Max(workingArea.Left, Math.Min(current.Left, workingArea.Right - current.Width));
            int top = workingArea.Top + 10;

            if (WindowState == FormWindowState.Normal)
            {
                SetBounds(left, top, current.Width, current.Height);
            }
            else
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(left, top, current.Width, current.Height);
            }
        }
    }

    /// <summary>
    /// Chooses one of three routes: a forced navigation with a ?t=ticks query; a plain navigation
    /// when the view has no source or an about: page; or a Reload that keeps the scroll position
    /// when the view still shows this file. If the view has moved to another file or to a non-file
    /// URL, change events leave it alone.
    /// </summary>
    private async void NavigateToHtmlFile()
    {
        if (!webViewReady || string.IsNullOrWhiteSpace(htmlFilePath) || !File.Exists(htmlFilePath))
            return;

        string newUrl = new Uri(htmlFilePath).AbsoluteUri; // np. file:///C:/path/to/index.htm - normalizuje ścieżkę do standardowej, poprawnej postaci URI (zamiana \ → /, formatowanie spacji itd.)

        if (forceReload)
        {
            forceReload = false;
            // The current tick count makes every forced URL unique.
            webView21.CoreWebView2.Navigate(newUrl+"?t="+DateTime.Now.Ticks);
            return;
        }
        Uri? currentUri = null;
        try
        {
            currentUri = webView21.Source;
        }
        catch
        {
            // ignorujemy - null oznacza że jestemy na stronie powitalnej
        }

        if (currentUri == null || currentUri.Scheme == "about")
        {
            webView21.CoreWebView2.Navigate(newUrl);
            return;
        }

        if (currentUri.Scheme != Uri.UriSchemeFile)
            return;

        // newUrl has no query or fragment, while the current URI may carry ?t=... from a forced
        // navigation or a #section; GetLeftPart drops both before the comparison.
        string currentPathBase = currentUri.GetLeftPart(UriPartial.Path); // właściwa analiza ścieżki, bez problemu procentowego (spacje w ścieżkach itd.)

        // zastosowanie uri.GetLeftPart(UriPartial.Path)) zapewnia właściwe porównanie nawet jeżeli jest referencja do sekcji w pliku np jako #nazwa_sekcji


        if (!string.Equals(currentPathBase, newUrl, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The position is kept here: the reload wipes out the page's own variables.
        string scrollY = "0";
        try
        {
            // ExecuteScriptAsync returns the result as JSON, here a number such as 350 or 350.5,
            // which is placed straight into the scroll script below.
            scrollY = await webView21.ExecuteScriptAsync("window.scrollY");
        }
        catch { }

        // xresh zachowując pozycję
        webView21.CoreWebView2.Reload();
        // Waits 100 ms after Reload before scrolling; if the script call fails, the page stays
        // where the reload left it.
        await Task.Delay(100);

        try
        {
            await webView21.ExecuteScriptAsync("window.scrollTo(0, " + scrollY + ");");
        }
        catch { }



    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Ctrl+F5 forces a full cache-busting navigation, while plain F5 uses the scroll-keeping
        // route; both keys are consumed here.
        if (keyData == (Keys.Control | Keys.F5))
        {
            forceReload = true;
            NavigateToHtmlFile();
            return true;
        }

        if (keyData == Keys.F5)
        {
            NavigateToHtmlFile();
            return true;
        }

        return base.ProcessCmdKey(ref msg, keyData);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
        topPanel = new Panel();
        textBox1 = new TextBox();
        buttonOpen = new Button();
        webView21 = new Microsoft.Web.WebView2.WinForms.WebView2();
        labelError = new Label();
        topPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)webView21).BeginInit();
        SuspendLayout();
        // 
        // topPanel
        // 
        topPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        topPanel.Controls.Add(textBox1);
        topPanel.Controls.Add(buttonOpen);
        topPanel.Location = new Point(0, 0);
        topPanel.Name = "topPanel";
        topPanel.Size = new Size(832, 31);
        topPanel.TabIndex = 0;
        // 
        // textBox1
        // 
        textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        textBox1.BackColor = Color.FromArgb(64, 64, 64);
        textBox1.BorderStyle = BorderStyle.FixedSingle;
        textBox1.ForeColor = Color.FromArgb(224, 224, 224);
        textBox1.Location = new Point(1, 1);
        textBox1.Margin = new Padding(0);
        textBox1.Name = "textBox1";
        textBox1.ReadOnly = true;
        textBox1.Size = new Size(787, 27);
        textBox1.TabIndex = 0;
        // 
        // buttonOpen
        // 
        buttonOpen.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        buttonOpen.Image = Properties.Resources.dir;
        buttonOpen.Location = new Point(790, 1);
        buttonOpen.Name = "buttonOpen";
        buttonOpen.Size = new Size(39, 27);
        buttonOpen.TabIndex = 1;
        buttonOpen.UseVisualStyleBackColor = true;
        buttonOpen.Click += buttonOpen_Click;
        // 
        // webView21
        // 
        webView21.AllowExternalDrop = true;
        webView21.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        webView21.CreationProperties = null;
        webView21.DefaultBackgroundColor = Color.White;
        webView21.Location = new Point(0, 32);
        webView21.Name = "webView21";
        webView21.Size = new Size(832, 421);
        webView21.TabIndex = 0;
        webView21.ZoomFactor = 1D;
        // 
        // labelError
        // 
        labelError.BackColor = Color.FromArgb(255, 192, 192);
        labelError.BorderStyle = BorderStyle.FixedSingle;
        labelError.Font = new Font("Segoe UI", 12F, FontStyle.Bold);
        labelError.ForeColor = Color.FromArgb(64, 64, 64);
        labelError.Location = new Point(39, 60);
        labelError.Name = "labelError";
        labelError.Size = new Size(457, 132);
        labelError.TabIndex = 2;
        labelError.Text = "Inicjalizacja ...";
        labelError.TextAlign = ContentAlignment.MiddleCenter;
        labelError.Visible = false;
        // 
        // Form1
        // 
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Color.FromArgb(32, 32, 32);
        ClientSize = new Size(832, 453);
        Controls.Add(labelError);
        Controls.Add(topPanel);
        Controls.Add(webView21);
        ForeColor = Color.FromArgb(224, 224, 224);
        Icon = (Icon)resources.GetObject("$this.Icon");
        MinimumSize = new Size(570, 350);
        Name = "Form1";
        Text = "Web Preview";
        FormClosing += Form1_FormClosing;
        Load += Form1_Load;
        topPanel.ResumeLayout(false);
        topPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)webView21).EndInit();
        ResumeLayout(false);
    }
}
