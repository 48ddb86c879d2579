// Stands in for the Microsoft.Diagnostics.Tracing.TraceEvent package: ETW sessions, which exist only on Windows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.Diagnostics.Tracing
{
    public enum TraceEventLevel { Always = 0, Critical = 1, Error = 2, Warning = 3, Informational = 4, Verbose = 5 }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    // The parsers are not needed here; this type only makes the namespace the program imports exist.
    internal static class ParsersNamespace
    {
    }
}

namespace Microsoft.Diagnostics.Tracing.Session
{
    [Flags]
    public enum TraceEventSessionOptions { Attach = 1, Create = 2 }

    /// <summary>
    /// A named session lives as a file "&lt;name&gt;.session" in the registry folder (the
    /// TRACEEVENT_SESSIONS variable, else "TraceEventSessions" in the temp folder) holding the path of its
    /// output file, so any process can attach to it by name. The output file is a text log of what the
    /// session was asked to record.
    /// </summary>
    public class TraceEventSession : IDisposable
    {
        static string RegistryDirectory =>
            Environment.GetEnvironmentVariable("TRACEEVENT_SESSIONS") ?? Path.Combine(Path.GetTempPath(), "TraceEventSessions");

        static string RegistryFile(string sessionName) => Path.Combine(RegistryDirectory, sessionName + ".session");

        readonly string m_fileName;
        int m_multiFileMB;
        bool m_written;

        string SessionName { get; }
        public bool StopOnDispose { get; set; } = true;

        /// <summary>
        /// The file written to; with MultiFileMB set it carries the file number, as "x.etl" becomes "x1.etl".
        /// </summary>
        string FileName => m_multiFileMB > 0 ? Path.ChangeExtension(m_fileName, null) + "1" + Path.GetExtension(m_fileName) : m_fileName;

        public int MultiFileMB
        {
            get { return m_multiFileMB; }
            set { m_multiFileMB = value; Register(); }
        }

        public static List<string> GetActiveSessionNames()
        {
            if (!Directory.Exists(RegistryDirectory))
                return new List<string>();
            return Directory.GetFiles(RegistryDirectory, "*.session").Select(Path.GetFileNameWithoutExtension).ToList();
        }

        /// <summary>
        /// Attach finds a running session by name, throwing FileNotFoundException when none runs.
        /// </summary>
        public TraceEventSession(string sessionName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
            : this(sessionName, null, options)
        {
        }

        public TraceEventSession(string sessionName, string fileName, TraceEventSessionOptions options = TraceEventSessionOptions.Create)
        {
            SessionName = sessionName;
            if ((options & TraceEventSessionOptions.Attach) != 0 && File.Exists(RegistryFile(sessionName)))
            {
                // The registry holds the file actually written, which already carries any file number.
                m_fileName = File.ReadAllText(RegistryFile(sessionName)).Trim();
                m_written = true;
                return;
            }
            if ((options & TraceEventSessionOptions.Create) == 0 || fileName == null)
                throw new FileNotFoundException("No trace session named " + sessionName + " is running.");
            m_fileName = Path.GetFullPath(fileName);
            Register();
        }

        public bool EnableProvider(Guid providerGuid, TraceEventLevel providerLevel = TraceEventLevel.Verbose, ulong matchAnyKeywords = ulong.MaxValue)
        {
            Write(String.Format("provider {0} level {1} keywords 0x{2:x16}", providerGuid, providerLevel, matchAnyKeywords));
            return true;
        }

        public void Flush()
        {
            Write("flush " + DateTime.Now.ToString("o"));
        }

        /// <summary>
        /// Ends the session for every process; a session no longer running throws FileNotFoundException
        /// unless noThrow is set.
        /// </summary>
        public bool Stop(bool noThrow = false)
        {
            if (!File.Exists(RegistryFile(SessionName)))
            {
                if (noThrow)
                    return false;
                throw new FileNotFoundException("No trace session named " + SessionName + " is running.");
            }
            File.Delete(RegistryFile(SessionName));
            Write("session " + SessionName + " stopped " + DateTime.Now.ToString("o"));
            return true;
        }

        public void Dispose()
        {
            if (StopOnDispose)
                Stop(noThrow: true);
        }

        void Register()
        {
            Directory.CreateDirectory(RegistryDirectory);
            File.WriteAllText(RegistryFile(SessionName), FileName);
        }

        /// <summary>
        /// The first line heads the file, once its name is settled by MultiFileMB.
        /// </summary>
        void Write(string line)
        {
            if (!m_written)
                line = String.Format("session {0} started {1} multifile {2} MB{3}{4}", SessionName, DateTime.Now.ToString("o"), m_multiFileMB, Environment.NewLine, line);
            m_written = true;
            File.AppendAllText(FileName, line + Environment.NewLine);
        }
    }
}
