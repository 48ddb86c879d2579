/*
 * Holds the viewer's user-visible texts: error titles and messages, rule window titles, action
 * names and format strings. Each text is looked up once through
 * LocalizerDotNetAPI.Localizer.Localize with a key and an English text, and the result is kept in
 * a static readonly field. The lookups run when the type is initialized, no later than the first
 * field read, and the results never change after that. The localizer therefore has to be set up
 * before any of these fields is read, or the values stay whatever the lookup gave at that moment.
 */
using System.Linq;
using NotificationViewer.Localization;

namespace NotificationViewer.Localization
{
    public class LocalizedStrings
	{
		/// <summary>
		/// Instances hold no state, because every string is a static field, so creating one adds
		/// nothing that reading the fields through the type does not already give.
		/// </summary>
		public LocalizedStrings() { }

		public static readonly string GenericErrorTitle = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.GenericErrorTitle", "Error");
		public static readonly string RuleAlreadyExistsErrorTitle = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.RuleExistsErrorTitle", "Rule Already Exists");
		public static readonly string GlobalRuleAppName = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.GlobalRuleAppName", "Global");

		/// <summary>
		/// This is a composite format with two placeholders, {0} and {1}, and a translation has to
		/// keep both for the two filled-in values to appear.
		/// </summary>
		public static readonly string FriendlyTimeFormat = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.FriendlyTimeFormat", "{0}, {1}");
		public static readonly string YesterdayTimeSuffix = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.YesterdayTimeSuffix", "Yesterday");

		/// <summary>
		/// These four fields share one key, NotificationViewer.SpeechActionType, and differ only in
		/// their English text. They end up with different translations only if the lookup takes
		/// that second argument into account.
		/// </summary>
		public static readonly string MuteSpeechActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SpeechActionType", "Mute");
		public static readonly string ShortenSpeechActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SpeechActionType", "Shorten");
		public static readonly string PlaySoundSpeechActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SpeechActionType", "Play sound");
		public static readonly string SpeakFullSpeechActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SpeechActionType", "Speak the full message");

		/// <summary>
		/// These three braille fields also share one key, NotificationViewer.BrailleActionType, and
		/// are told apart only by their English text.
		/// </summary>
		public static readonly string ShowNothingBrailleActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.BrailleActionType", "Show nothing");
		public static readonly string FlashMessageBrailleActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.BrailleActionType", "Show flash message");
		public static readonly string ShortenFlashMessageBrailleActionType = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.BrailleActionType", "Show shortened flash message");

		public static readonly string MatchTextNotSpecifiedError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.MatchTextNotSpecifiedError", "Please specify the text that a matching notification must contain.");
		public static readonly string ShortSpeechTextNotSpecifiedError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.ShortTextNotSpecifiedError", "Please specify the shortened text to speak for a matching notification.");
		public static readonly string SoundNotSpecifiedError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SoundNotSpecifiedError", "Please specify a sound file to play for a matching notification.");
		public static readonly string SoundNotFoundError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SoundNotFoundError", "Sound file not found at the specified path.");
		public static readonly string SoundPlaybackError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.SoundPlaybackError", "Failed to playback sound file.");
		public static readonly string ShortBrailleTextNotSpecifiedError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.ShortBrailleTextNotSpecifiedError", "Please specify the shortened Flash message for Braille.");

		public static readonly string RuleAlreadyExistsMessage = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.RuleAlreadyExistsMessage", "A rule for this app with the same matching text already exists.  You can edit that rule from the Manage Rules dialog, or you can create a new rule by changing the matching text here.");
		public static readonly string CreateRuleWindowTitle = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.CreateRuleWindowTitle", "Create Rule");
		public static readonly string ModifyRuleWindowTitle = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.ModifyRuleWindowTitle", "Modify Rule");
		public static readonly string NoRuleSelectedError = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.NoRuleSelectedError", "You must select a rule first.");
		public static readonly string ConfirmRuleDeleteTitle = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.ConfirmRuleDeleteTitle", "Confirm Delete");
		public static readonly string ConfirmRuleDeleteMessage = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.ConfirmRuleDeleteMessage", "Are you sure you want to delete this rule?");

		/// <summary>
		/// The single placeholder {0} is filled when the text is formatted, so a translation must
		/// keep it.
		/// </summary>
		public static readonly string LimitToAppFormat = LocalizerDotNetAPI.Localizer.Localize("NotificationViewer.LimitToAppFormat", "_Limit to notifications from {0}");
	}
}
