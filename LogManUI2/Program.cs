using System;
using System.Windows.Forms;
using System.Threading;
using Microsoft.Win32;

namespace LogManUI2
{
    static class Program
    {
        public static String[] CommandLine { get; private set; }

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string [] commandLine)
        {
            // Create a global mutex to make sure there is only
            // one instance of the log tool running.
            bool mutexIsMine = false;
            Mutex mutex = new Mutex(false, "LogManUI");
            while (true)
            {
                try
                {
                    // Waits up to 5 seconds so a copy that is just closing can let go. False after
                    // the wait means another copy still holds it.
                    mutexIsMine = mutex.WaitOne(TimeSpan.FromSeconds(5));
                }
                catch (AbandonedMutexException)
                {
                    // Abandoned mutex signaled us.
                    continue;
                }
                break;
            }
            if (mutexIsMine)
            {
                // Now we can check the command line.
                CommandLine = commandLine;

                try
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);
                    Application.Run(new LogManUI());
                }
                catch (TempFileException)
                {
                    // runas temp file creation failed - early bail
                }

                // Dispose of the mutex.
                GC.KeepAlive(mutex);
                // ReleaseMutex has to run on the thread that acquired it, which is this thread.
                mutex.ReleaseMutex();
                mutex.Dispose();
                mutex = null;
            }
            else
            {
                MessageBox.Show("Already Running", "CALBETOR Log Configuration");
            }
        }
    }
}
