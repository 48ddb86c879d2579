/*
 * Contract with one call switching rule processing on or off.
 */
namespace NotificationViewer.Services
{
	public interface IJawsCommunicator
	{
		void SetEnableRules(bool enabled);
	}
}
