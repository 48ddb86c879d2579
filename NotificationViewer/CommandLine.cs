using FSLogging;

namespace NotificationViewer;

/// <summary>
/// Startup values parsed from the arguments, given as /Name:value switches (names as the properties below,
/// any case); /DebugMode and /EnableRules alone mean true, or take :true/:false/:1/:0.
/// </summary>
internal class CommandLine
{
    public string Language { get; private set; } = "enu";
    public string? UserSettingsPath { get; private set; }
    public string? SharedSettingsPath { get; private set; }
    public bool DebugMode { get; private set; }
    public bool EnableRules { get; private set; }

    public CommandLine(string[] args)
    {
        foreach (string arg in args)
        {
            int colon = arg.IndexOf(':');
            string name = (colon < 0 ? arg : arg.Substring(0, colon)).TrimStart('/', '-').ToLowerInvariant();
            string? value = colon < 0 ? null : arg.Substring(colon + 1);
            bool flag = value is null || value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);

            switch (name)
            {
                case "language": Language = value ?? Language; break;
                case "usersettingspath": UserSettingsPath = value; break;
                case "sharedsettingspath": SharedSettingsPath = value; break;
                case "debugmode": DebugMode = flag; break;
                case "enablerules": EnableRules = flag; break;
                default: Logger.General.FSLogWarning($"Unknown command line argument: {arg}"); break;
            }
        }
    }
}
