using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace FSLogging
{
    /// <summary>
    /// Writes timestamped lines (logger, level, text) to the process's log file,
    /// %TEMP%/FSLogging/&lt;process name&gt;.log. Each part passes its own Logger enum value.
    /// </summary>
    public static class Logging
    {
        private static readonly object m_lock = new object();
        private static readonly string m_logFile = Path.Combine(Path.GetTempPath(), "FSLogging", Process.GetCurrentProcess().ProcessName + ".log");

        public static void FSLog(this Enum logger, string format = "", params object[] args) => Write(logger, "Log", format, args);

        public static void FSLogInformation(this Enum logger, string format = "", params object[] args) => Write(logger, "Information", format, args);

        public static void FSLogWarning(this Enum logger, string format = "", params object[] args) => Write(logger, "Warning", format, args);

        public static void FSLogError(this Enum logger, string format = "", params object[] args) => Write(logger, "Error", format, args);

        public static void FSLogError(this Enum logger, Exception exception) => Write(logger, "Error", exception?.ToString());

        private static void Write(Enum logger, string level, string format, params object[] args)
        {
            try
            {
                // Text without arguments is written as it is: it may hold braces. So is a format that does not match its arguments.
                string text = format;
                if (args != null && args.Length > 0)
                {
                    try
                    {
                        text = string.Format(CultureInfo.InvariantCulture, format ?? "", args);
                    }
                    catch (FormatException)
                    {
                    }
                }
                string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{logger}] {level}: {text}{Environment.NewLine}";
                lock (m_lock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(m_logFile));
                    using (var stream = new FileStream(m_logFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    using (var writer = new StreamWriter(stream))
                    {
                        writer.Write(line);
                    }
                }
            }
            catch (Exception)
            {
                // Logging never breaks its caller.
            }
        }
    }
}
