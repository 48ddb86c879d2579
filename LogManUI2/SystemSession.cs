/*
 * Runs one named ETW trace session, built from a LogConfiguration.ItemConfiguration, that writes
 * to .etl files. The constructor works out a file prefix and a target directory from the
 * configuration. Start then picks an unused part file name, creates the session and enables a
 * status provider plus the provider of each selected component, with its level and subcomponent
 * bits. FindExistingSession instead attaches to an already running session of the same name. Stop
 * and SessionLength track how long a session ran, and Dispose releases the session object.
 */
using System;

using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;

using System.IO;

namespace LogManUI2
{
    public class SystemSession : IDisposable
    {
        /// <summary>
        /// Relative folder joined under the roaming application data folder; per-version and
        /// per-application log folders sit below it.
        /// </summary>
        const String CompanyPath = @"NordaVo\Logging";
        public LogConfiguration.ItemConfiguration Config { get; private set; }
        public String TargetDirectory { get; private set; }

        /// <summary>
        /// Every session created by Start enables this provider at Verbose with all keyword bits
        /// set.
        /// </summary>
        readonly Guid ComponentStatusProvider = Guid.Parse("751a5338-8420-478c-a9bf-3e9fed2a8840");
        TraceEventSession m_traceEventSession;
        String m_prefixName;
        String m_outputName;

        /// <summary>
        /// Returns the running etw session if one exists.
        /// </summary>
        /// <returns></returns>
        public TraceEventSession GetRunningSession()
        {
            return m_traceEventSession;
        }

        public SystemSession()
        {
        }

        /// <summary>
        /// A null config leaves the prefix, the directory and the output name null, and Start then
        /// returns without doing anything.
        /// </summary>
        public SystemSession(LogConfiguration.ItemConfiguration config)
        {
            this.Config = config;
            if (this.Config != null)
            {
                // Get the root file name from the configuration
                m_prefixName = null;
                if (!String.IsNullOrEmpty(this.Config.FileName))
                {
                    // Trailing digits are stripped one at a time: app12.etl gives app. A name made
                    // only of digits, such as 123.etl, becomes empty, and Start then falls back to
                    // LogComponent as the prefix.
                    m_prefixName = Path.GetFileNameWithoutExtension(this.Config.FileName);
                    // Remove any digits at the end because those are auto appended
                    while (m_prefixName.Length > 0)
                    {
                        if (!Char.IsDigit(m_prefixName[m_prefixName.Length - 1]))
                        {
                            break;
                        }
                        m_prefixName = m_prefixName.Substring(0, m_prefixName.Length - 1);
                    }
                }

                //Find the directory where our logs need to be saved
                TargetDirectory = null;
                if (!String.IsNullOrEmpty(this.Config.ApplicationName) && !String.IsNullOrEmpty(this.Config.ApplicationVersion))
                {
                    // The path is application data, then CompanyPath, then version, then name. It
                    // is used only if it already exists; this code never creates it.
                    TargetDirectory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), CompanyPath, this.Config.ApplicationVersion, this.Config.ApplicationName);

                    if (!System.IO.Directory.Exists(TargetDirectory))
                    {
                        TargetDirectory = null;
                    }
                }
                if (TargetDirectory == null)
                {
                    // The working directory is read once here, so a later change of current
                    // directory does not move where Start looks or writes.
                    TargetDirectory = System.IO.Directory.GetCurrentDirectory();
                }
            }
        }

        /// <summary>
        /// Attaches to an already running session with the fixed name. StopOnDispose is turned off,
        /// so disposing this object leaves that session running.
        /// </summary>
        public void FindExistingSession()
        {
            try
            {
                TraceEventSession.GetActiveSessionNames();
                m_traceEventSession = new TraceEventSession("CALBETORSystemTrace", TraceEventSessionOptions.Attach);
                if (m_traceEventSession != null)
                {
                    m_traceEventSession.StopOnDispose = false;
                }
            }
            catch (FileNotFoundException)
            {
                // Probably just means the trace session isn't running right now.
            }
        }

        /// <summary>
        /// True both for a session created by Start and for one attached by FindExistingSession.
        /// </summary>
        public bool IsRunning
        {
            get { return m_traceEventSession != null; }
        }

        /// <summary>
        /// defaultLevel applies to components with no nonzero Level of their own.
        /// </summary>
        public void Start(uint defaultLevel = 4)
        {
            // Only run once.
            if (m_traceEventSession != null)
            {
                return;
            }

            // Bail if no configuration.
            if (this.Config == null)
            {
                return;
            }

            // Pick a part number.
            int partNumber = 1;
            // Tries part numbers 1, 2, 3 and so on, and stops at the first one with no matching
            // .etl file in TargetDirectory. With prefix app and app0001.part.etl present, it picks
            // app0002.part.etl. D4 pads the number to at least four digits.
            while (true)
            {
                String partString;
                if (String.IsNullOrEmpty(m_prefixName))
                {
                    partString = String.Format("LogComponent{0,4:D4}.part", partNumber);
                }
                else
                {
                    partString = String.Format("{0}{1,4:D4}.part", m_prefixName, partNumber);
                }
                String[] existingFiles = System.IO.Directory.GetFiles(TargetDirectory, partString + "*" + ".etl");
                if (existingFiles.Length == 0)
                {
                    m_outputName = Path.Combine(TargetDirectory, partString + ".etl");
                    break;
                }
                partNumber++;
            }

            // Start the session.
            m_startTimeSet = true;
            // The start time is recorded right before creation, so SessionLength covers the whole
            // session.
            m_startTime = DateTime.Now;
            m_traceEventSession = new TraceEventSession("CALBETORSystemTrace", m_outputName, TraceEventSessionOptions.Create);

            // The configured size in MB is used when positive; zero or less falls back to 150.
            if (this.Config.MaxSizeInMB > 0)
            {
                m_traceEventSession.MultiFileMB = (int)this.Config.MaxSizeInMB;
            }
            else
            {
                m_traceEventSession.MultiFileMB = 150;                      // default size.
            }
            try
            {
                // Hook up the component status provider.
                m_traceEventSession.EnableProvider(ComponentStatusProvider, TraceEventLevel.Verbose, 0xffffffffffffffff);

                // Turn on the components.
                foreach (var prod in this.Config.Products)
                {
                    // A product counts as on only when Selected is explicitly true; Inherit (null)
                    // counts as off at this top level.
                    bool prodEnabled = prod.Selected != null && prod.Selected == true;
                    foreach (var comp in prod.Components)
                    {
                        // A component set to Inherit follows its product. On enables it whatever
                        // the product says, and Off disables it.
                        bool compEnabled = (prodEnabled && comp.Selected == null) || comp.Selected == true;

                        uint bitfieldSet = 0;
                        if (comp.SubComponents.Count == 0)
                        {
                            // A component with no subcomponents gets all 32 low keyword bits.
                            bitfieldSet = 0xffffffff;
                        }
                        else
                        {
                            foreach (var subcomp in comp.SubComponents)
                            {
                                if ((compEnabled && subcomp.Selected == null) || subcomp.Selected == true)
                                {
                                    // Flag is a bit position: Flag 3 adds 8 to the mask. C# uses
                                    // only the low five bits of a 32-bit shift count, so Flag 35
                                    // also sets bit 3.
                                    bitfieldSet |= 1U << (int)subcomp.Flag;
                                }
                            }
                            // One enabled subcomponent turns its component on, even when the
                            // component is Off or its product is off; the subcomponents that
                            // inherit follow the component's own setting, whatever their order.
                            compEnabled |= bitfieldSet != 0;
                        }

                        if (compEnabled)
                        {
                            // Precedence is the component's own nonzero Level, then defaultLevel,
                            // then 4. For example, Level 5 gives Verbose, and a null Level with
                            // defaultLevel 0 gives Informational.
                            TraceEventLevel level = (TraceEventLevel)(defaultLevel > 0 ? defaultLevel : 4);
                            if (comp.Level != null && comp.Level > 0)
                            {
                                level = (TraceEventLevel)comp.Level.Value;
                            }
                            // The uint mask widens to the 64-bit keyword argument, so the upper 32
                            // keyword bits are never set for a component.
                            m_traceEventSession.EnableProvider(comp.UniqueId, level, bitfieldSet);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Most common error.
                Stop();     // stop the session
                // Stopping before the rethrow keeps a half-configured session from being left
                // running, and throw; keeps the original stack trace.
                throw;      // and rethrow
            }
            catch (Exception)
            {
                Stop();     // stop the session
                throw;      // and rethrow
            }
        }

        /// <summary>
        /// Saves the elapsed time only if this object started the session; an attached session
        /// keeps the earlier saved length. With noThrow false, stop failures reach the caller,
        /// except FileNotFoundException. When that exception is swallowed, the field is not
        /// cleared, so IsRunning stays true.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (m_startTimeSet)
                {
                    m_sessionLength = DateTime.Now - m_startTime;
                }
                m_traceEventSession.Stop(noThrow: false );
                m_traceEventSession = null;
            }
            catch (FileNotFoundException )
            {
                // Probably just means the trace session isn't running right now.
            }
        }

        /// <summary>
        /// Asks the session to write its buffered events to the file; a FileNotFoundException is
        /// ignored, as in Stop.
        /// </summary>
        public void Flush()
        {
            try
            {
                m_traceEventSession.Flush();
            }
            catch (FileNotFoundException )
            {
                // Probably just means the trace session isn't running right now.
            }
        }

        /// <summary>
        /// Null until Start picks a name, and still set after Stop.
        /// </summary>
        public String FileName
        {
            get { return m_outputName; }
        }

        bool m_startTimeSet = false;
        DateTime m_startTime;
        TimeSpan m_sessionLength;
        /// <summary>
        /// While running, returns the time since Start, or zero for an attached session whose start
        /// this object never saw. After Stop, returns the length saved then.
        /// </summary>
        public TimeSpan SessionLength
        {
            get
            {
                if (IsRunning)
                {
                    if (!m_startTimeSet)
                    {
                        return new TimeSpan();
                    }
                    return DateTime.Now - m_startTime;
                }
                else
                {
                    return m_sessionLength;
                }
            }
        }

        #region IDisposable Members

        bool m_disposed;
        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        // Protected implementation of Dispose pattern. 
        protected virtual void Dispose(bool disposing)
        {
            // Once m_disposed is set, later Dispose calls do nothing.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // Free any other managed objects here. 
                    if (m_traceEventSession != null)
                    {
                        // Disposes the library session object; whether that also ends the trace
                        // depends on its StopOnDispose setting, which FindExistingSession turns
                        // off.
                        m_traceEventSession.Dispose();
                    }
                }

                m_disposed = true;
            }
        }

        #endregion
    }
}
