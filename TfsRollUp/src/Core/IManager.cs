/*
 * Defines the WCF service contract whose two operations ManagerClient invokes over the named pipe.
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
