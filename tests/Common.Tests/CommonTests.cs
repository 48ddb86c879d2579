/*
 * Checks two shared helpers against real files. The first test writes a small gettext catalogue
 * into a fresh temporary folder, points the localizer at it and looks strings up by context and
 * language, then deletes the folder in a finally block. The second writes three log lines tagged
 * with a random marker and finds them again in the process's log file under the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using FSLogging;
using LocalizerDotNetAPI;
using Xunit;

namespace Common.Tests
{
    public class CommonTests
    {
        /// <summary>
        /// The member's name is what each log line shows in brackets, as in "[General] Error:".
        /// </summary>
        private enum Logger
        {
            General
        }

        [Fact]
        public void LocalizerFindsTranslationsByContextInTheSelectedLanguageButNotFuzzyOnes()
        {
            // A GUID-named folder keeps repeated or parallel runs from sharing a catalogue.
            string directory = Path.Combine(Path.GetTempPath(), "LocalizerTests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(directory, "locale", "deu"));
            // The catalogue holds a header entry with an empty msgid and two "Close" entries told
            // apart by context. One of those has a msgstr that starts empty and continues on the
            // next line, so the pieces join to "Beenden". It also holds a fuzzy "Open" that must
            // be ignored and a context-free entry whose escaped \n must come back as a real
            // newline.
            File.WriteAllText(Path.Combine(directory, "locale", "deu", "Product.po"),
                "msgid \"\"\nmsgstr \"Content-Type: text/plain; charset=UTF-8\\n\"\n\n" +
                "msgctxt \"Window.Title\"\nmsgid \"Close\"\nmsgstr \"Schlie\u00dfen\"\n\n" +
                "msgctxt \"Menu\"\nmsgid \"Close\"\nmsgstr \"\"\n\"Beenden\"\n\n" +
                "#, fuzzy, c-format\nmsgctxt \"Menu\"\nmsgid \"Open\"\nmsgstr \"\u00d6ffnen\"\n\n" +
                "# plain entry\nmsgid \"Line\\n{0}\"\nmsgstr \"Zeile\\n{0}\"\n");
            try
            {
                Localizer.SetLocalizerDLLDirectory(directory);
                // The upper-case "DEU" must still find the lower-case deu folder, and "Other" has
                // no catalogue, so the search moves on to "Product".
                Localizer.FindProductLocaleDirectory(out string localeDirectory, out string domain, "DEU", new[] { "Other", "Product" });
                Assert.Equal(("Product", Path.Combine(directory, "locale")), (domain, localeDirectory));
                Localizer.SetDefaultMessageDomain(domain, localeDirectory);
                Localizer.SetLocaleFromThreeLetterAbbrev("DEU");

                Assert.Equal("Schlie\u00dfen", Localizer.Localize("Window.Title", "Close"));
                Assert.Equal("Beenden", Localizer.Localize("Menu", "Close"));
                Assert.Equal("Zeile\n{0}", Localizer.Localize("Line\n{0}"));
                Assert.Equal("Open", Localizer.Localize("Menu", "Open"));
                // "Close" exists only under contexts, so a lookup without one falls back to the
                // msgid, as "Open" under Window.Title does on the next line.
                Assert.Equal("Close", Localizer.Localize("Close"));
                Assert.Equal("Open", Localizer.Localize("Window.Title", "Open"));

                // With no fra folder, both outputs come back as empty strings, and lookups in that
                // locale return the msgid unchanged.
                Localizer.FindProductLocaleDirectory(out localeDirectory, out domain, "fra", new[] { "Product" });
                Assert.Equal(("", ""), (domain, localeDirectory));
                Localizer.SetLocaleFromThreeLetterAbbrev("fra");
                Assert.Equal("Close", Localizer.Localize("Window.Title", "Close"));
            }
            finally
            {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void LogFormatsOnlyWhenArgumentsAreGivenAndMatch()
        {
            // The random marker picks this test's lines out of a log file that other runs also
            // append to.
            string marker = Guid.NewGuid().ToString("N");
            Logging.FSLogError(Logger.General, marker + " formatted {0}", 42);
            Logger.General.FSLog(marker + " kept {braces}");
            // "{1}" has no matching argument when only one value is given, so the text is logged
            // as written instead of failing to format.
            Logger.General.FSLogWarning(marker + " unmatched {1}", 42);

            string logFile = Path.Combine(Path.GetTempPath(), "FSLogging", Process.GetCurrentProcess().ProcessName + ".log");
            string[] lines = Array.FindAll(File.ReadAllLines(logFile), l => l.Contains(marker));
            Assert.Equal(3, lines.Length);
            Assert.EndsWith("[General] Error: " + marker + " formatted 42", lines[0]);
            Assert.EndsWith("[General] Log: " + marker + " kept {braces}", lines[1]);
            Assert.EndsWith("[General] Warning: " + marker + " unmatched {1}", lines[2]);
        }
    }
}
