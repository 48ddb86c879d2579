/*
 * Each test class derives from this to get the sample configuration written into a new temporary
 * folder, that folder as working directory, and TRACEEVENT_SESSIONS pointing to a sessions folder
 * inside it, all undone in Dispose. Two static helpers reach private fields and methods of forms
 * by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using Xunit;

// Windows Forms and the working folder are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogManUI2.Tests
{
    /// <summary>
    /// Gives each test its own working folder (where sessions write) and its own session registry.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public const string Config = @"<ComponentDefinitions MaxSize=""7"" LogFileName=""Trace0003.etl"" Extra=""kept"">
  <Product Name=""P"" Selected=""1"">
    <Component Name=""A"" Guid=""00000000-0000-0000-0000-00000000000a"" LogLevel=""2"" />
    <Component Name=""B"" Guid=""00000000-0000-0000-0000-00000000000b"">
      <Subcomponent Name=""B0"" Bit=""0"" />
      <Subcomponent Name=""B3"" Bit=""3"" Selected=""0"" />
      <Subcomponent Name=""B5"" Bit=""5"" Selected=""1"" />
    </Component>
    <Component Name=""C"" Guid=""00000000-0000-0000-0000-00000000000c"" Selected=""0"">
      <Subcomponent Name=""C1"" Bit=""1"" />
    </Component>
  </Product>
</ComponentDefinitions>";

        /// <summary>
        /// Captured before the constructor body changes the working folder.
        /// </summary>
        readonly string m_previous = Directory.GetCurrentDirectory();

        /// <summary>
        /// A new GUID per instance keeps separate tests' folders apart.
        /// </summary>
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "LogManUI2.Tests." + Guid.NewGuid().ToString("N"));
        public string ConfigFile => Path.Combine(Folder, "config.xml");

        public TempFolder()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(ConfigFile, Config);
            Directory.SetCurrentDirectory(Folder);
            Environment.SetEnvironmentVariable("TRACEEVENT_SESSIONS", Path.Combine(Folder, "sessions"));
        }

        /// <summary>
        /// Finds only fields declared on the target's runtime type; an unknown name makes GetField
        /// return null and the call throw.
        /// </summary>
        public static T Get<T>(object target, string field) =>
            (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        public static void Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

        public virtual void Dispose()
        {
            // Restored first, so the folder being deleted is not the process's current directory.
            Directory.SetCurrentDirectory(m_previous);
            Directory.Delete(Folder, true);
        }
    }
}
