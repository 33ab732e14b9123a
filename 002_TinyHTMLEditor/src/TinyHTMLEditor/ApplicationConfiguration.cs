namespace TinyHTMLEditor {
    static class ApplicationConfiguration {
        /// <summary>
        /// SetCompatibleTextRenderingDefault throws if any control already exists, so this must run
        /// before the first window.
        /// </summary>
        public static void Initialize() {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
#if NET
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
        }
    }
}
