/*
 * Submits named telemetry data points, bare or with one name-value attribute or a sequence of
 * pairs, as ValueTuple or Tuple.
 */
using System;
using System.Collections.Generic;

namespace NotificationViewer.Services
{
	public interface ITelemetry
	{
		void Submit(TelemetryDataPointName dataPointName);
		void Submit(TelemetryDataPointName dataPointName, string attributeName, string attributeValue);
		void Submit(TelemetryDataPointName dataPointName, IEnumerable<ValueTuple<string, string>> attributeNameValuePairs);
		void Submit(TelemetryDataPointName dataPointName, IEnumerable<Tuple<string, string>> attributeNameValuePairs);
	}
}
