/*
 * Declares the two calls exposed over the named pipe: toggle rollup processing, and toggle
 * monitoring of one work item.
 */
using System.ServiceModel;

namespace TfsRollUp.Core
{
    [ServiceContract(Namespace = "http://TfsRollUp.CodePlex.com/NamedPipe1")]
    internal interface IManager
    {
        [OperationContract]
        void EnableRollUpProcessing(bool enableProcessing);

        [OperationContract]
        int MonitorWorkItem(int workItemId, bool enable);
    }
}
