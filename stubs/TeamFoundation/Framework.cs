// Stand-in for the server (a host program, not rebuilt): its service host, request contexts,
// services, event subscription and logging, in memory and for one process. The host example and
// the tests do the server's part through TeamFoundationServiceHost.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.Common;

namespace Microsoft.TeamFoundation.Framework.Server
{
    public interface ITeamFoundationService
    {
        void ServiceStart(TeamFoundationRequestContext systemRequestContext);
        void ServiceEnd(TeamFoundationRequestContext systemRequestContext);
    }

    public enum SubscriberPriority
    {
        Normal
    }

    /// <summary>
    /// Only Notification is defined in this stub. The server also has DecisionPoint, delivered
    /// before a change is committed, which this stub never sends.
    /// </summary>
    public enum NotificationType
    {
        Notification
    }

    public enum EventNotificationStatus
    {
        /// <summary>
        /// Only ActionPermitted exists here; the server also defines ActionDenied and
        /// ActionApproved. This stub's PublishNotification discards the returned status and
        /// outputs.
        /// </summary>
        ActionPermitted
    }

    public interface ISubscriber
    {
        string Name { get; }
        SubscriberPriority Priority { get; }
        EventNotificationStatus ProcessEvent(TeamFoundationRequestContext requestContext, NotificationType notificationType, object notificationEventArgs, out int statusCode, out string statusMessage, out ExceptionPropertyCollection properties);
        Type[] SubscribedTypes();
    }

    /// <summary>
    /// One service host (a collection): creates each service once and starts it with the system
    /// context, hands events to the loaded subscribers, and ends the started services at shutdown.
    /// </summary>
    public sealed class TeamFoundationServiceHost
    {
        private readonly Dictionary<Type, ITeamFoundationService> _services = new Dictionary<Type, ITeamFoundationService>();
        private readonly List<ISubscriber> _subscribers = new List<ISubscriber>();
        internal readonly ConcurrentDictionary<string, string> Registry = new ConcurrentDictionary<string, string>();

        public TeamFoundationServiceHost(string name, string serviceAccountSid)
        {
            Name = name;
            SystemRequestContext = CreateRequestContext(serviceAccountSid);
        }

        public string Name { get; private set; }

        public TeamFoundationRequestContext SystemRequestContext { get; private set; }

        public TeamFoundationRequestContext CreateRequestContext(string userSid)
        {
            return new TeamFoundationRequestContext(this, new IdentityDescriptor(userSid));
        }

        internal T GetService<T>() where T : class, ITeamFoundationService
        {
            lock (_services)
            {
                ITeamFoundationService service;
                if (!_services.TryGetValue(typeof(T), out service))
                {
                    service = (ITeamFoundationService)Activator.CreateInstance(typeof(T), true);
                    service.ServiceStart(SystemRequestContext);
                    _services.Add(typeof(T), service);
                }
                return (T)service;
            }
        }

        /// <summary>
        /// Creates every ISubscriber of the plug-in assembly, internal ones included.
        /// </summary>
        public void LoadPlugins(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes().Where(p => typeof(ISubscriber).IsAssignableFrom(p) && !p.IsAbstract))
            {
                _subscribers.Add((ISubscriber)Activator.CreateInstance(type, true));
            }
        }

        public void PublishNotification(TeamFoundationRequestContext requestContext, object notificationEventArgs)
        {
            foreach (var subscriber in _subscribers.Where(p => p.SubscribedTypes().Contains(notificationEventArgs.GetType())))
            {
                int statusCode;
                string statusMessage;
                ExceptionPropertyCollection properties;
                subscriber.ProcessEvent(requestContext, NotificationType.Notification, notificationEventArgs, out statusCode, out statusMessage, out properties);
            }
        }

        public void Shutdown()
        {
            lock (_services)
            {
                foreach (var service in _services.Values)
                {
                    service.ServiceEnd(SystemRequestContext);
                }
                _services.Clear();
            }
        }
    }

    public class TeamFoundationRequestContext
    {
        internal TeamFoundationRequestContext(TeamFoundationServiceHost serviceHost, IdentityDescriptor userContext)
        {
            ServiceHost = serviceHost;
            UserContext = userContext;
        }

        public TeamFoundationServiceHost ServiceHost { get; private set; }

        public IdentityDescriptor UserContext { get; private set; }

        public T GetService<T>() where T : class, ITeamFoundationService
        {
            return ServiceHost.GetService<T>();
        }
    }

    public sealed class IdentityDescriptor
    {
        internal IdentityDescriptor(string identifier)
        {
            Identifier = identifier;
        }

        public string Identifier { get; private set; }
    }

    /// <summary>
    /// Values are kept per service host, so they outlive a service that is ended and started again.
    /// </summary>
    public class TeamFoundationRegistryService : ITeamFoundationService
    {
        public string GetValue(TeamFoundationRequestContext requestContext, string path)
        {
            string value;
            return requestContext.ServiceHost.Registry.TryGetValue(path, out value) ? value : null;
        }

        public void SetValue(TeamFoundationRequestContext requestContext, string path, string value)
        {
            requestContext.ServiceHost.Registry[path] = value;
        }

        void ITeamFoundationService.ServiceStart(TeamFoundationRequestContext systemRequestContext)
        {
        }

        void ITeamFoundationService.ServiceEnd(TeamFoundationRequestContext systemRequestContext)
        {
        }
    }

    /// <summary>
    /// The server's access point; nothing is ever sent there.
    /// </summary>
    public class TeamFoundationLocationService : ITeamFoundationService
    {
        private static readonly AccessMapping LocalAccessMapping = new AccessMapping("http://localhost:8080/tfs");

        /// <summary>
        /// Both mappings return the same fixed point in this stub, whereas the server returns its
        /// configured access mappings, which may differ.
        /// </summary>
        public AccessMapping ServerAccessMapping { get { return LocalAccessMapping; } }

        public AccessMapping PublicAccessMapping { get { return LocalAccessMapping; } }

        void ITeamFoundationService.ServiceStart(TeamFoundationRequestContext systemRequestContext)
        {
        }

        void ITeamFoundationService.ServiceEnd(TeamFoundationRequestContext systemRequestContext)
        {
        }
    }

    public sealed class AccessMapping
    {
        internal AccessMapping(string accessPoint)
        {
            AccessPoint = accessPoint;
        }

        public string AccessPoint { get; private set; }
    }

    /// <summary>
    /// The server's event log, written through System.Diagnostics.Trace.
    /// </summary>
    public static class TeamFoundationApplication
    {
        public static void Log(string message, int eventId, EventLogEntryType type)
        {
            Trace.WriteLine(string.Format("{0} {1}: {2}", type, eventId, message));
        }

        public static void LogException(string message, Exception exception)
        {
            Trace.TraceError("{0}: {1}", message, exception);
        }
    }
}

namespace Microsoft.TeamFoundation
{
    /// <summary>
    /// The server's trace, written through System.Diagnostics.Trace.
    /// </summary>
    public static class TeamFoundationTrace
    {
        public static void Info(string format, params object[] args)
        {
            Trace.TraceInformation(format, args);
        }

        public static void Verbose(string format, params object[] args)
        {
            Trace.WriteLine(string.Format(format, args), "Verbose");
        }

        public static void Error(string format, params object[] args)
        {
            Trace.TraceError(format, args);
        }

        public static void TraceException(Exception exception)
        {
            Trace.TraceError(exception.ToString());
        }
    }
}

namespace Microsoft.TeamFoundation.Common
{
    public class ExceptionPropertyCollection
    {
    }
}
