/*
 * Read-only settings: language, user and shared settings paths, debug and rules flags.
 */
namespace NotificationViewer.Services
{
    public interface IAppConfig
    {
		public string Language { get; }
		public string UserSettingsPath { get; }
		public string SharedSettingsPath { get; }
		public bool DebugMode { get; }
		public bool EnableRules { get; }
	}
}
