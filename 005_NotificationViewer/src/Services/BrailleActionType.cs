namespace NotificationViewer.Services
{
	/// <summary>
	/// Braille output for a notification that matches a rule.
	/// </summary>
	public enum BrailleActionType
	{
		ShowNothing,
		FlashMessage,
		ShortenFlashMessage,
	}
}
