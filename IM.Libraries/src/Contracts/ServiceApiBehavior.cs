/*
 * Each time the host applies dispatch behaviours, this class sets itself as the instance provider
 * on every endpoint of the host. From then on, each call's service object comes from the delegate
 * given to the constructor, not from WCF constructing the service type. It adds no binding
 * parameters and checks nothing in Validate.
 */
namespace IM.Libraries.Contracts
{
    using ServiceContracts;
    using System;
    using System.Collections.ObjectModel;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using System.ServiceModel.Description;
    using System.ServiceModel.Dispatcher;

    /// <summary>
    /// Makes the one service API instance that the factory gives serve every call.
    /// </summary>
    public class ServiceApiBehavior : IServiceBehavior, IInstanceProvider
    {
        /// <summary>
        /// Called on every GetInstance. Whether calls share one object depends only on what the
        /// delegate returns.
        /// </summary>
        private readonly Func<IBaseContract> _serviceApi;

        public ServiceApiBehavior(Func<IBaseContract> serviceApi)
        {
            _serviceApi = serviceApi;
        }

        #region IServiceBehavior

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher channelDispatcher in serviceHostBase.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                {
                    // Without this, the dispatcher's default provider would build the service type
                    // itself, which requires a parameterless constructor.
                    endpointDispatcher.DispatchRuntime.InstanceProvider = this;
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        #endregion

        #region IInstanceProvider

        public object GetInstance(InstanceContext instanceContext)
        {
            return _serviceApi();
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            return _serviceApi();
        }

        /// <summary>
        /// Nothing is disposed or released here, so the returned object outlives the call.
        /// </summary>
        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
        }

        #endregion
    }
}
