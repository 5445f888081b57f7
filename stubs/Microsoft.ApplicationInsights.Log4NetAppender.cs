// Stand-in for the Microsoft.ApplicationInsights.Log4NetAppender package (not served here): a
// log4net appender that passes each event to the TelemetryClient that App puts into its private
// field telemetryClient, as a trace (or as an exception when the event carries one).
using log4net.Appender;
using log4net.Core;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace Microsoft.ApplicationInsights.Log4NetAppender
{
    public class ApplicationInsightsAppender : AppenderSkeleton
    {
        private TelemetryClient telemetryClient;

        protected override void Append(LoggingEvent loggingEvent)
        {
            if (telemetryClient == null) return;
            if (loggingEvent.ExceptionObject != null)
                telemetryClient.TrackException(new ExceptionTelemetry(loggingEvent.ExceptionObject) {Message = RenderLoggingEvent(loggingEvent)});
            else
                telemetryClient.TrackTrace(RenderLoggingEvent(loggingEvent));
        }
    }
}
