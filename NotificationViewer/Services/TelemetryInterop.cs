/*
 * Submits usage data points through a shared TelemetryClient for as long as this object lives. The
 * constructor initializes the client and keeps it only if Initialize returns S_OK; otherwise every
 * Submit returns without doing anything. All Submit overloads funnel into the tuple-based one,
 * which prefixes the name, drops unnamed attributes and logs errors instead of throwing them. An
 * explicit Dispose reports the session length as a final data point and then uninitializes the
 * client.
 */
using ManagedTelemetryClient;
using FSLogging;

namespace NotificationViewer.Services;

/// <summary>
/// Interop interface with Jaws for logging telemetry data.
/// </summary>
internal class TelemetryInterop : ITelemetry, IDisposable
{
    /// <summary>
    /// Success code compared against the int that Initialize returns.
    /// </summary>
    private const int S_OK = 0;
    /// <summary>
    /// Each submitted name is this prefix, a dot and the enum member name; for example, Session
    /// becomes "NotificationViewer.Session".
    /// </summary>
    private const string DataPointPrefix = "NotificationViewer";

    private bool m_disposed;
    /// <summary>
    /// Null means StartSession failed or threw. Every Submit checks this before doing anything.
    /// </summary>
    private TelemetryClient? m_client;
    /// <summary>
    /// Set in StartSession and read in StopSession to work out the reported interaction time.
    /// </summary>
    private DateTime m_sessionStartTime;

    #region Lifecycle

    /// <summary>
    /// Constructs a new instance.
    /// </summary>
    public TelemetryInterop()
    {
        // Starting in the constructor means telemetry is active as soon as the object exists, and
        // no separate start call is needed.
        StartSession();
    }

    /// <summary>
    /// Destructs an instance.
    /// </summary>
    ~TelemetryInterop()
    {
        // Finalization passes false, which skips StopSession, so the session length is reported
        // only when Dispose is called explicitly.
        Dispose(false);
    }

    /// <summary>
    /// Frees resources used by this object. Call explicitly when destroying object.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    #endregion Lifecycle

    #region ITelemetry

    /// <inheritdoc/>
    public void Submit(TelemetryDataPointName dataPointName)
    {
        // An empty sequence takes the name-only path in the main overload.
        Submit(dataPointName, Enumerable.Empty<Tuple<string, string>>());
    }

    /// <inheritdoc/>
    public void Submit(TelemetryDataPointName dataPointName, string attributeName, string attributeValue)
    {
        // Wraps the single pair in a list so it takes the same path as the other overloads,
        // including the empty-name check.
        Submit(dataPointName, new List<Tuple<string, string>>
        {
            Tuple.Create(attributeName, attributeValue)
        });
    }

    /// <inheritdoc/>
    public void Submit(TelemetryDataPointName dataPointName, IEnumerable<(string, string)>? attributeNameValuePairs)
    {
        // Value tuples are turned into reference Tuples so all overloads end up in one
        // implementation. A null sequence stays null.
        Submit(dataPointName, attributeNameValuePairs?.Select(p => p.ToTuple()));
    }

    /// <inheritdoc/>
    public void Submit(TelemetryDataPointName dataPointName, IEnumerable<Tuple<string, string>>? attributeNameValuePairs)
    {
        // Nothing is sent or logged when initialization failed.
        if (m_client == null)
        {
            // Nothing to do
            return;
        }

        try
        {
            string name = $"{DataPointPrefix}.{dataPointName}";

            // With no attributes, the name-only call is used. If every attribute is skipped below,
            // the attributes overload is still called, with an empty list.
            if (attributeNameValuePairs == null || !attributeNameValuePairs.Any())
            {
                TelemetryDataPoint.Submit(name);
            }
            else
            {
                List<TelemetryAttribute> attributes = new List<TelemetryAttribute>();
                foreach (Tuple<string, string> attributeNameValuePair in attributeNameValuePairs)
                {
                    if (string.IsNullOrEmpty(attributeNameValuePair.Item1))
                    {
                        Logger.General.FSLogWarning("Skipping attribute with empty name");
                        continue;
                    }

                    // A null value is sent as an empty string. The name is never empty here
                    // because of the check above.
                    attributes.Add(new TelemetryAttribute(attributeNameValuePair.Item1, attributeNameValuePair.Item2 ?? ""));
                }

                // Any exception from the client is caught below and logged by its message only.
                TelemetryDataPoint.Submit(name, attributes);
            }
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Error submitting telemetry: {e.Message}");
        }
    }

    #endregion ITelemetry

    #region Virtuals

    /// <summary>
    /// Provides for cleanup of resources.
    /// </summary>
    /// <param name="disposing">True if destroying this object, False if garbage collecting.
    protected virtual void Dispose(bool disposing)
    {
        // Guards against running StopSession twice.
        if (m_disposed) return;

        if (disposing == true)
        {
            // Runs only on explicit disposal; the finalizer path does not reach it.
            StopSession();
        }

        m_disposed = true;
    }

    #endregion Virtuals

    #region Implementation

    /// <summary>
    /// Activate telemetry for the Jaws session.
    /// </summary>
    private void StartSession()
    {
        try
        {
            Logger.General.FSLog("Starting telemetry...");

            // Recorded before Initialize, so the reported time includes initialization.
            m_sessionStartTime = DateTime.UtcNow;
            TelemetryClient client = TelemetryClient.Instance;
            // Anything other than S_OK leaves m_client null. For example, a result of 5 is logged
            // as 0x00000005.
            int result = client.Initialize(TelemetryProduct.Product.JAWSProduct, false);
            if (result != S_OK)
            {
                Logger.General.FSLog($"Could not initialize telemetry: 0x{result:X8}");
                return;
            }

            // Assigned only after a successful Initialize, so a non-null m_client always means an
            // initialized client.
            m_client = client;
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Error starting telemetry: {e.Message}");
        }
    }

    /// <summary>
    /// Deactivate telemetry for the Jaws session.
    /// </summary>
    private void StopSession()
    {
        // No session was started, so there is nothing to report or uninitialize.
        if (m_client == null)
        {
            return;
        }

        try
        {
            TimeSpan interactionTime = DateTime.UtcNow - m_sessionStartTime;
            // Sent before Uninitialize so the final data point goes through an initialized client.
            // A 1.5-second session, for example, is sent as InteractionTime=1500ms.
            Submit(TelemetryDataPointName.Session, "InteractionTime", $"{interactionTime.TotalMilliseconds}ms");
            m_client.Uninitialize();
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Error stopping telemetry: {e.Message}");
        }
    }

    #endregion Implementation
}
