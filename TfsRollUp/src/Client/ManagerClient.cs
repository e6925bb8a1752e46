/*
 * Forwards each IManager call over a WCF named-pipe channel to a local endpoint built from
 * Constants. The channel is created on first use and reused for later calls.
 */
using System;
using System.ServiceModel;
using TfsRollUp.Core;

namespace TfsRollUp.Client
{
    public class ManagerClient : IManager
    {
        /// <summary>
        /// Lazy creation means constructing a ManagerClient opens no channel, and any creation
        /// failure surfaces on the first call.
        /// </summary>
        private readonly Lazy<IManager> _proxy = new Lazy<IManager>(() =>
        {
            var uri = string.Format("{0}/{1}", Constants.URI, Constants.DefaultPipeName);
            var address = new EndpointAddress(uri);
            return ChannelFactory<IManager>.CreateChannel(new NetNamedPipeBinding(), address);
        });

        private IManager Proxy { get { return _proxy.Value; } }

        public void EnableRollUpProcessing(bool enableProcessing)
        {
            Proxy.EnableRollUpProcessing(enableProcessing);
        }

        public int MonitorWorkItem(int workItemId, bool enable)
        {
            return Proxy.MonitorWorkItem(workItemId, enable);
        }
    }
}
