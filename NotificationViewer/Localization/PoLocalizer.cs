using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using LocalizerDotNetAPI;

namespace NotificationViewer.Localization
{
	/// <summary>
	/// Localized DLL specific setup of C#/XAML Localization.  Handling UICulture and FrameworkElement setup, as well as the
	/// DLL specific handle to Jaws Localizer.
	/// </summary>
	class PoLocalizer
	{
		/// <summary>
		/// To be called during DLL Init() step.
		/// </summary>
		/// <param name="language">Three letter language code: Jaws Language().</param>
		public void InitializeAssembly(string language)
		{
			// Any failure is logged and swallowed, so startup goes on with whatever localizer
			// state was reached.
			try
			{
				//Find Localizer.jfd and tell Localizer about it.
				string localizerDLLDirectory = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
				// The localizer must know its own directory before it can search for product
				// locale files.
				Localizer.SetLocalizerDLLDirectory(localizerDLLDirectory);

				//Find the jcd file for this product.
				string foundProductLocaleDirectory, foundMessageDomain;
				Localizer.FindProductLocaleDirectory(out foundProductLocaleDirectory, out foundMessageDomain, language, new string[] { "JAWS" });
				// If no locale directory or domain is found, the files beside this assembly and
				// the JAWS domain are used, so the default domain is always set.
				if (string.IsNullOrEmpty(foundProductLocaleDirectory))
					foundProductLocaleDirectory = localizerDLLDirectory; //Default to looking next to this DLL for jcd files.
				if (string.IsNullOrEmpty(foundMessageDomain))
					foundMessageDomain = "JAWS"; //Default to product name JAWS
				Localizer.SetDefaultMessageDomain(foundMessageDomain, foundProductLocaleDirectory);

				//set localizer to use .po files.
				Localizer.SetLocaleFromThreeLetterAbbrev(language);

				// Culture is set last, after the localizer has its locale.
				SetUICulture(language);
			}
			catch (Exception ex)
			{
				FSLogging.Logging.FSLogError(Logger.General, "Error initializing Localization: {0}", ex);
			}
		}

		/// <summary>
		/// Expects at least two characters; a shorter language throws here and is caught by the
		/// caller's handler.
		/// </summary>
		private void SetUICulture(string language)
		{
			var currentCultureInfo = System.Globalization.CultureInfo.CurrentCulture;

			//We have to set CurrentCulture here instead of using locale.ini because locale.ini is lazy loaded and the other assemblies
			//loaded by the app will trigger the lazy load before this point is reached.
			string twoLetterCode = language.Substring(0, 2);
			foreach (var cInfo in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.NeutralCultures)
				.OrderByDescending(c => string.Equals(language, c.ThreeLetterWindowsLanguageName, StringComparison.OrdinalIgnoreCase)))
			{
				// Matches the first two letters of the three-letter code against each neutral
				// culture's Windows language name; cultures whose whole name is the code come
				// first, so a variant sharing those letters (cht, chs) is not taken for it.
				if (string.Equals(twoLetterCode, cInfo.ThreeLetterWindowsLanguageName.Substring(0, 2), StringComparison.OrdinalIgnoreCase))
				{
					// If the matching culture already has the current language, the current
					// culture, including its region, is kept.
					if (string.Equals(cInfo.TwoLetterISOLanguageName, currentCultureInfo.TwoLetterISOLanguageName, StringComparison.OrdinalIgnoreCase))
					{
						break; //The currentCulture is the culture we want to use.
					}

					//Put the system in the correct language, as defined by Jaws language
					System.Globalization.CultureInfo.CurrentCulture = cInfo;
					// Both cultures are set so formatting and resource lookup agree.
					System.Globalization.CultureInfo.CurrentUICulture = cInfo;
					// With no match, the current culture stays as it was.
					break;
				}
			}

			//It seems like this is necessary because, CurrentUICulture, by default, is handled with respect to AppContext.  We need to
			//Use the XmlLanguage namespace and language tags to set it for the entire windows process so that XAML controls that are
			//Magically localized take our current language, as set and infered here, rather than grabbing the local system locale.
			FrameworkElement.LanguageProperty.OverrideMetadata(
					typeof(FrameworkElement),
					new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag))
				);
		}
	}
}
