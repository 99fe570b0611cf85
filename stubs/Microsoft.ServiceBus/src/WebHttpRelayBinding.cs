// Stand-in for Microsoft.ServiceBus (Azure Service Bus relay), which no registry serves.
// Only the relay binding type that Core compares endpoint bindings against, with its
// content type mapper; no relay is ever reached through it.
namespace Microsoft.ServiceBus
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// A web binding for endpoints that would listen through the Service Bus relay.
    /// </summary>
    public class WebHttpRelayBinding : WebHttpBinding
    {
    }
}
