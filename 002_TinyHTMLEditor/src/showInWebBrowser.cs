using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Windows.Forms;

/// <summary>
/// Opens a URL or path through the shell; failures return false with the reason in lastError
/// instead of throwing.
/// </summary>
public class showInWebBrowser
{
    public static string lastError { get; private set; } = "";

    private static string _defaultBrowserPath = "";

    /// <summary>
    /// Cached lazily; an empty result is not cached, so a failed lookup is retried on each call.
    /// </summary>
    private static string DefaultBrowserPath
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

    private static string getDefaultBrowserPath()
    {
        try
        {
            // Takes the executable from the default HTTP open command, e.g. "\"C:\\Apps\\br.exe\"
            // \"%1\"" gives C:\Apps\br.exe.
            using (RegistryKey key =
                Registry.ClassesRoot.OpenSubKey(
                    @"HTTP\shell\open\command"))
            {
                string value =
                    key?.GetValue(null)?.ToString();

                if (string.IsNullOrEmpty(value))
                    return "";

                // поддержка кавычек
                if (value.StartsWith("\""))
                {
                    // Without a closing quote it falls through to splitting at the first space.
                    int end = value.IndexOf('"', 1);
                    if (end > 0)
                        return value.Substring(1, end - 1);
                }

                // без кавычек
                int space = value.IndexOf(' ');
                if (space > 0)
                    return value.Substring(0, space);

                return value;
            }
        }
        catch
        {
        }

        return "";
    }

    /// <summary>
    /// Открывает файл в браузере по умолчанию.
    /// Возвращает true при успешном запуске процесса.
    /// </summary>
    public static bool Show(string urlOrPath)
    {
        try
        {
            lastError = "";

            string url = urlOrPath.Trim('"');

            // file:// — браузер по умолчанию напрямую
            if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            {
                string defaultBrowser = DefaultBrowserPath;

                if (!string.IsNullOrEmpty(defaultBrowser))
                {
                    // file: URLs go straight to the browser executable as one quoted argument, so
                    // the page opens in the browser rather than through the file association.
                    // A null process only means that a running browser took the page over.
                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = defaultBrowser,
                            Arguments = "\"" + url + "\"",
                            UseShellExecute = true
                        });
                }
                else
                {
                    Process.Start(
                        new ProcessStartInfo
                        {
                            FileName = url,
                            UseShellExecute = true
                        });
                }
            }
            else
            {
                // обычный файл; Mono's shell execute can't open a URL, so on Unix it goes to xdg-open.
                Process.Start(Environment.OSVersion.Platform == PlatformID.Unix
                    ? new ProcessStartInfo("xdg-open", "\"" + url + "\"")
                    : new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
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
