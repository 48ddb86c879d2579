using NotificationViewer.Services;

namespace NotificationViewer.Models;

/// <summary>
/// Simple POD type for passing command liner values around the app.
/// </summary>
internal class AppConfig : IAppConfig
{
    /// <summary>
    /// Every property reads through to this object on each access, so nothing is copied in the
    /// constructor.
    /// </summary>
    private CommandLine m_commandLine;

    #region IAppConfig

    public string? Language => m_commandLine.Language;
    public string? UserSettingsPath => m_commandLine.UserSettingsPath;
    public string? SharedSettingsPath => m_commandLine.SharedSettingsPath;
    public bool DebugMode => m_commandLine.DebugMode;
    public bool EnableRules => m_commandLine.EnableRules;

    #endregion IAppConfig

    public AppConfig(CommandLine commandLine)
    {
        m_commandLine = commandLine;
    }
}
