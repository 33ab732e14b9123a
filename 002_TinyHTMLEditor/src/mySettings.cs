/*
 * Persists a form's position, size and maximized state as indented JSON in a fixed file under the
 * user's local application data folder. Form1 calls RestoreWindowPlacement on load and
 * SaveWindowPlacement when it finally closes. Restoring gives up on a missing, unreadable or
 * malformed file, a size under 200 by 150, or bounds that touch no screen's working area. In each
 * of those cases the form keeps its default placement.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

public class mySettings {
    /// <summary>
    /// A plain data object whose public properties are what System.Text.Json reads and writes.
    /// </summary>
    private sealed class WindowSettings
    {
        public int Left { get; set; }
        public int Top { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public bool IsMaximized { get; set; }
    }

    private const string SettingsFileName = "window-settings.json";

    public static void RestoreWindowPlacement(Form f)
    {
        WindowSettings settings = LoadWindowSettings();
        if (settings == null)
        {
            return;
        }

        Rectangle savedBounds = new Rectangle(
            settings.Left,
            settings.Top,
            settings.Width,
            settings.Height);

        if (!IsBoundsVisibleOnAnyScreen(savedBounds))
        {
            return;
        }

        // Manual start position is required, or WinForms would override DesktopBounds with its
        // default placement.
        f.StartPosition = FormStartPosition.Manual;
        f.DesktopBounds = savedBounds;

        if (settings.IsMaximized)
        {
            // Maximizing after setting the bounds keeps the saved rectangle as the size the window
            // returns to when restored.
            f.WindowState = FormWindowState.Maximized;
        }
    }

    public static void SaveWindowPlacement(Form f)
    {
        // When the form is maximized or minimized, RestoreBounds gives the normal-state rectangle,
        // so the saved size is the one the window returns to.
        Rectangle boundsToSave = f.WindowState == FormWindowState.Normal
            ? f.DesktopBounds
            : f.RestoreBounds;

        WindowSettings settings = new WindowSettings
        {
            Left = boundsToSave.Left,
            Top = boundsToSave.Top,
            Width = boundsToSave.Width,
            Height = boundsToSave.Height,
            IsMaximized = f.WindowState == FormWindowState.Maximized
        };

        string path = GetSettingsFilePath();
        string? dir = Path.GetDirectoryName(path);

        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        // Write errors are not caught here and propagate to the caller.
        File.WriteAllText(path, json);
    }

    private static WindowSettings LoadWindowSettings()
    {
        string path = GetSettingsFilePath();
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            string json = File.ReadAllText(path);
            WindowSettings settings = JsonSerializer.Deserialize<WindowSettings>(json);

            // An undersized window is treated as bad data. For example, a saved width of 150
            // discards the whole file.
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

    private static bool IsBoundsVisibleOnAnyScreen(Rectangle bounds)
    {
        // Any overlap is enough. A window that is mostly off-screen still restores if part of it
        // intersects a working area.
        return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(bounds));
    }

    private static string GetSettingsFilePath()
    {
        string appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "HTML_Viewer");

        return Path.Combine(appDir, SettingsFileName);
    }

}
