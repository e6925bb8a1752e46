// Stand-in for the WCF contract attributes, enums, binding and address that the control pipe code
// uses. WCF's named-pipe transport does not run here; see ServiceHost.cs and ChannelFactory.cs.
using System.Reflection;

namespace System.ServiceModel
{
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public sealed class ServiceContractAttribute : Attribute
    {
        public string Namespace { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        public InstanceContextMode InstanceContextMode { get; set; }
    }

    public enum InstanceContextMode
    {
        Single
    }

    public enum CommunicationState
    {
        Created,
        Opened,
        Closed,
        Faulted
    }

    public class NetNamedPipeBinding
    {
    }

    public class EndpointAddress
    {
        public EndpointAddress(string uri)
        {
            Uri = new Uri(uri);
        }

        public Uri Uri { get; private set; }
    }

    /// <summary>
    /// What client and host share: the local pipe named from the endpoint's address, and the
    /// action of an operation, contract namespace + "/" + contract name + "/" + operation name.
    /// </summary>
    internal static class PipeContract
    {
        internal const int ConnectTimeoutMilliseconds = 2000;

        internal static string PipeName(Uri address)
        {
            return "ServiceModel" + address.AbsolutePath.TrimEnd('/').Replace('/', '.');
        }

        internal static string Action(MethodInfo operation)
        {
            var contract = operation.DeclaringType.GetCustomAttribute<ServiceContractAttribute>();
            return string.Format("{0}/{1}/{2}", contract.Namespace, operation.DeclaringType.Name, operation.Name);
        }
    }

    internal sealed class PipeRequest
    {
        public string Action { get; set; }
        public Text.Json.JsonElement[] Arguments { get; set; }
    }

    internal sealed class PipeReply
    {
        public Text.Json.JsonElement? Result { get; set; }
        public string Fault { get; set; }
    }
}
