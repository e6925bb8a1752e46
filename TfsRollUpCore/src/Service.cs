/*
 * Owns the rollup work queue and the per-thread cache of work item stores. ServiceStart loads
 * Settings, starts the pipe receiver, records the system account and starts a consumer task that
 * drains WorkItemRootQueue, to which Plugin adds (collection Uri, root id) pairs. For each pair
 * not already in flight the consumer starts a task that reloads the root, calculates its tree with
 * the current Settings and saves it, retrying once on save errors. ServiceEnd completes the queue
 * so the consumer loop finishes, and ServiceFlushCache replaces the cache so stores are rebuilt.
 */
using System;
using System.Threading;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using WorkItem = Microsoft.TeamFoundation.WorkItemTracking.Client.WorkItem;
using System.Threading.Tasks;
using System.Collections.Concurrent;

namespace TfsRollUp.Core
{
    internal class Service : ITeamFoundationService, IDisposable
    {
        /// <summary>
        /// Each thread gets its own Uri-to-Store dictionary, so a Dictionary is only ever touched
        /// by one thread and stores are not shared between concurrently running tasks.
        /// </summary>
        private ThreadLocal<System.Collections.Generic.Dictionary<Uri, Store>> _store =
            new ThreadLocal<System.Collections.Generic.Dictionary<Uri, Store>>(
                () => new System.Collections.Generic.Dictionary<Uri, Store>());
        internal Settings Settings { get; private set; }
        internal string SystemAccountSid { get; private set; }

        /// <summary>
        /// Unbounded, so Add never waits; it is created in ServiceStart and is null before that.
        /// </summary>
        internal BlockingCollection<Tuple<Uri, int>> WorkItemRootQueue { get; private set; } 

        private TeamFoundationRequestContext _requestContext;
        private Receiver _receiver;
        private bool _disposed;

        /// <summary>
        /// Runs for the service's lifetime on the task ServiceStart starts, blocking in
        /// GetConsumingEnumerable until an item arrives or CompleteAdding is called.
        /// </summary>
        private void PreProcessWorkItem()
        {
            // Tracks trees in flight, keyed by the Tuple so pairs with equal Uri and id compare
            // equal; the value is the start time for the duration trace.
            var workItemsInProcessing = new ConcurrentDictionary<Tuple<Uri, int>, DateTime>();

            foreach (var tuple in WorkItemRootQueue.GetConsumingEnumerable())
            {
                var workItemId = tuple.Item2;
                // A pair already in flight is dropped, not re-queued: while root 42 is being
                // processed a second event for 42 is discarded, and a later one is accepted once
                // the finally block has removed 42.
                if (workItemsInProcessing.TryAdd(tuple, DateTime.UtcNow))
                {
                    TeamFoundationTrace.Verbose("{0}.PreProcessWorkItem: WorkItem:{1} added as inprocessing", Constants.TfsRollUpPlugin, workItemId);
                    // Copied into a local so each task closure captures its own pair.
                    Tuple<Uri, int> currentTuple = tuple;
                    Task.Factory.StartNew(() =>
                    {
                        try
                        {
                            ProcessWorkItem(currentTuple);
                        }
                        catch (Exception ex)
                        {
                            // An exception ends only this tree's run; the finally still clears the
                            // in-flight entry so the tree can be queued again.
                            TeamFoundationTrace.TraceException(ex);
                        }
                        finally
                        {
                            DateTime dt;
                            if (workItemsInProcessing.TryRemove(currentTuple, out dt))
                            {
                                var diff = DateTime.UtcNow - dt;
                                TeamFoundationTrace.Verbose("{0}.PreProcessWorkItem: WorkItem:{1} removed from inprocessing list. Processing took {2} ms", Constants.TfsRollUpPlugin, currentTuple.Item2, diff.TotalMilliseconds);
                            }
                            else
                            {
                                TeamFoundationTrace.Error("{0}.PreProcessWorkItem: workitem:{1} should have been found in processing queue, but was not", Constants.TfsRollUpPlugin, currentTuple.Item2);
                            }
                        }
                    });
                }
                else
                {
                    TeamFoundationTrace.Verbose("{0}.PreProcessWorkItem: WorkItemId:{1} already in processing", Constants.TfsRollUpPlugin, workItemId);
                }
            }
        }

        /// <summary>
        /// Reloads the queued root from the per-thread store for its collection, so the calculation
        /// sees current values. A null store from a failed connection throws at GetWorkItem, which
        /// the catch in PreProcessWorkItem traces.
        /// </summary>
        private void ProcessWorkItem(Tuple<Uri, int> workItemTuple)
        {
            var uri = workItemTuple.Item1;
            var workItemId = workItemTuple.Item2;
            TeamFoundationTrace.Info("{0}.ProcessWorkItem: Finally, at last, something to do: processing WorkItem:{1}", Constants.TfsRollUpPlugin, workItemId);
            WorkItemStore store = WorkItemStore(uri);
            WorkItem workItem = store.GetWorkItem(workItemId);

            var fieldCollection = FieldCollection(uri);
            if (fieldCollection == null)
            {
                TeamFoundationTrace.Error("{0}.ProcessWorkItem: unexpected null for fieldCollection for uri:{1}", Constants.TfsRollUpPlugin, uri);
                return;
            }
            // Same lookup key as in Plugin, taken through ToString rather than a cast.
            string[] fieldList = fieldCollection.GetRollUpFieldList(workItem.Fields[CoreField.TeamProject].Value.ToString(), workItem.Type.Name);
            if (fieldList == null || fieldList.Length == 0)
            {
                TeamFoundationTrace.Verbose("{0}.ProcessWorkItem: RollUp fields for WorkItemId:{1} was not found in TfsCollection:'{2}' TeamProject:'{3}' WorkItemType:'{4}'", Constants.TfsRollUpPlugin, workItem.Id, workItem.Store.TeamProjectCollection.Name, workItem.Fields[CoreField.TeamProject].Value, workItem.Type.Name);
                return;
            }
            // A null or empty result means nothing is saved.
            var calculatedTree = workItem.CalculateTree(fieldList, Settings);
            if (calculatedTree != null && calculatedTree.Count > 0)
            {
                var saveErrors = workItem.SaveTree(calculatedTree);
                if (saveErrors != null && saveErrors.Length > 0)
                {
                    TeamFoundationTrace.Error("{0}.ProcessWorkItem: BatchSave failed. {1} errors occurred. Starting recalculation", Constants.TfsRollUpPlugin, saveErrors.Length);
                    SendErrorsToTrace(saveErrors);
                    // Try to recalculate once if some other process was updating any of the parents,
                    // the root included, so the root is read again
                    workItem = store.GetWorkItem(workItemId);
                    calculatedTree = workItem.CalculateTree(fieldList, Settings);
                    // This second attempt is the last; remaining errors are only traced.
                    saveErrors = workItem.SaveTree(calculatedTree);
                    if (saveErrors != null && saveErrors.Length > 0)
                    {
                        TeamFoundationTrace.Error("{0}.ProcessWorkItem: Retry BatchSave failed. {1} errors occurred", Constants.TfsRollUpPlugin, saveErrors.Length);
                        SendErrorsToTrace(saveErrors);
                    }
                }
            }
        }

        /// <summary>
        /// Traces one line per failed work item with its exception.
        /// </summary>
        private void SendErrorsToTrace(BatchSaveError[] batchSaveErrors)
        {
            foreach (var batch in batchSaveErrors)
            {
                TeamFoundationTrace.Error("{0}.SendErrorsToTrace: WorkItem:{1} Exception:{2}", Constants.TfsRollUpPlugin, batch.WorkItem.Id, batch.Exception);
            }
        }

        /// <summary>
        /// Creates the Store for a Uri on first use in this thread; a Store whose connection failed
        /// is cached too, so its null WorkItemStore keeps being returned until the cache is
        /// flushed.
        /// </summary>
        internal WorkItemStore WorkItemStore(Uri uri)
        {
            var stores = _store.Value;
            if (!stores.ContainsKey(uri))
            {
                stores.Add(uri, new Store(uri));
            }
            return stores[uri].WorkItemStore;
        }

        /// <summary>
        /// Resolves the collection Uri from the request context and goes through the same cache.
        /// </summary>
        internal WorkItemStore WorkItemStore(TeamFoundationRequestContext requestContext)
        {
            var uri = Store.GetUriFromRequestContext(requestContext);
            return WorkItemStore(uri);
        }

        internal WorkItemFieldCollection FieldCollection(Uri uri)
        {
            var stores = _store.Value;
            if (!stores.ContainsKey(uri))
            {
                stores.Add(uri, new Store(uri));
            }
            return stores[uri].WorkItemFieldCollection;
        }

        internal WorkItemFieldCollection FieldCollection(TeamFoundationRequestContext requestContext)
        {
            var uri = Store.GetUriFromRequestContext(requestContext);
            return FieldCollection(uri);
        }

        /// <summary>
        /// The store cache is dropped before the receiver is stopped, so calls arriving in between
        /// would hit a null reference. Completing the queue ends the consumer loop.
        /// </summary>
        public void ServiceEnd(TeamFoundationRequestContext systemRequestContext)
        {
            WorkItemRootQueue.CompleteAdding();
            _store = null;

            _receiver.ServiceOff();
            _receiver = null;
        }

        /// <summary>
        /// Replacing the ThreadLocal empties the cache for every thread at once, not only the
        /// calling one.
        /// </summary>
        public void ServiceFlushCache()
        {
            _store = new ThreadLocal<System.Collections.Generic.Dictionary<Uri, Store>>(() => new System.Collections.Generic.Dictionary<Uri, Store>());
        }

        /// <summary>
        /// Settings is loaded before the receiver is created from this service, and
        /// SystemAccountSid comes from the system context's user, the identity
        /// ShouldProcessWorkItem ignores.
        /// </summary>
        public void ServiceStart(TeamFoundationRequestContext systemRequestContext)
        {
            _requestContext = systemRequestContext;
            Settings = Settings.FromString(systemRequestContext);
            _receiver = new Receiver(this);
            if (_receiver.ServiceOn())
            {
                TeamFoundationTrace.Info("{0}.ServiceStart: The Receiver is turned on", Constants.TfsRollUpPlugin);
            }
            SystemAccountSid = _requestContext.UserContext.Identifier;

            // The queue exists before its consumer starts blocking on it.
            WorkItemRootQueue = new BlockingCollection<Tuple<Uri, int>>();
            Task.Factory.StartNew(() =>
            {
                PreProcessWorkItem();
            });
        }

        /// <summary>
        /// Later calls do nothing because _disposed is set first; after ServiceEnd _store is
        /// already null, which the check below covers.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                _disposed = true;
                // The finalizer leaves the receiver and the store cache alone: they are managed
                // objects, finalized already or still in use.
                if (disposing)
                {
                    if (_receiver != null)
                    {
                        _receiver.Dispose();
                        _receiver = null;
                    }
                    if (_store != null)
                    {
                        _store.Dispose();
                    }
                    GC.SuppressFinalize(this);
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        ~Service()
        {
            Dispose(false);
        }
    }
}
