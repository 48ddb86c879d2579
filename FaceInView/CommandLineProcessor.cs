#pragma warning disable IDE0130 // Namespace does not match folder structure
namespace FaceInView;

/// <summary>
/// Reads the options "/lang xxx" (a three-letter language, such as deu) and "/minimized"; "-" may
/// stand for "/". Unknown arguments are ignored.
/// </summary>
static class CommandLineProcessor
{
    public static string Language { get; private set; } = "enu";
    public static bool StartMinimized { get; private set; }

    /// <summary>
    /// Without arguments, the program's own command line is read.
    /// </summary>
    public static void Process(string[]? args = null)
    {
        args ??= Environment.GetCommandLineArgs().Skip(1).ToArray();
        Language = "enu";
        StartMinimized = false;

        for (var i = 0; i < args.Length; i++)
        {
            var option = args[i].TrimStart('/', '-').ToLowerInvariant();
            if (option == "minimized")
            {
                StartMinimized = true;
            }
            else if (option == "lang" && i + 1 < args.Length)
            {
                Language = args[++i];
            }
        }
    }
}
