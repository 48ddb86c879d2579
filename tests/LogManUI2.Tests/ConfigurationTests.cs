/*
 * Checks that the configuration manager reads and writes the component XML that TempFolder puts in
 * place. A round trip keeps attributes it does not model and writes nothing for values that were
 * never set. A failed write leaves the earlier file untouched, a component with an invalid GUID or
 * a product without a name is dropped on read, and XML that does not parse reads as null.
 */
using System.IO;
using LogConfiguration;
using Xunit;

namespace LogManUI2.Tests
{
    public class ConfigurationTests : TempFolder
    {
        [Fact]
        public void ReadWriteRoundTripKeepsUnknownAttributesAndLeavesUnsetValuesOut()
        {
            var config = Manager.Read(ConfigFile);
            config.Products[0].Components[0].Comment = "first";
            Assert.True(Manager.Write(config, ConfigFile));

            var text = File.ReadAllText(ConfigFile);
            Assert.Contains("Extra=\"kept\"", text);
            // Comment is written between Name and Guid, and A gets no Selected attribute because
            // the XML never set one.
            Assert.Contains("<Component Name=\"A\" Comment=\"first\" Guid=\"00000000-0000-0000-0000-00000000000a\" LogLevel=\"2\" />", text);
            Assert.Contains("<Component Name=\"B\" Guid=\"00000000-0000-0000-0000-00000000000b\">", text);
            Assert.Contains("<Subcomponent Name=\"B0\" Bit=\"0\" />", text);

            var back = Manager.Read(ConfigFile);
            Assert.Equal(7u, back.MaxSizeInMB);
            Assert.Equal("Trace0003.etl", back.FileName);
            Assert.Equal(new[] { "A", "B", "C" }, back.Products[0].Components.ConvertAll(c => c.Name));
            // B's areas have no Selected, Selected="0" and Selected="1", so they read back as
            // unset, off and on; B5's Bit="5" becomes Flag 5.
            Assert.Equal(new bool?[] { null, false, true }, back.Products[0].Components[1].SubComponents.ConvertAll(s => s.Selected));
            Assert.Equal(5u, back.Products[0].Components[1].SubComponents[2].Flag);

            // A place that cannot be written is reported, and the file read before is still there.
            Assert.False(Manager.Write(config, Path.Combine(ConfigFile, "config.xml")));
            Assert.Equal(text, File.ReadAllText(ConfigFile));
        }

        [Theory]
        [InlineData("<ComponentDefinitions><Product Name=\"P\"><Component Name=\"X\" Guid=\"bad\" /></Product></ComponentDefinitions>", 0)]
        [InlineData("<ComponentDefinitions><Product><Component Name=\"X\" Guid=\"00000000-0000-0000-0000-000000000001\" /></Product></ComponentDefinitions>", -1)]
        public void ReadDropsItemsWithoutNameOrGuid(string xml, int components)
        {
            File.WriteAllText(ConfigFile, xml);
            var config = Manager.Read(ConfigFile);
            // Neither document has MaxSize, which reads as 0.
            Assert.Equal(0u, config.MaxSizeInMB);
            // A bad GUID drops only the component, leaving product P with 0 components; a product
            // without Name is itself dropped, which the expression maps to -1.
            Assert.Equal(components, config.Products.Count == 0 ? -1 : config.Products[0].Components.Count);
        }

        [Fact]
        public void ReadOfBrokenFileGivesNull()
        {
            File.WriteAllText(ConfigFile, "<ComponentDefinitions>");
            Assert.Null(Manager.Read(ConfigFile));
        }
    }
}
