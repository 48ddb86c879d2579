/*
 * Telemetry sender registered under the name FaceInViewSeamless.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

class TelemetryInterop : TelemetryInteropBase
{
    public TelemetryInterop() : base("FaceInViewSeamless")
    {
    }
}
