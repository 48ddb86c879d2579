/*
 * Runs the program's startup and shutdown around one dependency-injection container kept in
 * m_services. Startup order matters: arguments first, then the language, then registrations, then
 * telemetry and the crash hook, and only then the first window. The notification interop is one
 * object exposed under two interfaces. Shutdown disposes the container along with everything it
 * created.
 */
using System.Windows;

using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;

using FSLogging;

using NotificationViewer.Localization;
using NotificationViewer.Models;
using NotificationViewer.Services;
using NotificationViewer.ViewModels;
using NotificationViewer.Views;
using NotificationViewer.Views.Behaviors;

namespace NotificationViewer;

/// <summary>
/// Parses the command line, sets up localization and the service container, and opens the history window.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until OnStartup builds the container; OnExit allows for that.
    /// </summary>
    private ServiceProvider? m_services;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var commandLine = new CommandLine(e.Args);
        // Must run before anything reads LocalizedStrings.
        new PoLocalizer().InitializeAssembly(commandLine.Language);

        var services = new ServiceCollection();
        services.AddSingleton(commandLine);
        services.AddSingleton<IAppConfig, AppConfig>();
        services.AddSingleton<NotificationManagerInterop>();
        // Both interfaces resolve to the one NotificationManagerInterop singleton, so they share
        // its state.
        services.AddSingleton<INotificationProvider>(s => s.GetRequiredService<NotificationManagerInterop>());
        services.AddSingleton<IRuleProvider>(s => s.GetRequiredService<NotificationManagerInterop>());
        services.AddSingleton<IJawsCommunicator, JawsCommunicator>();
        services.AddSingleton<ITelemetry, TelemetryInterop>();
        services.AddSingleton<IWindowManager, WindowManager>();
        // Uses the process-wide default messenger, which holds its recipients weakly.
        services.AddSingleton<IMessenger>(WeakReferenceMessenger.Default);
        services.AddSingleton<HistoryViewModel>();
        // Transient registrations give a new instance on each resolve, while the history window
        // and its view model live for the whole run.
        services.AddTransient<ManageRulesViewModel>();
        services.AddTransient<CreateRuleViewModel>();
        services.AddSingleton<HistoryWindow>();
        services.AddTransient<ManageRulesWindow>();
        services.AddTransient<CreateRuleWindow>();
        m_services = services.BuildServiceProvider();

        // Resolved before any window exists, so the behavior's static service and the crash
        // handler are in place for the first window.
        ITelemetry telemetry = m_services.GetRequiredService<ITelemetry>();
        TelemetryBehavior.TelemetryService = telemetry;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // Logs the full exception but sends telemetry only its type name.
            Logger.General.FSLogError($"Unhandled exception: {args.ExceptionObject}");
            telemetry.Submit(TelemetryDataPointName.Crash, "Exception", args.ExceptionObject.GetType().Name);
        };

        m_services.GetRequiredService<IWindowManager>().Show<HistoryWindow>();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposing the container ends the store monitor and sends the session telemetry.
        m_services?.Dispose();

        base.OnExit(e);
    }
}
