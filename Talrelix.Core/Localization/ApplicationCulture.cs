/*
 * Maps a language preference to a culture tag, falling back to the supplied system tag for any
 * unlisted value. It then applies the resolved culture to a shared field and to the default and
 * current thread cultures.
 */
using System.Globalization;
using Talrelix.Core.Models;

namespace Talrelix.Core.Localization;

public static class ApplicationCulture
{
	private static CultureInfo _currentCulture = CultureInfo.CurrentUICulture;

	/// <summary>
	/// The volatile read pairs with the write in Use, so other threads see the latest culture.
	/// </summary>
	public static CultureInfo Current => Volatile.Read(ref _currentCulture);

	public static void Use(LanguagePreference preference, string systemLanguageTag)
	{
		var languageTag = preference switch
		{
			LanguagePreference.English => "en",
			LanguagePreference.French => "fr",
			LanguagePreference.German => "de",
			LanguagePreference.Italian => "it",
			LanguagePreference.Spanish => "es",
			LanguagePreference.Portuguese => "pt",
			LanguagePreference.Dutch => "nl",
			_ => systemLanguageTag
		};

		Use(languageTag);
	}

	public static void Use(string languageTag)
	{
		// Blank tags, and tags that are not found (caught below), leave every culture setting
		// unchanged.
		if (string.IsNullOrWhiteSpace(languageTag))
		{
			return;
		}

		try
		{
			var culture = CultureInfo.GetCultureInfo(languageTag);
			Volatile.Write(ref _currentCulture, culture);
			CultureInfo.DefaultThreadCurrentCulture = culture;
			CultureInfo.DefaultThreadCurrentUICulture = culture;
			CultureInfo.CurrentCulture = culture;
			CultureInfo.CurrentUICulture = culture;
		}
		catch (CultureNotFoundException)
		{
		}
	}
}
