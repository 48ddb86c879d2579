/*
 * Runs the LogManUI window on the TempFolder configuration, clicking buttons by caption and
 * reading its single status label. Start, Flush and Stop drive a session that a second window also
 * sees. Edit opens the Editor, and its OK writes the file that the next Start uses. An unreadable
 * file shows a message form instead of the editor.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using LogConfiguration;
using Xunit;

namespace LogManUI2.Tests
{
    public class MainWindowTests : TempFolder
    {
        /// <summary>
        /// Single throws unless exactly one button has that caption, ampersand included.
        /// </summary>
        static void Click(Form form, string text) => form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();

        static string Status(Form form) => form.Controls.OfType<Label>().Single().Text;

        [Fact]
        public void ButtonsStartFlushAndStopTheSessionOfTheConfiguration()
        {
            // Without elevation the test fails here with that message.
            Assert.True(LogManUI.IsElevated, "the tests run as an administrator (root)");
            using (var window = new LogManUI(new[] { ConfigFile }))
            {
                window.Show();
                Assert.StartsWith("Not running", Status(window));
                Click(window, "&Start");
                // The status names Trace0001.part.etl, while the data goes to Trace0001.part1.etl,
                // as the last assertion reads.
                Assert.StartsWith("Running\nFile: " + Path.Combine(Folder, "Trace0001.part.etl") + "\nFolder: " + Folder, Status(window));

                using (var second = new LogManUI(new[] { ConfigFile }))
                    Assert.True(second.Session.IsRunning);

                Click(window, "&Flush");
                Click(window, "S&top");
                Assert.StartsWith("Not running", Status(window));
                Assert.Contains("flush", File.ReadAllText(Path.Combine(Folder, "Trace0001.part1.etl")));
            }
        }

        [Fact]
        public void EditButtonWritesTheConfigurationOnOk()
        {
            using (var window = new LogManUI(new[] { ConfigFile }))
            using (var timer = new Timer { Interval = 100 })
            {
                // Click returns only once the editor closes, so this timer, ticking on the UI
                // message loop, plays the user: once an Editor is open, it stops itself, sets the
                // file name and presses button1.
                timer.Tick += (sender, e) =>
                {
                    var editor = Application.OpenForms.OfType<Editor>().SingleOrDefault();
                    if (editor == null)
                        return;
                    timer.Stop();
                    Get<TextBox>(editor, "txtFileName").Text = "Edited.etl";
                    Get<Button>(editor, "button1").PerformClick();
                };
                window.Show();
                timer.Start();
                Click(window, "&Edit...");

                Assert.Equal("Edited.etl", Manager.Read(ConfigFile).FileName);
                Click(window, "&Start");
                // The next Start builds its file name from the edited value.
                Assert.Equal(Path.Combine(Folder, "Edited0001.part.etl"), window.Session.FileName);
            }
        }

        [Fact]
        public void EditOnAnUnreadableConfigurationShowsAMessageAndNoEditor()
        {
            File.WriteAllText(ConfigFile, "not XML");
            using (var window = new LogManUI(new[] { ConfigFile }))
            using (var timer = new Timer { Interval = 100 })
            {
                Form shown = null;
                timer.Tick += (sender, e) =>
                {
                    // Any form other than the main window is the message; closing it lets Click
                    // return.
                    shown = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != window);
                    if (shown == null)
                        return;
                    timer.Stop();
                    shown.Close();
                };
                window.Show();
                timer.Start();
                Click(window, "&Edit...");

                Assert.IsNotType<Editor>(shown);
                Assert.Equal(window.Text, shown.Text);
            }
        }
    }
}
