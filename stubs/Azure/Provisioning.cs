// Small working replacement for the Azure IoT provisioning device SDK (namespaces
// Microsoft.Azure.Devices.Provisioning.Client and .Transport), which NuGet here doesn't serve. Only
// the members that src/ calls; it registers through the in-process provisioning stand-in
// (AzureIoTStandIn.ProvisioningService).
using System.Threading.Tasks;
using AzureIoTStandIn;
using Microsoft.Azure.Devices.Provisioning.Client.Transport;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Provisioning.Client
{
    public enum ProvisioningRegistrationStatusType
    {
        Assigned,
        Failed
    }

    public class DeviceRegistrationResult
    {
        public string DeviceId { get; private set; }
        public string AssignedHub { get; private set; }
        public ProvisioningRegistrationStatusType Status { get; private set; }

        public DeviceRegistrationResult(string deviceId, string assignedHub, ProvisioningRegistrationStatusType status)
        {
            DeviceId = deviceId;
            AssignedHub = assignedHub;
            Status = status;
        }
    }

    public class ProvisioningDeviceClient
    {
        private readonly string m_IdScope;
        private readonly SecurityProvider m_Security;

        private ProvisioningDeviceClient(string idScope, SecurityProvider securityProvider)
        {
            m_IdScope = idScope;
            m_Security = securityProvider;
        }

        /// <summary>
        /// Both the endpoint and the transport are ignored, whereas the real SDK client uses them
        /// to reach the global provisioning endpoint over the chosen protocol.
        /// </summary>
        public static ProvisioningDeviceClient Create(string globalDeviceEndpoint, string idScope, SecurityProvider securityProvider, ProvisioningTransportHandler transport)
        {
            return new ProvisioningDeviceClient(idScope, securityProvider);
        }

        /// <summary>
        /// Unlike the real SDK, no network call is made: the task completes at once, and a null hub
        /// gives Failed rather than an exception.
        /// </summary>
        public Task<DeviceRegistrationResult> RegisterAsync()
        {
            var symmetricKey = m_Security as SecurityProviderSymmetricKey;
            var x509 = m_Security as SecurityProviderX509Certificate;
            string deviceId;
            string assignedHub = ProvisioningService.Register(m_IdScope, m_Security.GetRegistrationID(),
                symmetricKey != null ? symmetricKey.GetPrimaryKey() : null,
                x509 != null ? x509.GetAuthenticationCertificate() : null, out deviceId);
            return Task.FromResult(new DeviceRegistrationResult(deviceId, assignedHub,
                assignedHub != null ? ProvisioningRegistrationStatusType.Assigned : ProvisioningRegistrationStatusType.Failed));
        }
    }
}

namespace Microsoft.Azure.Devices.Provisioning.Client.Transport
{
    /// <summary>The protocol the provisioning client talks; the in-process stand-in needs none.</summary>
    public abstract class ProvisioningTransportHandler
    {
    }

    public class ProvisioningTransportHandlerAmqp : ProvisioningTransportHandler
    {
        /// <summary>
        /// The fallback type is ignored; the real handler uses it to choose TCP or WebSockets.
        /// </summary>
        public ProvisioningTransportHandlerAmqp(TransportFallbackType transportFallback)
        {
        }
    }

    public class ProvisioningTransportHandlerHttp : ProvisioningTransportHandler
    {
    }

    public class ProvisioningTransportHandlerMqtt : ProvisioningTransportHandler
    {
        /// <summary>
        /// The fallback type is ignored; the real handler uses it to choose TCP or WebSockets.
        /// </summary>
        public ProvisioningTransportHandlerMqtt(TransportFallbackType transportFallback)
        {
        }
    }
}
