/*
 * Opens a URL or path outside the application. A file: URL is passed to the browser executable
 * taken from the registry's HTTP open command, which is cached after the first successful lookup;
 * any other input goes through the shell, or through xdg-open on Unix. Any exception is caught,
 * its message is stored in lastError, and Show returns false.
 */
using Microsoft.Win32;
using System.Diagnostics;

public class showInWebBrowser
{
    /// <summary>
    /// Null and empty both mean "not found", so a failed lookup is tried again on the next access.
    /// </summary>
    private static string? _defaultBrowserPath = "";

    public static string? lastError { get; private set; } = "";
    private static string? DefaultBrowserPath
    {
        get
        {
            if (string.IsNullOrEmpty(_defaultBrowserPath))
            {
                _defaultBrowserPath = getDefaultBrowserPath();
            }
            return _defaultBrowserPath;
        }
    }
    /// <summary>
    /// Takes the executable from the command line: "\"C:\\b\\b.exe\" -- \"%1\"" gives C:\b\b.exe,
    /// and unquoted "b.exe %1" gives b.exe. A quoted value with no closing quote, a missing key or
    /// any exception gives null.
    /// </summary>
    private static string? getDefaultBrowserPath()
    {
        try
        {
            using (RegistryKey? key = Registry.ClassesRoot.OpenSubKey(@"HTTP\shell\open\command"))
            {
                var defaultBrowser = key?.GetValue(null)?.ToString();
                if (string.IsNullOrEmpty(defaultBrowser))
                    return null;
                if (defaultBrowser.StartsWith("\""))
                {
                    int secondQuote = defaultBrowser.IndexOf('"', 1);
                    if (secondQuote > 0)
                        return defaultBrowser.Substring(1, secondQuote - 1);
                }
                else
                {
                    int firstSpace = defaultBrowser.IndexOf(' ');
                    if (firstSpace > 0)
                        return defaultBrowser.Substring(0, firstSpace);
                    else
                        return defaultBrowser;
                }
            }
        }
        catch { }
        return null;
    }
    /// <summary>
    /// Returns true when starting the process did not throw; lastError is reset at the start of
    /// each call.
    /// </summary>
    public static bool Show(string urlOrPath)
    {
        try
        {
            lastError = "";
            string cleanUrl = urlOrPath.Trim('"');

            // Dla URLI file: używamy domyślnej przeglądarki
            if (cleanUrl.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
               
                string? browserPath = DefaultBrowserPath;

                // Uruchamiamy przeglądarkę z argumentem w cudzysłowie
                if (!string.IsNullOrEmpty(browserPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = browserPath,          // Pełna ścieżka do przeglądarki
                        Arguments = $"\"{cleanUrl}\"",   // Cały URL/argument w "
                        UseShellExecute = true
                    };
                    // With UseShellExecute, null only means that no new process was started: a
                    // running one took the page over.
                    Process.Start(psi);
                }else
                {
                // With no browser path found, the file URL is handed to the shell instead.
                var psi = new ProcessStartInfo
                {
                    FileName = cleanUrl,
                    UseShellExecute = true
                };
                    Process.Start(psi);

                }
            }
            else
            {
                // Mono's shell execute can't open a URL, so on Unix it goes to xdg-open.
                var psi = Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + cleanUrl + "\"")
                    : new ProcessStartInfo { FileName = cleanUrl, UseShellExecute = true };
                Process.Start(psi);
            }

            

            return true;
        }
        catch (Exception ex)
        {
            lastError = ex.Message;
            return false;
        }
    }
}
