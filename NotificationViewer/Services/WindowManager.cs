using System.Windows;

using Microsoft.Extensions.DependencyInjection;

namespace NotificationViewer.Services;

/// <summary>
/// Provides support for opening different UI windows.
/// </summary>
internal class WindowManager : IWindowManager
{
    private readonly IServiceProvider m_services;

    /// <summary>
    /// Constructs a new object.
    /// </summary>
    /// <param name="services">Service provider for instantiating UI windows.</param>
    public WindowManager(IServiceProvider services)
    {
        m_services = services;
    }

    /// <inheritdoc/>
    public bool ShowDialog<TWindow>(Window owner) where TWindow : Window
    {
        var window = m_services.GetService<TWindow>();
        // GetService returns null for unregistered types. Throwing here keeps a missing
        // registration from looking like a cancelled dialog.
        if (window == null)
        {
            // Couldn't find this window in services
            // Should never get here since all windows should be registered in App.
            throw new Exception($"Unknown window type: {typeof(TWindow)}");
        }

        window.Owner = owner;
        // Owner must be set before ShowDialog, which blocks until the window closes. A null result
        // counts as false.
        return window.ShowDialog() ?? false;
    }

    public void Show<TWindow>() where TWindow : Window
    {
        var window = m_services.GetService<TWindow>();
        if (window == null)
        {
            // Couldn't find this window in services
            // Should never get here since all windows should be registered in App.
            throw new Exception($"Unknown window type: {typeof(TWindow)}");
        }

        window.Show();
    }
}
