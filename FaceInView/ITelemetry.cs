#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Names of the events sent in usage reports.
/// </summary>
enum TelemetryDataPointName
{
    FIV_APPLICATION_STARTED,
    FIV_APPLICATION_STOPPED,
    FIV_APPLICATION_EXCEPTION,
    FIV_FILE_PROCESSING_STARTED,
    FIV_CONFIDENCE_THRESHOLD_CHANGE,
}

/// <summary>
/// An event is sent with no attribute or with one name and value.
/// </summary>
interface ITelemetry
{
    void Submit(TelemetryDataPointName dataPointName);
    void Submit(TelemetryDataPointName dataPointName, string attributeName, string attributeValue);
}
