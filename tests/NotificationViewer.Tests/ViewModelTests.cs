/*
 * Exercises the NotificationViewer view models against the store in a per-test folder.
 * Notifications are written through the interop's private native declarations. Messenger handlers
 * answer the requests a window would: those registered in the constructor run the rule editor on
 * demand and collect error messages. Tests then read back the store, the view models' lists and
 * commands, and the telemetry points in TelemetryDataPoint.Sent.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Input;

using CommunityToolkit.Mvvm.Messaging;
using ManagedTelemetryClient;
using Xunit;

using NotificationViewer.Localization;
using NotificationViewer.Models;
using NotificationViewer.Services;
using NotificationViewer.ViewModels;
using NotificationViewer.ViewModels.Messages;

namespace NotificationViewer.Tests;

/// <summary>
/// The view models over the real NotificationManagerInterop and the stand-in store, with messenger handlers where the
/// windows would be. One class, as the store's folder is process-wide state of the native library.
/// </summary>
public sealed class ViewModelTests : IDisposable
{
    /// <summary>
    /// The interop's private NativeMethods type, so notifications are added through the same native
    /// declarations the interop uses.
    /// </summary>
    private static readonly Type s_native = typeof(NotificationManagerInterop).GetNestedType("NativeMethods", BindingFlags.NonPublic)!;

    /// <summary>
    /// A new folder per test; Config passes it as the user settings path, so the store reads and
    /// writes there.
    /// </summary>
    private readonly string m_dir = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// A new messenger per instance keeps one test's registrations away from the next.
    /// </summary>
    private readonly IMessenger m_messenger = new WeakReferenceMessenger();
    private readonly TelemetryInterop m_telemetry = new();
    private readonly NotificationManagerInterop m_store;
    /// <summary>
    /// Every RuleAlreadyExistsMessage and RuleValidationErrorMessage a view model sends, in order.
    /// </summary>
    private readonly List<ErrorMessage> m_errors = new();
    /// <summary>
    /// Applied to each editor created for a UserCreateRuleRequestMessage before its command runs;
    /// when null, the editor saves its seed unchanged.
    /// </summary>
    private Action<CreateRuleViewModel>? m_edit;

    public ViewModelTests()
    {
        m_store = new NotificationManagerInterop(Config());

        // The rule editor window: its view model asks the active view model for the seed, the user edits, then OK.
        m_messenger.Register<UserCreateRuleRequestMessage>(this, (_, m) =>
        {
            var editor = new CreateRuleViewModel(m_store, m_telemetry, m_messenger);
            m_edit?.Invoke(editor);
            bool saved = false;
            // saved turns true only if the command completes; unregistering the editor afterwards
            // drops this handler before the next request.
            m_messenger.Register<CreateRuleCompleteMessage>(editor, (_, _) => saved = true);
            editor.CreateRuleCommand.Execute(null);
            m_messenger.UnregisterAll(editor);
            // The reply tells the requesting view model whether a rule was saved.
            m.Reply(saved);
        });
        m_messenger.Register<RuleAlreadyExistsMessage>(this, (_, m) => m_errors.Add(m));
        m_messenger.Register<RuleValidationErrorMessage>(this, (_, m) => m_errors.Add(m));
    }

    // The screen reader's stand-in (stubs/Win32) reads the native environment, which Environment.SetEnvironmentVariable leaves alone.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetNativeEnvironmentVariable(string name, string value, int overwrite);

    public void Dispose()
    {
        // The store is disposed before its folder is deleted.
        m_store.Dispose();
        m_telemetry.Dispose();
        Directory.Delete(m_dir, true);
    }

    [Fact]
    public void HistoryIsNewestFirstAndRefreshKeepsSelection()
    {
        AddNotification("1", "Update ready", "Store", 30);
        AddNotification("2", "Battery low", "Power", 10);
        AddNotification("3", "New mail", "Mail", 20);

        var history = History();
        // Added 30, 10 and 20 minutes ago, the notifications list newest first as 2, 3, 1, with 2
        // selected.
        Assert.Equal(new[] { "2", "3", "1" }, history.NotificationHistory.Select(n => n.Id));
        Assert.Equal("2", history.SelectedNotification?.Id);
        // The History point records the count as text.
        Assert.Equal("3", Sent("History")["Count"]);

        // The history window refreshes when the view model says the store changed.
        history.RefreshNeeded += (_, _) => history.RefreshHistoryCommand.Execute(null);
        history.SelectedNotification = history.NotificationHistory[1];
        AddNotification("4", "Meeting", "Calendar", 0);
        SignalStoreChanged();
        Assert.Equal(new[] { "4", "2", "3", "1" }, history.NotificationHistory.Select(n => n.Id));
        // Index 1 held 3; after 4 arrives as newest, the selection stays on 3, now at index 2,
        // rather than on index 1.
        Assert.Equal("3", history.SelectedNotification?.Id);
    }

    [Fact]
    public void RulesSwitchGatesCommandsAndTellsScreenReader()
    {
        string messages = Path.Combine(m_dir, "reader.txt");
        // Each change of the rules switch is appended to this file as a line.
        SetNativeEnvironmentVariable("SCREEN_READER_MESSAGES", messages, 1);
        var history = History();
        ICommand[] commands = { history.CreateRuleCommand, history.DontShowInHistoryCommand, history.ManageRulesCommand };
        Assert.All(commands, c => Assert.False(c.CanExecute(null)));

        history.ShouldEnableRules = true;
        Assert.True(history.CreateRuleCommand.CanExecute(null));
        // Creating needs only rules enabled; managing stays off until a rule is saved.
        Assert.False(history.ManageRulesCommand.CanExecute(null));
        m_store.SaveRule(new RuleData { MatchText = "Mail" });
        Assert.All(commands, c => Assert.True(c.CanExecute(null)));

        history.ShouldEnableRules = false;
        Assert.All(commands, c => Assert.False(c.CanExecute(null)));
        // The native environment belongs to the whole process, so the variable is emptied before
        // the test ends.
        SetNativeEnvironmentVariable("SCREEN_READER_MESSAGES", "", 1);
        Assert.Equal(new[] { "JW_NOTIFICATIONMANAGER_ENABLERULES 1 0", "JW_NOTIFICATIONMANAGER_ENABLERULES 0 0" }, File.ReadAllLines(messages));
        // A bare /EnableRules switch starts a view model with rules on.
        Assert.True(History("/EnableRules").ShouldEnableRules);
    }

    [Fact]
    public void CreateRuleFromSelectedNotificationRefusesDuplicate()
    {
        AddNotification("1", "Battery low", "Power", 0);
        var history = History("/EnableRules");

        // With m_edit null, the editor saves the seed from the selected notification: its text and
        // app, with speech muted and the braille message flashed.
        history.CreateRuleCommand.Execute(null);
        var rule = Assert.Single(m_store.GetAllRules());
        Assert.Equal(("Battery low", "Power", SpeechActionType.Mute, BrailleActionType.FlashMessage),
            (rule.MatchText, rule.AppName, rule.SpeechAction.ActionType, rule.BrailleAction.ActionType));
        Assert.Equal("add", Sent("RulesChanged")["Change"]);

        // The same seed again is refused with a RuleAlreadyExistsMessage, and nothing is added.
        history.CreateRuleCommand.Execute(null);
        Assert.Equal(LocalizedStrings.RuleAlreadyExistsMessage, Assert.IsType<RuleAlreadyExistsMessage>(Assert.Single(m_errors)).Message);
        Assert.Single(m_store.GetAllRules());
    }

    [Fact]
    public void DontShowInHistoryHidesNotification()
    {
        AddNotification("1", "Battery low", "Power", 0);
        // Same text from two apps; 1 is newest and so selected.
        AddNotification("2", "Battery low", "Mail", 5);
        var history = History("/EnableRules");

        history.DontShowInHistoryCommand.Execute(null);
        var rule = Assert.Single(m_store.GetAllRules());
        Assert.True(rule.ExcludeFromHistory);
        Assert.Equal(SpeechActionType.SpeakFull, rule.SpeechAction.ActionType);

        history.RefreshHistoryCommand.Execute(null);
        // Only 1 is hidden, so the rule matches Power as well as the text; the vanished selection
        // becomes null rather than moving to 2.
        Assert.Equal("2", Assert.Single(history.NotificationHistory).Id);
        Assert.Null(history.SelectedNotification);
    }

    [Fact]
    public void ManageRulesModifiesAndDeletesAfterConfirmation()
    {
        m_store.SaveRule(new RuleData { MatchText = "Battery low", AppName = "Power" });
        m_store.SaveRule(new RuleData { MatchText = "New mail" });
        // Setting IsActive registers its messenger handlers, so it answers the editor's seed
        // request with the selected rule.
        var manage = new ManageRulesViewModel(m_store, m_telemetry, m_messenger) { IsActive = true };
        manage.SelectedRule = manage.Rules[1];

        string? title = null;
        m_edit = editor =>
        {
            title = editor.Title;
            editor.SelectedSpeechAction = editor.SpeechActions.Single(a => a.ActionType == SpeechActionType.Shorten);
            editor.SelectedSpeechAction.ActionParameter = "Mail";
        };
        manage.ModifyRuleCommand.Execute(null);
        Assert.Equal(LocalizedStrings.ModifyRuleWindowTitle, title);
        Assert.Equal(new[] { "Battery low", "New mail" }, m_store.GetAllRules().Select(r => r.MatchText));
        // Modify replaces the rule in place, so the order stays; New mail, saved without an app,
        // shows AppName Global.
        Assert.Equal(("New mail", "Global", SpeechActionType.Shorten, "Mail"), (manage.SelectedRule!.MatchText,
            manage.SelectedRule.AppName, manage.SelectedRule.SpeechAction.ActionType, manage.SelectedRule.SpeechAction.ActionParameter));
        Assert.Equal("modify", Sent("RulesChanged")["Change"]);

        bool confirm = false;
        // The handler reads confirm when each request arrives, so changing the variable changes
        // the answer.
        m_messenger.Register<UserConfirmDeleteRuleRequestMessage>(this, (_, m) => m.Reply(confirm));
        manage.DeleteRuleCommand.Execute(null);
        Assert.Equal(2, m_store.GetAllRules().Count);

        confirm = true;
        manage.DeleteRuleCommand.Execute(null);
        Assert.Equal("Battery low", Assert.Single(m_store.GetAllRules()).MatchText);
        // With the selected rule deleted, the remaining one becomes the selection.
        Assert.Same(manage.Rules.Single(), manage.SelectedRule);
        Assert.Equal("delete", Sent("RulesChanged")["Change"]);
    }

    [Theory]
    [InlineData("", SpeechActionType.Mute, "", BrailleActionType.FlashMessage, "", "MatchText", "MatchTextNotSpecifiedError")]
    [InlineData("   ", SpeechActionType.Mute, "", BrailleActionType.FlashMessage, "", "MatchText", "MatchTextNotSpecifiedError")]
    [InlineData("x", SpeechActionType.Shorten, "", BrailleActionType.FlashMessage, "", "SelectedSpeechAction", "ShortSpeechTextNotSpecifiedError")]
    [InlineData("x", SpeechActionType.PlaySound, "", BrailleActionType.FlashMessage, "", "SelectedSpeechAction", "SoundNotSpecifiedError")]
    [InlineData("x", SpeechActionType.PlaySound, "missing.wav", BrailleActionType.FlashMessage, "", "SelectedSpeechAction", "SoundNotFoundError")]
    [InlineData("x", SpeechActionType.Shorten, "y", BrailleActionType.ShortenFlashMessage, "", "SelectedBrailleAction", "ShortBrailleTextNotSpecifiedError")]
    [InlineData("x", SpeechActionType.PlaySound, "sound.wav", BrailleActionType.ShortenFlashMessage, "y", null, null)]
    public void CreateRuleValidates(string match, SpeechActionType speech, string speechParameter, BrailleActionType braille,
        string brailleParameter, string? property, string? error)
    {
        // An existing empty file, so only missing.wav fails the existence check.
        File.WriteAllText(Path.Combine(m_dir, "sound.wav"), "");
        // No view model is active here, so the test answers the seed request itself with an empty
        // rule.
        m_messenger.Register<CreateRuleSeedRequestMessage>(this, (_, m) => m.Reply(new RuleData()));
        var editor = new CreateRuleViewModel(m_store, m_telemetry, m_messenger) { MatchText = match };
        editor.SelectedSpeechAction = editor.SpeechActions.Single(a => a.ActionType == speech);
        // Non-empty parameters become paths under m_dir, giving PlaySound an existing sound.wav
        // and a nonexistent missing.wav.
        editor.SelectedSpeechAction.ActionParameter = speechParameter == "" ? "" : Path.Combine(m_dir, speechParameter);
        editor.SelectedBrailleAction = editor.BrailleActions.Single(a => a.ActionType == braille);
        editor.SelectedBrailleAction.ActionParameter = brailleParameter;

        editor.CreateRuleCommand.Execute(null);
        // Cast fails on any other error type and SingleOrDefault on more than one, so a rejected
        // rule must report exactly one validation error.
        var message = m_errors.Cast<RuleValidationErrorMessage>().SingleOrDefault();
        Assert.Equal(property, message?.PropertyName);
        // The expected text is the static LocalizedStrings field named by error.
        Assert.Equal(error is null ? null : typeof(LocalizedStrings).GetField(error)!.GetValue(null), message?.Message);
        // A rule is stored only when validation passes.
        Assert.Equal(error is null ? 1 : 0, m_store.GetAllRules().Count);
    }

    [Fact]
    public void SoundIsChosenFromTheSharedSoundsFolderAndPlayRefusesWhatIsMissing()
    {
        var config = Config("/SharedSettingsPath:" + m_dir, "/Language:deu");
        // The file lies under shared settings path, language and Sounds:
        // m_dir/deu/Sounds/chime.wav.
        string chosen = Path.Combine(Directory.CreateDirectory(Path.Combine(m_dir, "deu", "Sounds")).FullName, "chime.wav");
        File.WriteAllText(chosen, "");
        // The window's file dialog opens in that folder; the user picks the file there.
        m_messenger.Register<UserSoundFileRequestMessage>(this, (_, m) => m.Reply(Path.Combine(config.SharedSettingsPath, config.Language, "Sounds", "chime.wav")));
        m_messenger.Register<CreateRuleSeedRequestMessage>(this, (_, m) => m.Reply(new RuleData { MatchText = "x" }));
        var editor = new CreateRuleViewModel(m_store, m_telemetry, m_messenger);
        editor.SelectedSpeechAction = editor.SpeechActions.Single(a => a.ActionType == SpeechActionType.PlaySound);

        // With no sound chosen, playing reports SoundNotSpecifiedError; with a missing file,
        // SoundNotFoundError.
        editor.PlaySoundCommand.Execute(null);
        editor.SelectedSpeechAction.ActionParameter = Path.Combine(m_dir, "missing.wav");
        editor.PlaySoundCommand.Execute(null);
        Assert.Equal(new[] { LocalizedStrings.SoundNotSpecifiedError, LocalizedStrings.SoundNotFoundError }, m_errors.Select(e => e.Message));

        // Select takes the path replied to UserSoundFileRequestMessage, which the created rule
        // then stores.
        editor.SelectSoundCommand.Execute(null);
        editor.CreateRuleCommand.Execute(null);
        Assert.Equal(chosen, Assert.Single(m_store.GetAllRules()).SpeechAction.ActionParameter);
    }

    [Fact]
    public void CommandLineParsesSwitches()
    {
        var line = new CommandLine(new[] { "/Language:deu", "/usersettingspath:/tmp/u", "-SharedSettingsPath:C:\\Shared", "/DebugMode", "/EnableRules:false" });
        // Switch names ignore case, take / or -, and split at the first colon, so C:\Shared keeps
        // its own colon; a bare switch is true and false turns one off.
        Assert.Equal(("deu", "/tmp/u", "C:\\Shared", true, false),
            (line.Language, line.UserSettingsPath, line.SharedSettingsPath, line.DebugMode, line.EnableRules));

        var defaults = new CommandLine(new[] { "/EnableRules:1" });
        // Unset switches default to Language enu, no user settings path and DebugMode off; 1
        // counts as true.
        Assert.Equal(("enu", null, false, true), (defaults.Language, defaults.UserSettingsPath, defaults.DebugMode, defaults.EnableRules));
    }

    /// <summary>
    /// /UserSettingsPath:m_dir is appended after the given switches for every AppConfig.
    /// </summary>
    private AppConfig Config(params string[] args) => new(new CommandLine(args.Append("/UserSettingsPath:" + m_dir).ToArray()));

    /// <summary>
    /// m_store fills both store parameters, and IsActive registers the view model with the
    /// messenger so it answers requests such as the editor's seed.
    /// </summary>
    private HistoryViewModel History(params string[] args) =>
        new(Config(args), m_store, m_store, new JawsCommunicator(), m_telemetry, m_messenger) { IsActive = true };

    /// <summary>
    /// What the store's change signal does: a Windows named event, which Linux lacks, raises NotificationsChanged.
    /// </summary>
    private void SignalStoreChanged() =>
        ((EventHandler?)typeof(NotificationManagerInterop).GetField(nameof(NotificationManagerInterop.NotificationsChanged), BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(m_store))?.Invoke(m_store, EventArgs.Empty);

    /// <summary>
    /// Adds a notification through the interop's own declaration of the store's SaveNotification.
    /// </summary>
    private static void AddNotification(string id, string content, string app, int minutesAgo)
    {
        // The timestamp, minutesAgo before now in local time and sortable "s" format, orders the
        // history.
        object data = Activator.CreateInstance(s_native.GetNestedType("RawNotificationData", BindingFlags.NonPublic)!,
            id, content, app, DateTime.Now.AddMinutes(-minutesAgo).ToString("s"))!;
        // The boxed struct is passed as the single element of the argument array.
        s_native.GetMethod("SaveNotification", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new[] { data });
    }

    /// <summary>
    /// Attributes of the last data point of that name.
    /// </summary>
    private static Dictionary<string, string> Sent(string name)
    {
        // The list is read under its own lock; Last throws if no point of that name was recorded.
        lock (TelemetryDataPoint.Sent)
        {
            return TelemetryDataPoint.Sent.Last(p => p.Name == "NotificationViewer." + name).Attributes.ToDictionary(a => a.Name, a => a.Value);
        }
    }
}
