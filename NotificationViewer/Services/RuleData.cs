namespace NotificationViewer.Services;

/// <summary>
/// Stores rule data that is used to match notifications to actions.
/// </summary>
public class RuleData
{
    /// <summary>
    /// "AppName" == GlobalAppName => global rule that matches any app.
    /// </summary>
    public const string GlobalAppName = "Global";

    /// <summary>
    /// Gets or sets unique identifier associated with this rule.
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets type of rule. Mostly used for filtering rules.
    /// </summary>
    public RuleType Type { get; set; }

    /// <summary>
    /// Gets or sets name of app for which the rule applies. Empty means rule applies to all apps.
    /// </summary>
    public string AppName { get; set; } = GlobalAppName;

    /// <summary>
    /// Gets or sets text to match against entire notification content. Empty means any notification matches
    /// </summary>
    public string MatchText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets whether to exclude matching notifications from history.
    /// </summary>
    public bool ExcludeFromHistory { get; set; }

    /// <summary>
    /// Gets or sets speech action to perform when matching notification is received.
    /// </summary>
    public SpeechActionData SpeechAction { get; set; } = new SpeechActionData();

    /// <summary>
    /// Gets or sets braille action to perform when matching notification is received.
    /// </summary>
    public BrailleActionData BrailleAction { get; set; } = new BrailleActionData();

    /// <summary>
    /// Returns a string that describes this object. Useful for logging.
    /// </summary>
    /// <returns>Formatted description of this object.</returns>
    public override string ToString()
    {
        // Every field goes into this string, including MatchText and both action parameters.
        // SaveRule and RuleExists write it to the log, so anything added here is logged too. A
        // null action parameter prints as nothing, because interpolation turns null into an empty
        // string.
        return $"RuleData(Id={Id}, Type={Type}, AppName={AppName}, MatchText={MatchText}, " +
               $"ExcludeFromHistory={ExcludeFromHistory}, " +
               $"SpeechAction(Type={SpeechAction.ActionType}, Parameter={SpeechAction.ActionParameter}), " +
               $"BrailleAction(Type={BrailleAction.ActionType}, Parameter={BrailleAction.ActionParameter}))";
    }
}
