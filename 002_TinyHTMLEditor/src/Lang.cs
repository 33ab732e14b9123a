/*
 * Picks English or Polish text from the current UI culture; Load must run before t.
 */
using System.Globalization;

static class Lang
{
    public static bool IsPL { get; private set; }

    public static void Load()
    {
        IsPL = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "pl";
    }

    public static string t(string en, string pl)
    {
        return IsPL ? pl : en;
    }
}
