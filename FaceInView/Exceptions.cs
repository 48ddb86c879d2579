#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Thrown when the messages shared with the screen reader cannot be registered.
/// </summary>
class JawsApiException(string message) : Exception(message);

/// <summary>
/// Thrown when another copy of Face in View is already running.
/// </summary>
class SingleInstanceException(string message) : Exception(message);
