// Stand-in for the Cimetrix host (CIMControlFramework): notification services. A request posted by the host is
// handed to the handler registered for its component and service, and the Response that the handler posts comes back.
using System;
using System.Collections.Generic;
using Cimetrix.Library;
using Cimetrix.Value;

namespace Cimetrix.CimControlFramework.Notifications
{
    public enum ResponseCode
    {
        Succeeded,
        Failed,
        Unhandled,
    }

    public class Request
    {
        public Request(string component, string service, Dictionary<string, CxValue> parameters)
        {
            Component = component;
            Service = service;
            Parameters = parameters;
        }

        public string Component { get; }
        public string Service { get; }
        public Dictionary<string, CxValue> Parameters { get; }
    }

    public class Response
    {
        public Response(Request request, ResponseCode code, string message, Dictionary<string, string> context = null)
        {
            Request = request;
            Code = code;
            Message = message;
            Context = context ?? new Dictionary<string, string>();
        }

        public Request Request { get; }
        public ResponseCode Code { get; }
        public string Message { get; }
        public Dictionary<string, string> Context { get; }
    }

    public class RequestPostedEventArgs : EventArgs
    {
        public RequestPostedEventArgs(Request request) { Request = request; }

        public Request Request { get; }
    }

    /// <summary>
    /// A service of a component; it registers itself, and raises RequestPosted with itself as the sender.
    /// </summary>
    public class Service
    {
        public Service(string name, string componentName, string parameters, string description)
        {
            Name = name;
            ServiceLocator<INotificationClientService, NotificationClientService>.Service.RegisterService(componentName, name, parameters, description,
                (sender, e) => RequestPosted?.Invoke(this, e));
        }

        public string Name { get; }

        public event EventHandler<RequestPostedEventArgs> RequestPosted;
    }

    public interface INotificationClientService
    {
        void RegisterService(string component, string name, string parameters, string description, EventHandler<RequestPostedEventArgs> handler);
        void PostResponse(Response response);
        Response PostRequest(string component, string service, Dictionary<string, CxValue> parameters);
    }

    public class NotificationClientService : INotificationClientService
    {
        private readonly Dictionary<string, EventHandler<RequestPostedEventArgs>> mHandlers = new Dictionary<string, EventHandler<RequestPostedEventArgs>>();
        private readonly Dictionary<Request, Response> mResponses = new Dictionary<Request, Response>();

        public void RegisterService(string component, string name, string parameters, string description, EventHandler<RequestPostedEventArgs> handler)
        {
            lock (mHandlers)
                mHandlers[component + "." + name] = handler;
        }

        public void PostResponse(Response response)
        {
            if (response == null)
                return;
            lock (mResponses)
                mResponses[response.Request] = response;
        }

        /// <summary>
        /// Hands the request to its handler and returns the Response that it posted, or null when it posted none.
        /// </summary>
        public Response PostRequest(string component, string service, Dictionary<string, CxValue> parameters)
        {
            EventHandler<RequestPostedEventArgs> handler;
            lock (mHandlers)
                if (!mHandlers.TryGetValue(component + "." + service, out handler))
                    return null;
            Request request = new Request(component, service, parameters);
            try
            {
                handler(this, new RequestPostedEventArgs(request));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"EXCEPTION {component}.{service}: {ex.Message}");
            }
            lock (mResponses)
            {
                mResponses.Remove(request, out Response response);
                return response;
            }
        }
    }
}
