using FSLogging;
using ManagedTelemetryClient;

#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Sends this program's events through the telemetry client, named "appName.dataPointName".
/// </summary>
class TelemetryInteropBase : ITelemetry, IDisposable
{
    private const int S_OK = 0;

    private readonly string _appName;
    private TelemetryClient? _client;

    public TelemetryInteropBase(string appName)
    {
        _appName = appName;
        try
        {
            var client = TelemetryClient.Instance;
            var result = client.Initialize(TelemetryProduct.Product.JAWSProduct, false);
            // On a non-zero result _client stays null, so every Submit does nothing.
            if (result != S_OK)
            {
                Logger.General.FSLog($"Could not initialize telemetry: 0x{result:X8}");
                return;
            }

            _client = client;
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Error starting telemetry: {e.Message}");
        }
    }

    public void Submit(TelemetryDataPointName dataPointName)
    {
        Submit(dataPointName, null);
    }

    /// <summary>
    /// An attribute without a name is dropped; a null value is sent as an empty string.
    /// </summary>
    public void Submit(TelemetryDataPointName dataPointName, string attributeName, string attributeValue)
    {
        Submit(dataPointName, string.IsNullOrEmpty(attributeName) ? null : new List<TelemetryAttribute> { new(attributeName, attributeValue ?? "") });
    }

    private void Submit(TelemetryDataPointName dataPointName, List<TelemetryAttribute>? attributes)
    {
        if (_client == null) return;

        try
        {
            var name = $"{_appName}.{dataPointName}";
            if (attributes == null)
                TelemetryDataPoint.Submit(name);
            else
                TelemetryDataPoint.Submit(name, attributes);
        }
        catch (Exception e)
        {
            Logger.General.FSLogError($"Error submitting telemetry: {e.Message}");
        }
    }

    public void Dispose()
    {
        _client?.Uninitialize();
        _client = null;
    }
}
