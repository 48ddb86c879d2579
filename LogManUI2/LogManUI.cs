/*
 * Builds the log configuration window and routes each Start or Stop either straight to the session
 * or, when the process is not elevated, through a relaunch. The constructor resolves the
 * configuration path and creates the hand-over file only when unelevated. It then builds the
 * session from the file and runs any action an earlier copy handed over before showing status.
 * m_handOverFile doubles as the switch the click handlers test, and m_handedOver tells Dispose
 * whether the launched copy now owns that file. A one-second timer keeps the status label current
 * between clicks.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Windows.Forms;

namespace LogManUI2
{
    /// <summary>
    /// The main window: edits the configuration file named first on the command line and starts,
    /// stops and flushes the trace session it describes. Without elevation, Start and Stop carry the
    /// shield and hand their action to an elevated copy of the tool through a temporary file, named
    /// second on that copy's command line.
    /// </summary>
    public class LogManUI : Form
    {
        private readonly Button buttonEdit = new Button { Text = "&Edit...", Location = new Point(12, 12) };
        private readonly Button buttonStart = new Button { Text = "&Start", Location = new Point(93, 12) };
        private readonly Button buttonStop = new Button { Text = "S&top", Location = new Point(174, 12) };
        private readonly Button buttonFlush = new Button { Text = "&Flush", Location = new Point(255, 12) };
        private readonly Label labelStatus = new Label { Location = new Point(12, 48), Size = new Size(420, 70) };
        private readonly Timer timerStatus = new Timer { Interval = 1000 };
        private readonly string m_configFile;
        /// <summary>
        /// Non-null exactly when this process is not elevated: only the constructor sets it, and a
        /// failed temp-file creation aborts construction. Both click handlers branch on it.
        /// </summary>
        private readonly string m_handOverFile;
        /// <summary>
        /// Set only after the elevated copy was launched, so Dispose leaves the file for that copy
        /// to read and delete.
        /// </summary>
        private bool m_handedOver;
        /// <summary>
        /// Not readonly because Start replaces it whenever the session is not running.
        /// </summary>
        private SystemSession m_session;

        public static bool IsElevated
        {
            // Evaluated from the current process token on every read; the constructor reads it
            // once to decide on hand-over.
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        public SystemSession Session
        {
            get { return m_session; }
        }

        public LogManUI() : this(Program.CommandLine)
        {
        }

        public LogManUI(string[] commandLine)
        {
            Text = "CALBETOR Log Configuration";
            ClientSize = new Size(444, 126);
            Controls.AddRange(new Control[] { buttonEdit, buttonStart, buttonStop, buttonFlush, labelStatus });
            buttonEdit.Click += buttonEdit_Click;
            buttonStart.Click += buttonStart_Click;
            buttonStop.Click += buttonStop_Click;
            buttonFlush.Click += buttonFlush_Click;
            timerStatus.Tick += (sender, e) => UpdateStatus();

            // A null array counts as empty. With no first argument, or an empty one, m_configFile
            // stays null, and that null goes to Read, LoadFile and Write.
            commandLine = commandLine ?? new string[0];
            if (commandLine.Length > 0 && !String.IsNullOrEmpty(commandLine[0]))
                m_configFile = Path.GetFullPath(commandLine[0]);

            if (!IsElevated)
            {
                try
                {
                    // GetTempFileName creates the empty file at once. When no temp file can be
                    // made, its IOException surfaces as TempFileException and the window is not
                    // built.
                    m_handOverFile = Path.GetTempFileName();
                }
                catch (IOException)
                {
                    throw new TempFileException();
                }
                Utility.AddShieldToButton(buttonStart);
                Utility.AddShieldToButton(buttonStop);
            }

            // The session must exist before any handed-over action runs, because Start and Stop
            // use it.
            m_session = new SystemSession(LogConfiguration.Manager.Read(m_configFile));
            m_session.FindExistingSession();

            // An elevated copy carries out the action handed over to it, then removes the file.
            if (commandLine.Length > 1 && File.Exists(commandLine[1]))
            {
                // Trim drops surrounding whitespace. The file is deleted whatever it held, and
                // text other than start or stop is ignored.
                string action = File.ReadAllText(commandLine[1]).Trim();
                File.Delete(commandLine[1]);
                if (action == "start")
                    Start();
                else if (action == "stop")
                    Stop();
            }
            // Shows status at once instead of waiting for the first timer tick.
            UpdateStatus();
            timerStatus.Start();
        }

        private void UpdateStatus()
        {
            // The backslashes escape the colons inside the custom format used for the length.
            labelStatus.Text = String.Format("{0}\nFile: {1}\nFolder: {2}\nLength: {3:hh\\:mm\\:ss}",
                m_session.IsRunning ? "Running" : "Not running", m_session.FileName, m_session.TargetDirectory, m_session.SessionLength);
        }

        private void buttonEdit_Click(object sender, EventArgs e)
        {
            // Write runs only when the configuration was read and the editor closed with OK; a
            // failure of either step is reported in a message box.
            using (var editor = new Editor())
            {
                editor.LoadFile(m_configFile);
                if (editor.Config == null)
                    MessageBox.Show(this, "The configuration could not be read: " + m_configFile, Text);
                else if (editor.ShowDialog(this) == DialogResult.OK && !LogConfiguration.Manager.Write(editor.Config, m_configFile))
                    MessageBox.Show(this, "The configuration could not be written: " + m_configFile, Text);
            }
        }

        private void Start()
        {
            // A session not running takes the configuration as it is now on disk.
            if (!m_session.IsRunning)
            {
                m_session.Dispose();
                m_session = new SystemSession(LogConfiguration.Manager.Read(m_configFile));
            }
            try
            {
                // A failure to start is shown in a message box and leaves the window open.
                m_session.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text);
            }
        }

        private void Stop()
        {
            // Stopping a session that is not running is skipped.
            if (m_session.IsRunning)
                m_session.Stop();
        }

        /// <summary>
        /// Restarts the tool elevated with the action in the hand-over file, then closes so that the
        /// new copy gets the single-instance mutex.
        /// </summary>
        private void HandOver(string action)
        {
            // Overwrites the file, so only the latest action reaches the new copy.
            File.WriteAllText(m_handOverFile, action);
            // Both paths are quoted so spaces survive. With m_configFile null the first argument
            // becomes "", which the new copy's constructor treats as no configuration file.
            var info = new ProcessStartInfo(Application.ExecutablePath, "\"" + m_configFile + "\" \"" + m_handOverFile + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            try
            {
                // On this exception the window stays open, and Dispose later removes the unused
                // file.
                Process.Start(info);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Elevation was refused.
                return;
            }
            // Set before Close, because closing this main window disposes it and Dispose reads the
            // flag.
            m_handedOver = true;
            Close();
        }

        private void buttonStart_Click(object sender, EventArgs e)
        {
            if (m_handOverFile != null)
                HandOver("start");
            else
                Start();
            UpdateStatus();
        }

        private void buttonStop_Click(object sender, EventArgs e)
        {
            if (m_handOverFile != null)
                HandOver("stop");
            else
                Stop();
            UpdateStatus();
        }

        private void buttonFlush_Click(object sender, EventArgs e)
        {
            // Flush never hands over, so it also runs unelevated; it does nothing while the
            // session is not running.
            if (m_session.IsRunning)
                m_session.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timerStatus.Dispose();
                m_session.Dispose();
                // Removed here only when no elevated copy was launched to consume it.
                if (m_handOverFile != null && !m_handedOver)
                    File.Delete(m_handOverFile);
            }
            base.Dispose(disposing);
        }
    }
}
