using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Xaml;

using LocalizerDotNetAPI;

namespace NotificationViewer.Localization;

/// <summary>
/// Localization support for WPF & XAML controls.
/// Sets control context and provides
/// static access to LocalizerDotNetAPI.
/// </summary>
[MarkupExtensionReturnType(typeof(string))]
internal class LocalizeExtension : MarkupExtension
{
    public string Message { get; set; }

    /// <summary>
    /// Local storage for the localization names for all DependencyProperties that need to get the localize key
    /// but aren't created when we process their XAML usage, so they're deferred until later
    /// </summary>
    private static HashSet<string> m_deferCandidates = new HashSet<string>();

    /// <summary>
    /// Provides for constructing a new instance.
    /// </summary>
    public LocalizeExtension()
    {
        Message = null;
    }

    /// <summary>
    /// Provides for constructing a new instance.
    /// </summary>
    /// <param name="message">English text to be translated.</param>
    public LocalizeExtension(string message)
    {
        Message = message;
    }

    /// <summary>
    /// Handles localization for XAML.
    /// </summary>
    /// <param name="serviceProvider">Service provider, used to determine if design time or run time..</param>
    /// <returns>Translated string.</returns>
    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // An empty Message fails the XAML load instead of showing blank text.
        if (String.IsNullOrEmpty(this.Message))
            throw new InvalidOperationException("Required property Message is invalid.");

        // Without a provider there is no context, so the untranslated text is returned.
        if (serviceProvider == null)
            return this.Message;

        var provideValueTarget = serviceProvider.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;

        // check to see if XAML is trying to set a property of PropertyMetadata which we can't do
        // during processing because the DependencyProperty doesn't exist yet, we have to wait until later
        if (provideValueTarget?.TargetObject?.GetType().FullName == "System.Windows.SharedDp")
        {
            // it's trying to set the basic value of the property, which at this point
            // doesn't know how to deal with it

            // hold the information in static storage to set the property later
            // Note that using the property here didn't work, because the TargetObject, while correct in the code coverage tool,
            // is not what we need here in the actual runtime.  So we're storing the key string in static storage to be picked
            // up later in DeferLocalizeIfNeeded during the later call to ProvideValue
            m_deferCandidates.Add(Message);
            // return the same object that we got in, so that the later pass will have the info it needs
            return this;
        }

        var targetProperty = provideValueTarget?.TargetProperty as DependencyProperty;
        var targetObject = provideValueTarget?.TargetObject as DependencyObject;
        if (targetObject != null && DesignerProperties.GetIsInDesignMode(targetObject))
            return Message;

        string name = (targetObject as FrameworkElement)?.Name;
        string? context = null;
        string? key = null;

        if (serviceProvider.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider service)
        {
            context = service.RootObject?.GetType().ToString();
        }

        // A key needs both parts. A root of NotificationViewer.MainWindow with an element named
        // OkButton gives "NotificationViewer.MainWindow:OkButton". Otherwise the plain message
        // lookup is used.
        if (!string.IsNullOrEmpty(context) && !string.IsNullOrEmpty(name))
            key = string.Format("{0}:{1}", context, name);

        // This is used when GeneratedKey or ControlKey is expected to return
        // object. However, GeneratedKey and ControlKey use this.Message
        // rather than translatedMessage in their implementation
        if (DeferLocalizeIfNeeded(key, Message, targetObject, targetProperty))
            return Message;

        var translatedMessage = key == null
            ? Localizer.Localize(Message)
            : Localizer.Localize(key, Message);

        // A null lookup result falls back to the English text.
        return translatedMessage ?? Message;
    }

    private bool DeferLocalizeIfNeeded(string context, string message, DependencyObject targetObject, DependencyProperty targetProperty)
    {
        // Not really clear what conditions are encountered here. It mostly appears to be cases where:
        // 1) Context was not supplied by call to context-sensitive localization clalls, so we'll perform a less-specific query, but,
        //    here we'll attempt to defer it.
        // 2) We have a valid targetObject and targetProperty
        if (String.IsNullOrEmpty(context) && targetObject != null && targetProperty != null && m_deferCandidates.Contains(message))
        {
            // PERF NOTE: Synchronously waiting for the object to complete resolution was extremely slow for localization scenarios
            // We found we can handle the perf impact of the defer by requeueing it on the dispatcher until it's safe to perform
            // the localization operation
            targetObject.Dispatcher?.BeginInvoke(new Action(() =>
            {
                DoDeferredLocalize(message, targetObject, targetProperty);
            }));

            return true;
        }

        return false;
    }

    private void DoDeferredLocalize(string message, DependencyObject targetObject, DependencyProperty targetProperty)
    {
        // We have a generic type of targetObject because of the type we're dealing with here
        // but we can determine this value using a different query
        // Check to see if the parent object supports a Name property so we can build a context from it
        var elementName = (targetObject as FrameworkElement)?.Name;
        var translatedMessage = message;
        // If we have a valid context, localize the resulting
        if (!string.IsNullOrEmpty(elementName))
            translatedMessage = Localizer.Localize(":" + elementName, message);

        // either GetObject returned null (unlikely) or property doesn't exist
        // so use non-contextual lookup which we should have had to begin with
        if (translatedMessage == message)
            translatedMessage = Localizer.Localize(message);

        // With the message looked up, set it on the property that was waiting for it
        targetObject.SetValue(targetProperty, translatedMessage);
    }
}
