using System.IO;
using System.Linq;
using LogConfiguration;
using Xunit;

namespace LogManUI2.Tests
{
    public class SessionTests : TempFolder
    {
        const string Status = "provider 751a5338-8420-478c-a9bf-3e9fed2a8840 level Verbose keywords 0xffffffffffffffff";

        [Fact]
        public void SessionStartsFromConfigurationIsFoundByNameFlushedAndStopped()
        {
            using (var session = new SystemSession(Manager.Read(ConfigFile)))
            {
                session.Start();
                Assert.True(session.IsRunning);
                Assert.Equal(Path.Combine(Folder, "Trace0001.part.etl"), session.FileName);

                var lines = File.ReadAllLines(Path.Combine(Folder, "Trace0001.part1.etl"));
                // MaxSize="7" in the XML reaches the header as a 7 MB multifile limit.
                Assert.Contains("multifile 7 MB", lines[0]);
                // A has no areas, so its keywords are the low 32 bits. B gets bits 0 and 5, 0x21,
                // from B0 inheriting on through P and B5 set on, while B3 is off. A's LogLevel 2
                // is Error, B's unset level is written as Informational, and C, with Selected="0",
                // has no line.
                Assert.Equal(new[]
                {
                    Status,
                    "provider 00000000-0000-0000-0000-00000000000a level Error keywords 0x00000000ffffffff",
                    "provider 00000000-0000-0000-0000-00000000000b level Informational keywords 0x0000000000000021",
                }, lines.Skip(1));

                using (var other = new SystemSession(Manager.Read(ConfigFile)))
                {
                    // This object attaches to the running session instead of starting one.
                    other.FindExistingSession();
                    Assert.True(other.IsRunning);
                    other.Flush();
                    other.Stop();
                    Assert.False(other.IsRunning);
                }
                var text = File.ReadAllText(Path.Combine(Folder, "Trace0001.part1.etl"));
                Assert.Contains("flush", text);
                Assert.Contains("stopped", text);
            }

            using (var next = new SystemSession(Manager.Read(ConfigFile)))
            {
                // After the stop nothing is found, and the next start takes file number 0002.
                next.FindExistingSession();
                Assert.False(next.IsRunning);
                next.Start();
                Assert.Equal(Path.Combine(Folder, "Trace0002.part.etl"), next.FileName);
            }
        }

        [Theory]
        [InlineData(true, null, null, 0u, "level Informational keywords 0x0000000000000002")]
        [InlineData(null, null, null, null, null)]
        [InlineData(null, false, true, 5u, "level Verbose keywords 0x0000000000000002")]
        [InlineData(true, false, null, null, null)]
        public void ComponentFollowsProductUnlessItOrAnAreaIsSet(bool? product, bool? component, bool? area, uint? level, string expected)
        {
            var config = Manager.Read(ConfigFile);
            config.FileName = null;
            var p = config.Products[0];
            // Only C remains, whose single area C1 has Bit 1, hence keywords 0x2 whenever C is
            // written.
            p.Components.RemoveRange(0, 2);
            p.Selected = product;
            p.Components[0].Selected = component;
            p.Components[0].SubComponents[0].Selected = area;
            p.Components[0].Level = level;

            using (var session = new SystemSession(config))
            {
                session.Start(0);
                var lines = File.ReadAllLines(Path.Combine(Folder, "LogComponent0001.part1.etl"));
                Assert.Equal(Status, lines[1]);
                // Product on with component unset gives C a line, with level 0 written as
                // Informational. All unset gives none. Component off with its area on gives a line
                // at level 5, Verbose. Product on with component off gives none.
                if (expected == null)
                    Assert.Equal(2, lines.Length);
                else
                    Assert.Equal("provider 00000000-0000-0000-0000-00000000000c " + expected, lines[2]);
            }
        }

        [Fact]
        public void AreasThatInheritFollowTheirComponentWhateverTheOrder()
        {
            var config = Manager.Read(ConfigFile);
            config.FileName = null;
            config.Products[0].Components.RemoveRange(0, 2);
            var component = config.Products[0].Components[0];
            component.SubComponents.Clear();
            // Flag is a bit number: only Input is on, so keywords are 1 << 4 = 0x10, while Display
            // and Tables inherit C's Selected="0".
            component.SubComponents.Add(new ItemSubComponent(component) { Name = "Display", Flag = 2 });
            component.SubComponents.Add(new ItemSubComponent(component) { Name = "Input", Flag = 4, Selected = true });
            component.SubComponents.Add(new ItemSubComponent(component) { Name = "Tables", Flag = 7 });

            for (int i = 1; i <= 2; i++)
            {
                using (var session = new SystemSession(config))
                {
                    session.Start();
                    var lines = File.ReadAllLines(Path.Combine(Folder, $"LogComponent000{i}.part1.etl"));
                    Assert.EndsWith("keywords 0x0000000000000010", lines[2]);
                    session.Stop();
                }
                // Reversing the areas shows the result does not depend on their order; the second
                // start writes file 0002.
                component.SubComponents.Reverse();
            }
        }
    }
}
