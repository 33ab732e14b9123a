/*
 * Chooses English or Polish text by the UI culture; IsPL stays false until Load runs.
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
    { return IsPL ? pl : en; }
}
