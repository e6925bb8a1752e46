/*
 * Subscribes to server-side work item events and turns qualifying ones into queue entries for
 * Service, which does the rollup on its own tasks. ProcessEvent routes a metadata change to a
 * cache flush and a work item change to ProcessWorkItem. That method checks the service and its
 * enabled flag, loads the item through the per-thread store, asks ShouldProcessWorkItem whether a
 * rollup field changed or a relation was added, and if so enqueues the collection Uri with the id
 * of the first item Root returns. No exception leaves ProcessEvent, and the event is always
 * permitted.
 */
using System;
using System.Linq;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Server;

namespace TfsRollUp.Core
{

    internal sealed class Plugin : ISubscriber
    {
        public string Name
        {
            get { return Constants.TfsRollUpPlugin; }
        }

        public SubscriberPriority Priority
        {
            get { return SubscriberPriority.Normal; }
        }

        /// <summary>
        /// Runs on the request thread, so it only decides and enqueues; calculating and saving
        /// happen in Service's consumer. Each early return traces why nothing was queued.
        /// </summary>
        private static void ProcessWorkItem(TeamFoundationRequestContext requestContext, WorkItemChangedEvent ev, int workItemId)
        {
            var rollUpService = requestContext.GetService<Service>();
            if (rollUpService == null)
            {
                TeamFoundationTrace.Error("{0}.ProcessWorkItem: rollUpService is null", Constants.TfsRollUpPlugin);
                return;
            }
            // The flag can be flipped at runtime through the pipe's EnableRollUpProcessing call.
            if (!rollUpService.Settings.EnableRollUpProcesing)
            {
                TeamFoundationTrace.Verbose("{0}.ProcessWorkItem: Processing has been disabled", Constants.TfsRollUpPlugin);
                return;
            }

            // Resolves the store from the request's collection Uri; a Store whose connection
            // failed yields null here.
            var store = rollUpService.WorkItemStore(requestContext);
            if (store == null)
            {
                TeamFoundationTrace.Error("{0}.ProcessWorkItem: store is null", Constants.TfsRollUpPlugin);
                return;
            }
            WorkItem workItem = store.GetWorkItem(workItemId);
            TeamFoundationTrace.Verbose("{0}.ProcessWorkItem: WorkItemId:{1} read", Constants.TfsRollUpPlugin, workItemId);
            if (ShouldProcessWorkItem(workItem, ev, rollUpService, store))
            {
                var fieldCollection = rollUpService.FieldCollection(requestContext);
                // The rollup field list is keyed by team project name and work item type name, the
                // same lookup ShouldProcessWorkItem made.
                var fieldList = fieldCollection.GetRollUpFieldList((string)workItem.Fields[CoreField.TeamProject].Value, workItem.Type.Name);
                if (fieldList != null && fieldList.Count() > 0)
                {
                    // Enqueues the Id of the first element Root returns, not the changed item's
                    // id, paired with the collection Uri; Service uses that pair to skip a tree
                    // already in processing. Add does not wait, and once ServiceEnd has completed
                    // the queue it throws, which ProcessEvent catches and logs.
                    rollUpService.WorkItemRootQueue.Add(new Tuple<Uri, int>(store.TeamProjectCollection.Uri, workItem.Root(fieldList)[0].Id));
                }
                else
                {
                    TeamFoundationTrace.Error("{0}.ProcessWorkItem: fieldList is null or count is 0", Constants.TfsRollUpPlugin);
                }
            }
        }

        /// <summary>
        /// Returns true only when every argument is non-null, the item has related links, the
        /// change was not made by the service's own account, the type has rollup fields, and either
        /// a listed string field changed value or relations were added.
        /// </summary>
        private static bool ShouldProcessWorkItem(WorkItem workItem, WorkItemChangedEvent ev, Service rollUpService, WorkItemStore store)
        {
            if (workItem == null)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: workItem is null", Constants.TfsRollUpPlugin);
                return false;
            }
            if (ev == null)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: ev is null", Constants.TfsRollUpPlugin);
                return false;
            }
            if (rollUpService == null)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: rollUpService is null", Constants.TfsRollUpPlugin);
                return false;
            }
            if (store == null)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: store is null", Constants.TfsRollUpPlugin);
                return false;
            }
            // Items with no related links are never queued, even if a rollup field changed.
            if (workItem.RelatedLinkCount == 0)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: No links found on WorkItemId:{1}", Constants.TfsRollUpPlugin, workItem.Id);
                return false;
            }
            // SystemAccountSid is the identity the service started under; edits made by it are
            // ignored, which the trace message ties to avoiding circular updates.
            if (ev.ChangerSid == rollUpService.SystemAccountSid)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: ChangerSid '{1}' is TfsServiceAccount, we advise against circular updates", Constants.TfsRollUpPlugin, workItem.ChangedBy);
                return false;
            }
                        
            // Looked up by the store's collection Uri, while ProcessWorkItem used the request
            // context; both go through the same per-thread cache.
            var fieldCollection = rollUpService.FieldCollection(store.TeamProjectCollection.Uri);
            if (fieldCollection == null)
            {
                TeamFoundationTrace.Error("{0}.ShouldProcessWorkItem: unexpected null for fieldCollection for uri:{1}", Constants.TfsRollUpPlugin, store.TeamProjectCollection.Uri);
                return false;
            }
            string[] fieldList = fieldCollection.GetRollUpFieldList((string)workItem.Fields[CoreField.TeamProject].Value, workItem.Type.Name);
            if (fieldList == null || fieldList.Length == 0)
            {
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: RollUp fields for WorkItemId:{1} was not found in TfsCollection:'{2}' TeamProject:'{3}' WorkItemType:'{4}'", Constants.TfsRollUpPlugin, workItem.Id, store.TeamProjectCollection.Name, workItem.Fields[CoreField.TeamProject].Value, workItem.Type.Name);
                return false;
            }
            // Find something to do. Either the estimate/remaingwork is changed
            if (ev.ChangedFields != null && ev.ChangedFields.StringFields != null)
            {
                // Only StringFields are examined; a field counts when NewValue differs from
                // OldValue as strings and its ReferenceName matches an entry in fieldList exactly,
                // case included.
                foreach (var changedField in ev.ChangedFields.StringFields)
                {
                    if (changedField.NewValue != changedField.OldValue)
                    {
                        var fieldName = fieldList.Where(p => p.Equals(changedField.ReferenceName)).SingleOrDefault();
                        if (!string.IsNullOrWhiteSpace(fieldName))
                        {
                            TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: Change found. Field:{1} OldValue:{2} NewValue:{3}", Constants.TfsRollUpPlugin, fieldName, changedField.OldValue, changedField.NewValue);
                            return true;
                        }
                    }
                }
            }
            // Any added relation is enough, whether or not a rollup field changed.
            if (ev.AddedRelations != null && ev.AddedRelations.Length > 0)
            {
                // Or the linkcount has changed. a new parent or child has been added.
                TeamFoundationTrace.Verbose("{0}.ShouldProcessWorkItem: Relations was added for WorkItemId:{1}", Constants.TfsRollUpPlugin, workItem.Id);
                return true;
            }
            return false;
        }

 

        /// <summary>
        /// Always reports success with status code 0 and no properties; both branches catch and log
        /// their exceptions so a failure here does not reach the caller that saved the work item.
        /// </summary>
        public EventNotificationStatus ProcessEvent(TeamFoundationRequestContext requestContext, NotificationType notificationType, object notificationEventArgs, out int statusCode, out string statusMessage, out Microsoft.TeamFoundation.Common.ExceptionPropertyCollection properties)
        {
            statusCode = 0;
            properties = null;
            statusMessage = string.Empty;

            // A metadata notification drops every thread's cached Store, so field lists are
            // rebuilt on next use.
            if (notificationType == NotificationType.Notification && notificationEventArgs is WorkItemMetadataChangedNotification)
            {
                // Changes to the fieldCollection. Update the Fieldcollection cache
                try
                {
                    var rollUpService = requestContext.GetService<Service>();
                    rollUpService.ServiceFlushCache();
                }
                catch (Exception exception)
                {
                    TeamFoundationApplication.LogException(string.Format("{0}.ProcessEvent: Error in workitemchangednotification", Constants.TfsRollUpPlugin), exception);
                }
            }
            else if (notificationType == NotificationType.Notification && notificationEventArgs is WorkItemChangedEvent)
            {
                var ev = notificationEventArgs as WorkItemChangedEvent;
                var workItemId = 0;
                try
                {
                    // Reads the id from the first integer core field's NewValue; workItemId stays
                    // 0 in the log message if this line throws.
                    workItemId = ev.CoreFields.IntegerFields[0].NewValue;
                    TeamFoundationTrace.Verbose("{0}.ProcessEvent: Processing workitemid:{1}", Constants.TfsRollUpPlugin, workItemId);
                    ProcessWorkItem(requestContext, ev, workItemId);
                }
                catch (Exception exception)
                {
                    TeamFoundationApplication.LogException(string.Format("{0}.ProcessEvent: Error processing workitem:{1}", Constants.TfsRollUpPlugin, workItemId), exception);
                }
            }

            return EventNotificationStatus.ActionPermitted;
        }

        /// <summary>
        /// Both types must be listed here for ProcessEvent to receive them.
        /// </summary>
        public Type[] SubscribedTypes()
        {
            return new[] { typeof(WorkItemChangedEvent), typeof(WorkItemMetadataChangedNotification) };
        }
    }
}
