/*
 * Builds the Service1 host by hand. It forces one service instance per call and attaches
 * HttpContextBehavior, which registers itself as a message inspector on every endpoint. Before
 * each operation runs, the inspector gives the thread an HttpContext if it lacks one.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web;
using System.Web.Hosting;

namespace WcfService1TestUploader
{
    // Does the host's part that IIS does and Mono's host does not: one Service1 per call, and an
    // HttpContext on the operation's thread so that HostingEnvironment.MapPath maps "~/".
    public class Service1HostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            ServiceHost host = new ServiceHost(typeof(Service1), baseAddresses);
            // ServiceHost puts a ServiceBehaviorAttribute in the description when it loads the
            // service type, so Find returns it here. PerCall gives each operation a fresh Service1
            // that shares no instance fields with other calls.
            host.Description.Behaviors.Find<ServiceBehaviorAttribute>().InstanceContextMode = InstanceContextMode.PerCall;
            host.Description.Behaviors.Add(new HttpContextBehavior());
            return host;
        }
    }

    public class HttpContextBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            if (HttpContext.Current == null)
            {
                // The request has an empty page and query, and its output goes to TextWriter.Null,
                // so it serves only to make a context exist.
                HttpContext.Current = new HttpContext(new SimpleWorkerRequest("", "", TextWriter.Null));
            }
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState) { }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // The same object is the inspector for every endpoint, so it keeps no
                    // per-request state; the null correlation state it returns is ignored by
                    // BeforeSendReply.
                    endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
                }
            }
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters) { }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase) { }
    }
}
