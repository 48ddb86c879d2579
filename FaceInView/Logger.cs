#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// The loggers of this program, passed to FSLogging.
/// </summary>
enum Logger
{
    Base,
    General,
}
