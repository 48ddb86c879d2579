#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Keeps a named mutex while this copy runs, so that a second copy finds it taken.
/// </summary>
static class SingleInstance
{
    private const string MutexName = "FaceInViewSeamless";
    private static Mutex? _mutex;

    public static void CheckIfAnotherInstanceIsRunning()
    {
        var mutex = new Mutex(true, MutexName, out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            throw new SingleInstanceException("Another instance of Face in View is running.");
        }

        _mutex = mutex;
    }

    /// <summary>
    /// This must run on the thread that made the check, which owns the mutex.
    /// </summary>
    public static void Close()
    {
        _mutex?.ReleaseMutex();
        _mutex?.Dispose();
        _mutex = null;
    }
}
