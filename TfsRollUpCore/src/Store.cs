/*
 * Connects to a team project collection through the client object model and pairs its
 * WorkItemStore with a WorkItemFieldCollection built from it; Service caches one Store per
 * collection Uri per thread. The connection step never throws: any failure is logged and leaves
 * WorkItemStore null.
 */
using System;
using System.Diagnostics;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace TfsRollUp.Core
{
    /// <summary>
    /// Internally used to cache both WorkItemStore and the list of field in a workitemtype
    /// </summary>
    internal sealed class Store
    {
        internal WorkItemStore WorkItemStore { get; set; }
        internal WorkItemFieldCollection WorkItemFieldCollection { get; set; }

        /// <summary>
        /// Returns null in three cases: no collection object, no WorkItemStore service (logged as a
        /// StoreNotCreated warning event), or an exception (logged with its details).
        /// </summary>
        private static WorkItemStore InternalGetStore(Uri uri)
        {
            try
            {
                TeamFoundationTrace.Verbose("{0}.InternalGetStore: Creating workitemstore", Constants.TfsRollUpPlugin);
                var tfsTeamProjectCollection = TfsTeamProjectCollectionFactory.GetTeamProjectCollection(uri);
                if (tfsTeamProjectCollection != null)
                {
                    TeamFoundationTrace.Verbose("{0}.InternalGetStore: TfsCollection created", Constants.TfsRollUpPlugin);
                    var store = tfsTeamProjectCollection.GetService<WorkItemStore>();
                    if (store == null)
                    {
                        var message = string.Format("{0}.InternalGetStore: Store not created for Uri:{1}", Constants.TfsRollUpPlugin, uri);
                        TeamFoundationApplication.Log(message, (int)Constants.EventIds.StoreNotCreated, EventLogEntryType.Warning);
                    }
                    else
                    {
                        TeamFoundationTrace.Verbose("{0}.InternalGetStore: Workitemstore created for Uri:{1}", Constants.TfsRollUpPlugin, uri);
                        return store;
                    }
                }
            }
            catch (Exception exception)
            {
                var message = string.Format("{0}.InternalGetStore:Unable to create workitemstore for Uri:'{1}'", Constants.TfsRollUpPlugin, uri);
                TeamFoundationApplication.LogException(message, exception);
            }
            return null;
        }

        internal Store(Uri uri)
        {
            WorkItemStore = InternalGetStore(uri);
            // Built even when WorkItemStore is null.
            WorkItemFieldCollection = new WorkItemFieldCollection(WorkItemStore);
        }

        internal Store(TeamFoundationRequestContext requestContext)
            : this(GetUriFromRequestContext(requestContext))
        {
        }

        /// <summary>
        /// Joins the server's access point, a slash and the service host name, so access point A
        /// and host name H give A/H; Service uses this Uri as its cache key.
        /// </summary>
        internal static Uri GetUriFromRequestContext(TeamFoundationRequestContext requestContext)
        {
            var locationService = requestContext.GetService<TeamFoundationLocationService>();

            return new Uri(locationService.ServerAccessMapping.AccessPoint + "/" + requestContext.ServiceHost.Name);
        }
    }

}
