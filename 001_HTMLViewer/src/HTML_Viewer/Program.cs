namespace HTML_Viewer;

static class Program
{
    /// <summary>
    /// A second launch hands its file to the running window over htmlviewer_pipe and exits.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        using var mutex = new System.Threading.Mutex(true, @"HTML_Viewer_SINGLE_INSTANCE", out bool createdNew);

        if (!createdNew)
        {
            string? path = Form1.GetHtmlFilePath(args);
            if (path != null)
                SendToRunningInstance(path);
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Form1(args));
    }

    private static void SendToRunningInstance(string path)
    {
        try
        {
            using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "htmlviewer_pipe", System.IO.Pipes.PipeDirection.Out);
            pipe.Connect(500);
            using var writer = new StreamWriter(pipe) { AutoFlush = true };
            writer.WriteLine(path);
        }
        catch
        {
            // The running window may be closing; the new launch exits quietly either way.
        }
    }
}
