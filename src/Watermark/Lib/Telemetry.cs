using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Watermark.Lib
{
    /// <summary>
    /// The program's one Application Insights client. Telemetry is sent only when an
    /// instrumentation key is set; without one the client takes every call and sends nothing.
    /// </summary>
    public class Telemetry
    {
        private const string InstrumentationKey = "";

        private Telemetry()
        {
            Client = new TelemetryClient(new TelemetryConfiguration(InstrumentationKey)
            {
                DisableTelemetry = !TelemetryEnabled
            });
        }

        public static Telemetry Instance { get; } = new Telemetry();

        public TelemetryClient Client { get; }

        public bool TelemetryEnabled => !string.IsNullOrEmpty(InstrumentationKey);
    }
}
