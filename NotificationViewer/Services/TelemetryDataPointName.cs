/*
 * Names of the telemetry data points passed to ITelemetry.Submit.
 */
namespace NotificationViewer.Services
{
	public enum TelemetryDataPointName
	{
		Session,
		Navigation,
		History,
		ManageRules,
		RulesChanged,
		Crash,
	}
}
