// Stand-in for WCF's ChannelFactory over a named pipe: the channel is a DispatchProxy that sends
// each operation and its arguments to the host's local pipe and returns the result.
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace System.ServiceModel
{
    public static class ChannelFactory<TChannel>
    {
        public static TChannel CreateChannel(NetNamedPipeBinding binding, EndpointAddress endpointAddress)
        {
            var channel = DispatchProxy.Create(typeof(TChannel), typeof(PipeChannel));
            ((PipeChannel)channel).PipeName = PipeContract.PipeName(endpointAddress.Uri);
            return (TChannel)channel;
        }
    }

    /// <summary>
    /// One connection a call; a call with no host listening fails with a TimeoutException, and an
    /// exception thrown by the service comes back with its message.
    /// </summary>
    public class PipeChannel : DispatchProxy
    {
        internal string PipeName { get; set; }

        protected override object Invoke(MethodInfo targetMethod, object[] args)
        {
            var parameters = targetMethod.GetParameters();
            var request = new PipeRequest
            {
                Action = PipeContract.Action(targetMethod),
                Arguments = args.Select((arg, i) => JsonSerializer.SerializeToElement(arg, parameters[i].ParameterType)).ToArray()
            };
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
            {
                pipe.Connect(PipeContract.ConnectTimeoutMilliseconds);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                writer.WriteLine(JsonSerializer.Serialize(request));
                var line = new StreamReader(pipe).ReadLine();
                if (line == null)
                {
                    throw new IOException(string.Format("The pipe {0} was closed before the reply", PipeName));
                }
                var reply = JsonSerializer.Deserialize<PipeReply>(line);
                if (reply.Fault != null)
                {
                    throw new InvalidOperationException(reply.Fault);
                }
                return targetMethod.ReturnType == typeof(void) ? null : reply.Result.Value.Deserialize(targetMethod.ReturnType);
            }
        }
    }
}
