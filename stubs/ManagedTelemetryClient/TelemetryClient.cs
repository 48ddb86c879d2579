// Stand-in for the telemetry client and the telemetry service it reports to (an outside host):
// it records each data point in memory and in the log instead of sending it.
using System;
using System.Collections.Generic;
using System.Linq;
using FSLogging;

namespace ManagedTelemetryClient
{
    public static class TelemetryProduct
    {
        public enum Product
        {
            JAWSProduct
        }
    }

    public sealed class TelemetryClient
    {
        private enum Logger
        {
            Telemetry
        }

        public static TelemetryClient Instance { get; } = new TelemetryClient();

        private TelemetryClient()
        {
        }

        public int Initialize(TelemetryProduct.Product product, bool enableDebug)
        {
            Logger.Telemetry.FSLog("Initialized for {0}", product);
            return 0;
        }

        public void Uninitialize()
        {
            Logger.Telemetry.FSLog("Uninitialized");
        }

        internal static void Record(TelemetryDataPoint dataPoint)
        {
            lock (TelemetryDataPoint.Sent)
            {
                TelemetryDataPoint.Sent.Add(dataPoint);
            }
            Logger.Telemetry.FSLog("{0} {1}", dataPoint.Name, string.Join(", ", dataPoint.Attributes.Select(a => a.Name + "=" + a.Value)));
        }
    }

    public sealed class TelemetryAttribute
    {
        public TelemetryAttribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public sealed class TelemetryDataPoint
    {
        /// <summary>What was submitted, oldest first; lock it while reading.</summary>
        public static List<TelemetryDataPoint> Sent { get; } = new List<TelemetryDataPoint>();

        private TelemetryDataPoint(string name, List<TelemetryAttribute> attributes)
        {
            Name = name;
            Attributes = attributes ?? new List<TelemetryAttribute>();
            Time = DateTime.UtcNow;
        }

        public string Name { get; }

        public List<TelemetryAttribute> Attributes { get; }

        public DateTime Time { get; }

        public static void Submit(string name)
        {
            Submit(name, null);
        }

        public static void Submit(string name, List<TelemetryAttribute> attributes)
        {
            TelemetryClient.Record(new TelemetryDataPoint(name, attributes));
        }
    }
}
