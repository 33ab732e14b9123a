using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Web.WebView2.WinForms;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

// Each test drives one window on its own thread's message loop, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives a program's window as a user's session would: shown, its messages pumped.</summary>
static class Ui
{
    static Ui()
    {
        // Window placement goes to a folder of the tests' own instead of the user's.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ui-tests-" + Process.GetCurrentProcess().Id));
    }

    public static T Show<T>(T form) where T : Form
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        form.Show();
        return form;
    }

    /// <summary>Pumps messages until the condition holds; fails after 30 s.</summary>
    public static void WaitFor(Func<bool> condition, string what)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > TimeSpan.FromSeconds(30))
                throw new TimeoutException("Waited in vain for " + what);
            Pump(20);
        }
    }

    public static void Pump(int milliseconds)
    {
        var clock = Stopwatch.StartNew();
        while (clock.ElapsedMilliseconds < milliseconds)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

    public static WebView2 View(Form form) => Find<WebView2>(form, "webView21");

    /// <summary>Runs a script in the window's page and returns its JSON result.</summary>
    public static string Script(Form form, string script)
    {
        WaitFor(() => View(form).CoreWebView2 != null, "the page engine");
        Task<string> result = View(form).ExecuteScriptAsync(script);
        WaitFor(() => result.IsCompleted, "the script " + script);
        return result.Result;
    }

    /// <summary>
    /// Makes xdg-open, which stands for the default browser, a script that notes the address it is
    /// given, and returns a check for the address opened since.
    /// </summary>
    public static Func<string> FakeBrowser()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "browser-" + Process.GetCurrentProcess().Id)).FullName;
        string opened = Path.Combine(folder, "opened.txt");
        File.Delete(opened);
        File.WriteAllText(Path.Combine(folder, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
        Process.Start("chmod", "+x '" + Path.Combine(folder, "xdg-open") + "'").WaitForExit();
        Environment.SetEnvironmentVariable("PATH", folder + ":" + Environment.GetEnvironmentVariable("PATH"));
        return () => File.Exists(opened) ? File.ReadAllText(opened).Trim() : null;
    }

    /// <summary>Writes one line into a program's pipe, as its second launch does.</summary>
    public static void SendToPipe(string pipeName, string line)
    {
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
        pipe.Connect(5000);
        using var writer = new StreamWriter(pipe) { AutoFlush = true };
        writer.WriteLine(line);
    }
}

/// <summary>
/// Runs a class's pipe test first. A program has one window per process, but here every closed
/// window's pipe listener lives on in the test process and holds the pipe's one instance.
/// </summary>
public class PipeTestFirst : ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.Name.Contains("Pipe") ? 0 : 1);
}
