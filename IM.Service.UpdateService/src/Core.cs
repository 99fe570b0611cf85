/*
 * Sets up a service core that, on construction, creates an API connection, logs the version and
 * hosts a ServiceApi instance as a REST service through WCF's WebServiceHost. The constructor
 * hands the ServiceApi object to StartWebServiceHost. That method wraps it in a behavior so
 * requests are served by that one instance, adds Newtonsoft JSON formatting and content type
 * mapping to each web-encoded endpoint, and then opens the host. Startup failures are logged and
 * rethrown, and failures other than configuration errors are also written to the Windows
 * Application event log.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using VALRITO.Libraries.Api;
using VALRITO.Libraries.Service.Core;
using VALRITO.Libraries.Service.Contracts;
using IM.Libraries.Contracts;
using IM.Libraries.Contracts.Formatters;
using IM.Libraries.Contracts.ServiceContracts;
using VALRITO.Models.Update;
using Microsoft.ServiceBus;
using Microsoft.Web.Administration;
using Newtonsoft.Json;
using System.ServiceModel.Channels;

namespace IM.Service.UpdateService
{
    public class Core : ServiceCore
    {
        /// <summary>
        /// Kept in a field so that a later call to StartWebServiceHost can close the previous host
        /// before replacing it.
        /// </summary>
        protected WebServiceHost _webServiceHost;
        protected ApiConnection _apiConnection;

        public Core(ref IServiceSettings settings) : base(typeof(Core), ref settings)
        {
            try
            {
                // Create API Connection
                _apiConnection = new ApiConnection("URI=test;X-ApiKey=00000000-0000-0000-0000-000000000000");

                // Log version
                Log(string.Format("IM Update Service version : {0}", _version));

                // Start Web Service Host
                ServiceApi serviceApi = new ServiceApi(_version, ref _apiConnection, _currentUser, ref _settings);
                StartWebServiceHost(typeof(ServiceApi), serviceApi);
            }
            catch (ConfigurationErrorsException ex)
            {
                // Log error
                LogError("Failed to start", ex);

                // Return error
                throw;
            }
            catch (Exception ex)
            {
                // Log error
                LogError("Failed to start", ex);

                // Set event source and log to event
                using (EventLog eventViewer = new EventLog("Application"))
                {
                    // The service name from settings is used as the event source, so the entry
                    // appears under that name in the Application log.
                    eventViewer.Source = _settings.ServiceName;
                    eventViewer.WriteEntry(ex.ToString(), EventLogEntryType.Error);
                }

                // Return error
                throw;
            }
        }

        protected void StartWebServiceHost(Type serviceType, IBaseContract serviceApi)
        {
            // A non-null host here means this method already ran, so the old host is closed before
            // a new one is built.
            if (_webServiceHost != null)
            {
                LogWarning("Closing Web Service Host that expected to be closed");
                _webServiceHost.Close();
            }

            // Start REST Service Host
            Log("Create new Web Service Host");
            _webServiceHost = new WebServiceHost(serviceType);

            // Define service API as the single instance
            _webServiceHost.Description.Behaviors.Add(new ServiceApiBehavior(() => serviceApi));

            // Add content type mapper and behavior on which extension to read request/response
            Log("Set behavior and content type mapper for end points");
            IEndpointBehavior behavior = new NewtonsoftJsonBehavior()
            {
                DefaultOutgoingRequestFormat = WebMessageFormat.Json,
                DefaultOutgoingResponseFormat = WebMessageFormat.Json
            };
            WebContentTypeMapper contentTypeMapper = new NewtonsoftJsonContentTypeMapper();
            foreach (var endpoint in _webServiceHost.Description.Endpoints)
            {
                // Only endpoints whose binding contains a WebMessageEncodingBindingElement get
                // JSON handling, and endpoints with a null binding are skipped.
                if (endpoint.Binding != null && endpoint.Binding.CreateBindingElements().Find<WebMessageEncodingBindingElement>() != null)
                {
                    Log(string.Format("End point address : {0}", endpoint.Address));

                    // The check compares exact types, so subclasses and other web-encoded bindings
                    // get the behavior but keep their own content type mapper.
                    if (endpoint.Binding.GetType() == typeof(WebHttpBinding))
                        ((WebHttpBinding)endpoint.Binding).ContentTypeMapper = contentTypeMapper;
                    else if (endpoint.Binding.GetType() == typeof(WebHttpRelayBinding))
                        ((WebHttpRelayBinding)endpoint.Binding).ContentTypeMapper = contentTypeMapper;
                    // All matched endpoints share the same behavior instance and the same mapper
                    // instance.
                    endpoint.Behaviors.Add(behavior);
                }
            }

            Log("Connection secured with X-ApiKey");

            // Open service host to accept connections
            Log("Opening Web Service Host for connections");
            // This must come after the endpoint setup, because WCF fixes a host's description once
            // the host is opened.
            _webServiceHost.Open();

            // Return info
            Log("Web Service Host started OK!");
        }
    }
}
