// Stand-in for WCF's ServiceHost over a named pipe: Open listens on a local pipe (System.IO.Pipes)
// named from the endpoint's full address and runs each call on the singleton, one after another.
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace System.ServiceModel
{
    public class ServiceHost : IDisposable
    {
        private readonly object _singletonInstance;
        private readonly Uri _baseAddress;
        private Type _contract;
        private Uri _address;
        private NamedPipeServerStream _pipe;

        /// <summary>
        /// Only the first base address is used and any others are ignored; WCF keeps one base
        /// address per scheme.
        /// </summary>
        public ServiceHost(object singletonInstance, params Uri[] baseAddresses)
        {
            _singletonInstance = singletonInstance;
            _baseAddress = baseAddresses[0];
            State = CommunicationState.Created;
        }

        public CommunicationState State { get; private set; }

        public void AddServiceEndpoint(Type implementedContract, NetNamedPipeBinding binding, string address)
        {
            _contract = implementedContract;
            _address = new Uri(_baseAddress.AbsoluteUri.TrimEnd('/') + "/" + address);
        }

        /// <summary>
        /// Fails in the caller when another host, in this process or another, has the name, and
        /// leaves the host faulted: Close and Dispose then throw, Abort does not.
        /// </summary>
        public void Open()
        {
            var pipeName = PipeContract.PipeName(_address);
            using (var probe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
            {
                try
                {
                    probe.Connect(0);
                    State = CommunicationState.Faulted;
                    // WCF reports an address in use with AddressAlreadyInUseException, not
                    // InvalidOperationException as this stub does.
                    throw new InvalidOperationException(string.Format("The address {0} is already in use", _address));
                }
                catch (TimeoutException)
                {
                }
            }
            _pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            State = CommunicationState.Opened;
            Task.Run(Listen);
        }

        private async Task Listen()
        {
            var operations = _contract.GetMethods().ToDictionary(PipeContract.Action);
            while (State == CommunicationState.Opened)
            {
                try
                {
                    await _pipe.WaitForConnectionAsync();
                    var reader = new StreamReader(_pipe);
                    var writer = new StreamWriter(_pipe) { AutoFlush = true };
                    string line;
                    while ((line = await reader.ReadLineAsync()) != null)
                    {
                        writer.WriteLine(JsonSerializer.Serialize(Dispatch(operations, JsonSerializer.Deserialize<PipeRequest>(line))));
                    }
                    _pipe.Disconnect();
                }
                catch (Exception) when (State != CommunicationState.Opened)
                {
                    return;
                }
                catch (IOException)
                {
                    _pipe.Disconnect();
                }
            }
        }

        private PipeReply Dispatch(Collections.Generic.Dictionary<string, MethodInfo> operations, PipeRequest request)
        {
            MethodInfo operation;
            if (!operations.TryGetValue(request.Action, out operation))
            {
                return new PipeReply { Fault = string.Format("The action {0} is not served at {1}", request.Action, _address) };
            }
            var parameters = operation.GetParameters();
            var arguments = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                arguments[i] = request.Arguments[i].Deserialize(parameters[i].ParameterType);
            }
            try
            {
                var result = operation.Invoke(_singletonInstance, arguments);
                return new PipeReply { Result = JsonSerializer.SerializeToElement(result) };
            }
            catch (TargetInvocationException exception)
            {
                // The service's own exception message goes back to the caller. WCF by default
                // sends a generic fault without it unless IncludeExceptionDetailInFaults is set.
                return new PipeReply { Fault = exception.InnerException.Message };
            }
        }

        public void Close()
        {
            if (State == CommunicationState.Faulted)
            {
                // WCF throws CommunicationObjectFaultedException here, which is not an
                // InvalidOperationException.
                throw new InvalidOperationException(string.Format("The host for {0} is faulted and cannot be closed", _address));
            }
            Abort();
        }

        public void Abort()
        {
            State = CommunicationState.Closed;
            if (_pipe != null)
            {
                _pipe.Dispose();
            }
        }

        void IDisposable.Dispose()
        {
            if (State != CommunicationState.Closed)
            {
                Close();
            }
        }
    }
}
