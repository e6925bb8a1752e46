/*
 * Implements the pipe contract by tracing each call and forwarding it to the Settings of the
 * Service it was built with; one instance serves every call.
 */
using System;
using System.ServiceModel;

namespace TfsRollUp.Core
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    internal sealed class Manager : IManager
    {
        /// <summary>
        /// Set once by the constructor; Settings is read through it on each call rather than
        /// copied.
        /// </summary>
        private Service _service;

        internal Manager(Service service)
        {
            _service = service;
        }

        public void EnableRollUpProcessing(bool enableProcessing)
        {
            Microsoft.TeamFoundation.TeamFoundationTrace.Info("{0}.EnableRollUpProcessing: Processing set to {1}", Constants.TfsRollUpPlugin, enableProcessing);
            _service.Settings.EnableRollUpProcesing = enableProcessing;
        }

        public int MonitorWorkItem(int workItemId, bool enable)
        {
            Microsoft.TeamFoundation.TeamFoundationTrace.Info("{0}.MonitorWorkItem: Monitoring workitem:{1}:{2}", Constants.TfsRollUpPlugin, workItemId, enable);
            return _service.Settings.AddWorkItemToMonitorList(workItemId, enable);
        }
    }

}
