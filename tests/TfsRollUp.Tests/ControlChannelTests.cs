/*
 * Drives the control channel through ManagerClient against a host built by RollUpTests.Start,
 * checking that enabling, disabling and monitoring reach the Service and the stored registry
 * value, that a refused id comes back as an exception, and that the pipe stops answering once its
 * host ends or its Service is disposed. Each test first runs Unchanged so that a change event
 * starts the Service before the client talks to it. The shared helpers read the roll-up total,
 * poll for up to 30 seconds, or wait a fixed second.
 */
using System;
using Microsoft.TeamFoundation.Framework.Server;
using TfsRollUp.Client;
using TfsRollUp.Core;
using Xunit;
using static TfsRollUp.Tests.RollUpTests;

namespace TfsRollUp.Tests
{
    /// <summary>
    /// ManagerClient against the Service that the first event starts, as on the server.
    /// </summary>
    [Collection("Service")]
    public class ControlChannelTests
    {
        /// <summary>
        /// Sets item 4's Work to 4, the value collection.txt already gives it, so an event is
        /// raised without changing any Work value.
        /// </summary>
        private const string Unchanged = "set 4 " + Work + " 4";

        /// <summary>
        /// The stored settings string begins with the enable flag and a comma, which the asserts
        /// below check with StartsWith.
        /// </summary>
        private static string StoredSettings(Examples.TfsHost host)
        {
            var requestContext = host.Host.SystemRequestContext;
            return requestContext.GetService<TeamFoundationRegistryService>().GetValue(requestContext, "/Alm.TfsRollUpPlugin/Settings");
        }

        [Fact]
        public void DisabledProcessingLeavesChangesUntilEnabledAgain()
        {
            using (var host = Start("Disable"))
            {
                host.Execute(Unchanged, Console.Out);
                var client = new ManagerClient();

                client.EnableRollUpProcessing(false);
                Assert.StartsWith("False,", StoredSettings(host));
                host.Execute("set 4 " + Work + " 10", Console.Out);
                // Settle gives the background task a second, after which item 1's total must still
                // be unset because processing is off.
                Settle();
                Assert.Null(Total(host, 1));

                client.EnableRollUpProcessing(true);
                Assert.StartsWith("True,", StoredSettings(host));
                host.Execute("set 5 " + Work + " 1", Console.Out);
                // The next change makes the roll-up read current values: item 2 totals 10 + 1 =
                // 11, item 3 totals 6 + 7 = 13, and item 1 totals 2 + 3 + 11 + 13 = 29, so 29
                // includes the 10 set while processing was off.
                WaitUntil(() => Equals(Total(host, 1), 29.0));
            }
        }

        [Fact]
        public void MonitoredTopItemGetsTheDiagramOfItsCalculation()
        {
            using (var host = Start("Monitor"))
            {
                host.Execute(Unchanged, Console.Out);
                var client = new ManagerClient();

                Assert.Equal(1, client.MonitorWorkItem(1, true));
                host.Execute("set 4 " + Work + " 10", Console.Out);

                // The attachment only appears after the background calculation, so the test polls
                // before reading it.
                WaitUntil(() => host.Store.GetWorkItem(1).Attachments.GetEnumerator().MoveNext());
                var attachment = Assert.Single(host.Store.GetWorkItem(1).Attachments);
                Assert.Equal(".dgml", attachment.Extension);
                var dgml = System.IO.File.ReadAllText(attachment.Uri.LocalPath);
                Assert.Contains("Label=\"1 (0:33)\"", dgml);
                // Item 2's label holds its Work 2 and its total 15 = 10 + 5, and leaf 4 shows its
                // new value 10 with a total of 0.
                Assert.Contains("Label=\"2 (2:15)\"", dgml);
                Assert.Contains("Label=\"4 (10:0)\"", dgml);
                Assert.Equal(0, client.MonitorWorkItem(1, false));
            }
        }

        [Fact]
        public void RefusedIdComesBackAsAnErrorAndServiceEndClosesThePipe()
        {
            // The client is made before the host starts and used again after the host is disposed,
            // when the pipe no longer answers and the call times out.
            var client = new ManagerClient();
            using (var host = Start("Refused"))
            {
                host.Execute(Unchanged, Console.Out);

                var error = Assert.Throws<InvalidOperationException>(() => client.MonitorWorkItem(0, true));
                Assert.Contains("workItemId", error.Message);
                Assert.Equal(1, client.MonitorWorkItem(2, true));
            }
            Assert.Throws<TimeoutException>(() => client.MonitorWorkItem(2, false));
        }

        [Fact]
        public void DisposingARunningServiceClosesThePipe()
        {
            var client = new ManagerClient();
            // Not shut down afterwards: ServiceEnd is for a running Service, not a disposed one.
            var host = Start("Dispose");
            host.Execute(Unchanged, Console.Out);

            // Disposing the Service directly, with the host left running, must close the pipe just
            // as ending the host does.
            host.Host.SystemRequestContext.GetService<Service>().Dispose();

            Assert.Throws<TimeoutException>(() => client.MonitorWorkItem(2, true));
        }

        [Fact]
        public void ASecondCollectionWithoutThePipeEndsCleanly()
        {
            using (var first = Start("First"))
            {
                first.Execute(Unchanged, Console.Out);
                using (var second = Start("Second"))
                {
                    second.Execute(Unchanged, Console.Out);
                }
                // The first host's pipe must still answer after the second host, started while the
                // first was running, has been disposed.
                Assert.Equal(1, new ManagerClient().MonitorWorkItem(1, true));
            }
        }

        [Fact]
        public void ServiceStartReadsTheStoredSettingsBack()
        {
            using (var host = Start("ReadBack"))
            {
                host.Execute(Unchanged, Console.Out);
                var client = new ManagerClient();
                client.MonitorWorkItem(3, true);
                client.EnableRollUpProcessing(false);
                // Shutdown ends the running Service, and the next Execute raises an event that
                // starts a new one, which must read back the settings stored before.
                host.Host.Shutdown();

                host.Execute(Unchanged, Console.Out);

                var settings = host.Host.SystemRequestContext.GetService<Service>().Settings;
                Assert.False(settings.EnableRollUpProcesing);
                Assert.True(settings.IsWorkItemOnMonitorList(3));
            }
        }
    }
}
