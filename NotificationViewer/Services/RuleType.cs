/*
 * Kinds of rule matching; Contains is the only kind defined.
 */
namespace NotificationViewer.Services
{
	public enum RuleType
	{
		Contains,
	}
}
