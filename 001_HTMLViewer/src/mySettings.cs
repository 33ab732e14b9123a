/*
 * Saves a form's window position, size and maximized state as indented JSON in the user's local
 * application data folder, and restores them on a later start. RestoreWindowPlacement sets
 * StartPosition to Manual, so it only takes effect before the form is shown. A missing,
 * unreadable, undersized or fully offscreen placement leaves the form at its default position.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

public class mySettings
{
    private const string SettingsFileName = "window-settings.json";
    public static void RestoreWindowPlacement(Form f)
    {
        WindowSettings settings = LoadWindowSettings();
        if (settings == null)
        {
            return;
        }
        var bounds = new System.Drawing.Rectangle(settings.Left, settings.Top, settings.Width, settings.Height);
        // The saved rectangle is skipped when no screen's working area overlaps it, for example
        // after a monitor is removed.
        if (!IsBoundsVisibleOnAnyScreen(bounds))
        {
            return;
        }
        f.StartPosition = FormStartPosition.Manual;
        f.DesktopBounds = bounds;
        // The normal bounds are set before maximizing, so un-maximizing returns to the saved size.
        if (settings.IsMaximized)
        {
            f.WindowState = FormWindowState.Maximized;
        }
    }
    public static void SaveWindowPlacement(Form f)
    {
        // While the form is maximized or minimized, RestoreBounds holds its normal rectangle, so a
        // later restore still gets a usable size.
        var bounds = f.WindowState == FormWindowState.Normal
            ? f.DesktopBounds
            : f.RestoreBounds;

        var settings = new WindowSettings
        {
            Left = bounds.Left,
            Top = bounds.Top,
            Width = bounds.Width,
            Height = bounds.Height,
            IsMaximized = f.WindowState == FormWindowState.Maximized
        };

        var path = GetSettingsFilePath();
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });
        // This overwrites the previous file, and I/O errors here propagate to the caller.
        File.WriteAllText(path, json);
    }

    private static WindowSettings LoadWindowSettings()
    {
        var path = GetSettingsFilePath();
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(path);
            var settings = JsonSerializer.Deserialize<WindowSettings>(json);
            // A literal JSON null, or a size under 200 by 150, is treated as no saved placement.
            if (settings == null || settings.Width < 200 || settings.Height < 150)
            {
                return null;
            }

            return settings;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsBoundsVisibleOnAnyScreen(System.Drawing.Rectangle bounds)
    {
        // One overlapping pixel counts, so a window that is mostly offscreen is still accepted.
        return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
    }

    private static string GetSettingsFilePath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HTML_Viewer",
            SettingsFileName);
    }

    /// <summary>
    /// The property names become the JSON keys, and reading matches them case-sensitively by
    /// default.
    /// </summary>
    private sealed class WindowSettings
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsMaximized { get; set; }
    }
}
