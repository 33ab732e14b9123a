/*
 * Exposes the image resource named dir from the HTML_Viewer.Properties.Resources table as a
 * Bitmap, through one shared ResourceManager.
 */
namespace HTML_Viewer.Properties;

/// <summary>Typed access to Resources.resx.</summary>
internal static class Resources
{
    private static readonly System.Resources.ResourceManager resourceManager =
        new("HTML_Viewer.Properties.Resources", typeof(Resources).Assembly);

    /// <summary>The 📂 button's image.</summary>
    internal static Bitmap dir => (Bitmap)resourceManager.GetObject("dir")!;
}
