using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using TfsRollUp.Examples;
using Xunit;

namespace TfsRollUp.Tests
{
    /// <summary>
    /// Every Service opens the same pipe name, so the tests that start one run one at a time.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection
    {
    }

    [Collection("Service")]
    public class RollUpTests
    {
        internal const string Work = "Microsoft.VSTS.Scheduling.RemainingWork";

        /// <summary>
        /// The shipped collection.txt: 1 (Feature) over 2 and 3 (Story), over 4, 5 and 6, 7 (Task),
        /// item n with Work = n; then the given lines.
        /// </summary>
        internal static TfsHost Start(string name, string lines = "")
        {
            var host = new TfsHost(name);
            using (var reader = File.OpenText("collection.txt"))
            {
                host.Load(reader);
            }
            host.Load(new StringReader(lines));
            return host;
        }

        internal static object Total(TfsHost host, int id, string field = Work)
        {
            return host.Store.GetWorkItem(id).Fields["Alm.RollUp." + field].Value;
        }

        internal static void WaitUntil(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "the roll-up did not arrive");
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// For a result that must not come: time enough for the background task to have saved it.
        /// </summary>
        internal static void Settle()
        {
            Thread.Sleep(1000);
        }

        [Fact]
        public void ChangeOnALeafUpdatesEveryAncestor()
        {
            // Task 8 has no value: it counts as 0 and does not stop the roll-up.
            using (var host = Start("LeafChange", "item 8 Task 2"))
            {
                host.Execute("set 4 " + Work + " 10", Console.Out);

                WaitUntil(() => Equals(Total(host, 1), 33.0));
                Assert.Equal(15.0, Total(host, 2));
                Assert.Equal(13.0, Total(host, 3));
            }
        }

        /// <summary>
        /// Runs the action once, on the first total that the calculation sets, before it saves.
        /// </summary>
        private sealed class BeforeTheSave : TraceListener
        {
            private Action _action;

            internal BeforeTheSave(Action action)
            {
                _action = action;
            }

            public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
            {
                var action = _action;
                if (action != null && format.Contains("InternalCalculateTree: Field:"))
                {
                    _action = null;
                    action();
                }
            }

            public override void Write(string message)
            {
            }

            public override void WriteLine(string message)
            {
            }
        }

        [Fact]
        public void RetryAfterTheTopItemWasSavedMeanwhileSavesItsTotal()
        {
            using (var host = Start("Retry"))
            {
                // The top item is saved while its tree is calculated; its change event is left
                // out, as the plug-in drops one that comes while the root is in processing.
                var listener = new BeforeTheSave(() =>
                {
                    var root = host.Store.GetWorkItem(1);
                    root.Fields[Work].Value = 1.5;
                    host.Store.BatchSave(new[] { root });
                });
                Trace.Listeners.Add(listener);
                try
                {
                    host.Execute("set 4 " + Work + " 10", Console.Out);

                    WaitUntil(() => Equals(Total(host, 1), 33.0));
                    Assert.Equal(1.5, host.Store.GetWorkItem(1).Fields[Work].Value);
                }
                finally
                {
                    Trace.Listeners.Remove(listener);
                }
            }
        }

        [Fact]
        public void AddedLinkBringsTheChildIntoItsNewParentsTotals()
        {
            using (var host = Start("AddedLink", "item 8 Task 0 " + Work + "=8"))
            {
                host.Execute("link 3 8", Console.Out);

                WaitUntil(() => Equals(Total(host, 1), 35.0));
                Assert.Equal(21.0, Total(host, 3));
                Assert.Equal(9.0, Total(host, 2));
            }
        }

        [Fact]
        public void FilteredChangesAreNotRolledUp()
        {
            using (var host = Start("Filters", "field Bug " + Work + "\nfield Task Other\nitem 8 Bug 1 " + Work + "=8\nitem 9 Task 0 " + Work + "=9"))
            {
                host.Set(4, Work, "10", TfsHost.ServiceAccountSid);
                host.Execute("set 9 " + Work + " 1", Console.Out);
                host.Execute("set 8 " + Work + " 1", Console.Out);
                host.Execute("set 5 Other 1", Console.Out);
                Settle();

                Assert.Null(Total(host, 1));
                Assert.Null(Total(host, 2));
            }
        }

        [Fact]
        public void MetadataChangeMakesTheNextChangeUseANewlyEnabledField()
        {
            using (var host = Start("Metadata", "field Bug Effort\nfield Bug Alm.RollUp.Effort Total effort\nitem 8 Bug 0 Effort=1\nitem 9 Bug 8 Effort=2"))
            {
                host.Execute("set 9 Effort 3", Console.Out);
                host.Execute("field Bug Alm.RollUp.Effort Total effort (Enabled)", Console.Out);
                host.Execute("set 9 Effort 4", Console.Out);

                WaitUntil(() => Equals(Total(host, 8, "Effort"), 4.0));
            }
        }
    }
}
