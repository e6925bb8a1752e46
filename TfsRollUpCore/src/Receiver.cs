using System;
using System.ServiceModel;

namespace TfsRollUp.Core
{
	internal class Receiver : IDisposable
	{
		Manager _manager;
		bool _operational;
		internal Exception error;
		ServiceHost _host;
		bool _disposed;
		Service _service;

		Receiver()
		{
		}
		internal Receiver(Service service)
		{
			_service = service;
			_manager = new Manager(service);
		}

		internal bool ServiceOn()
		{
			// The pipe host is set up fresh on every call. If a call fails, the exception is kept
			// in error and the method returns false.
			return _operational = HostThisService();
		}

		internal void ServiceOff()
		{
			if (_host != null && _host.State != CommunicationState.Closed)
			{
				_host.Close();
			}
			_operational = false;
		}

		private bool HostThisService()
		{
			try
			{
				//create a uri to serve as the base addres
				var baseAddress =
				  new Uri(Constants.URI);

				//create the ServiceHost
				_host = new ServiceHost(_manager, baseAddress);
				// Named pipes only accept connections from the same machine, so the control
				// channel is local.
				_host.AddServiceEndpoint(typeof(IManager), new NetNamedPipeBinding(), Constants.DefaultPipeName);

				//open the host and start listening for messages
				_host.Open();
				_operational = true;
			}
			catch (Exception ex)
			{
				error = ex;
				_operational = false;
				// A host whose Open failed is faulted; Close and Dispose throw on it, Abort does not.
				if (_host != null)
				{
					_host.Abort();
				}
			}

			return _operational;
		}

		// Dispose() calls Dispose(true)
		public void Dispose()
		{
			Dispose(true);
		}

		~Receiver()
		{
			// Finalizer calls Dispose(false)
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				// Set first, because disposing the Service disposes this receiver again.
				_disposed = true;
				// The finalizer leaves the host and the Service alone: they are managed objects,
				// finalized already or still in use.
				if (disposing)
				{
					if (_host != null)
					{
						((IDisposable)_host).Dispose();
					}

					// Disposing the receiver also disposes the Service it was given, so the caller
					// must not use that Service afterwards.
					_service.Dispose();
					GC.SuppressFinalize(this);
				}
			}
		}
	}
}
