/*
 * Runs the update check service against a local HTTP server that answers one request with a chosen
 * status and JSON body, then waits for the service's notification event. Serve starts the server
 * and returns its URL. Check wires a handler, schedules a check for now and reports whether the
 * event arrived and what it carried.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using Watermark.Lib;
using Watermark.Models;
using Xunit;

namespace Watermark.Tests
{
    public class UpdateCheckTests
    {
        /// <summary>
        /// Serves one request on 127.0.0.1 with the given status and body, and returns the file's URL.
        /// </summary>
        private static string Serve(HttpStatusCode status, string json)
        {
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // so HttpListener can claim that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The background task answers exactly one request, whatever its path, and then stops
            // the listener, so each URL serves a single check.
            Task.Run(() =>
            {
                var context = listener.GetContext();
                context.Response.StatusCode = (int) status;
                context.Response.ContentType = "application/json";
                var body = Encoding.UTF8.GetBytes(json);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
                listener.Stop();
            });
            return $"http://127.0.0.1:{port}/update.json";
        }

        private static (bool raised, UpdateNotification notification) Check(string url, bool silent)
        {
            SynchronizationContext.SetSynchronizationContext(null);
            var service = new UpdateCheckService(LogManager.GetLogger("Tests"), url);
            UpdateNotification received = null;
            var raised = new ManualResetEventSlim();
            service.UpdateNotificationEvent += (s, n) =>
            {
                received = n;
                raised.Set();
            };
            service.ScheduleNextCheck(DateTime.Now, silent);
            // Wait returns false if no event arrives within 15 seconds; received then stays null,
            // which is why the tests assert raised before reading the notification.
            return (raised.Wait(TimeSpan.FromSeconds(15)), received);
        }

        [Fact]
        public void CheckReadsTheServedNotificationWithItsSilence()
        {
            var url = Serve(HttpStatusCode.OK, "{\"ProductVersion\":\"3.1.0\",\"UpdateUrl\":\"https://example.org/get\",\"ChangeLog\":\"Faster.\"}");

            var (raised, notification) = Check(url, true);

            Assert.True(raised);
            Assert.Equal("3.1.0", notification.ProductVersion);
            Assert.Equal("https://example.org/get", notification.UpdateUrl);
            Assert.Equal("Faster.", notification.ChangeLog);
            Assert.True(notification.Silent);
        }

        [Fact]
        public void FailedCheckReportsNullUnlessSilent()
        {
            // A 404 on a non-silent check still raises the event, carrying a null notification.
            var (raised, notification) = Check(Serve(HttpStatusCode.NotFound, "{}"), false);
            Assert.True(raised);
            Assert.Null(notification);
        }
    }
}
