/*
 * Sets up message localization and the process culture from a three-letter language code.
 * InitializeAssembly points the localizer at the executable's folder and finds the JAWS locale
 * directory for the language, with fallbacks. It then picks a matching neutral .NET culture and
 * makes WPF elements use it. A failure at any step is logged, and the remaining steps are skipped.
 */
using LocalizerDotNetAPI;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView.Localization;

/// <summary>
/// This class initializes the localization support.
/// </summary>
class PoLocalizer
{
    public void InitializeAssembly(string language)
    {
        try
        {
            var executablePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            Localizer.SetLocalizerDLLDirectory(executablePath);
            Localizer.FindProductLocaleDirectory(out string localeDirectory, out string productName, language, new[] { "JAWS" });
            // Empty results fall back to the executable folder and the product name JAWS.
            if (string.IsNullOrEmpty(localeDirectory)) localeDirectory = executablePath;
            if (string.IsNullOrEmpty(productName)) productName = "JAWS";
            Localizer.SetDefaultMessageDomain(productName, localeDirectory);
            Localizer.SetLocaleFromThreeLetterAbbrev(language);

            SetUICulture(language);
        }
        catch (Exception e)
        {
            FSLogging.Logging.FSLogError(Logger.General, "Error initializing Localization: {0}", e);
        }
    }

    private void SetUICulture(string language)
    {
        var culture = CultureInfo.CurrentCulture;
        // A code shorter than two characters makes Substring throw; InitializeAssembly's catch
        // logs it.
        var twoLetterLanguageName = language.Substring(0, 2);
        // Cultures whose Windows name is the whole code come first, so "CHT" is not taken for "CHS".
        foreach (var cultureInfo in CultureInfo.GetCultures(CultureTypes.NeutralCultures)
                     .OrderByDescending(c => String.Equals(language, c.ThreeLetterWindowsLanguageName, StringComparison.OrdinalIgnoreCase)))
        {
            // Matches on the first two letters of the Windows name, so for "DEU" only cultures
            // whose Windows name starts with "DE" qualify.
            if (String.Equals(twoLetterLanguageName, cultureInfo.ThreeLetterWindowsLanguageName.Substring(0, 2), StringComparison.OrdinalIgnoreCase))
            {
                // If the current culture already has that ISO language, it is kept, so a regional
                // culture is not replaced by the neutral one.
                if (!String.Equals(cultureInfo.TwoLetterISOLanguageName, culture.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
                {
                    CultureInfo.CurrentCulture = cultureInfo;
                    CultureInfo.CurrentUICulture = cultureInfo;
                }
                // Stops at the first match, whether or not the culture changed.
                break;
            }
        }

        // Otherwise WPF elements format as en-US. OverrideMetadata may be called only once per
        // type, so this method must run only once per process.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(
                XmlLanguage.GetLanguage(
                    CultureInfo.CurrentCulture.IetfLanguageTag)));
    }
}
