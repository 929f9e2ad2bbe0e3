// Small working replacement for the Azure IoT device SDK (namespaces Microsoft.Azure.Devices.Client
// and Microsoft.Azure.Devices.Client.Exceptions), which NuGet here doesn't serve. Only the members
// that src/ calls, written from those callers; it talks to the in-process hub stand-in
// (AzureIoTStandIn.IoTHub) instead of a server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using AzureIoTStandIn;
using Microsoft.Azure.Devices.Client.Exceptions;
using Microsoft.Azure.Devices.Shared;

namespace Microsoft.Azure.Devices.Client
{
    public enum TransportType
    {
        Amqp,
        Http1,
        Amqp_WebSocket_Only,
        Amqp_Tcp_Only,
        Mqtt,
        Mqtt_WebSocket_Only
    }

    public interface IAuthenticationMethod
    {
    }

    public class DeviceAuthenticationWithRegistrySymmetricKey : IAuthenticationMethod
    {
        public string DeviceId { get; private set; }
        public string Key { get; private set; }

        public DeviceAuthenticationWithRegistrySymmetricKey(string deviceId, string key)
        {
            DeviceId = deviceId;
            Key = key;
        }
    }

    public class DeviceAuthenticationWithX509Certificate : IAuthenticationMethod
    {
        public string DeviceId { get; private set; }
        public X509Certificate2 Certificate { get; private set; }

        public DeviceAuthenticationWithX509Certificate(string deviceId, X509Certificate2 certificate)
        {
            DeviceId = deviceId;
            Certificate = certificate;
        }
    }

    public delegate Task<MethodResponse> MethodCallback(MethodRequest methodRequest, object userContext);

    public delegate Task DesiredPropertyUpdateCallback(TwinCollection desiredProperties, object userContext);

    public class Message : IDisposable
    {
        private readonly byte[] m_Body;

        public Message(byte[] byteArray)
        {
            m_Body = byteArray ?? new byte[0];
        }

        public string ContentType { get; set; }
        public string ContentEncoding { get; set; }
        public DateTime EnqueuedTimeUtc { get; internal set; }

        /// <summary>
        /// Returns a fresh copy on every call, unlike the SDK, whose Message lets its body be read
        /// only once and throws InvalidOperationException on a second read.
        /// </summary>
        public byte[] GetBytes()
        {
            return (byte[])m_Body.Clone();
        }

        /// <summary>The body is a byte array, so there is nothing to release.</summary>
        public void Dispose()
        {
        }
    }

    public class MethodRequest
    {
        public string Name { get; private set; }
        public byte[] Data { get; private set; }

        public MethodRequest(string name, byte[] data)
        {
            Name = name;
            Data = data;
        }
    }

    public class MethodResponse
    {
        public byte[] Result { get; private set; }
        public int Status { get; private set; }

        public MethodResponse(byte[] result, int status)
        {
            Result = result;
            Status = status;
        }
    }

    /// <summary>
    /// A device's connection to its hub. The hub admits the device at the first operation; over
    /// Http1, twin, direct-method and desired-property calls are not supported.
    /// </summary>
    public class DeviceClient : IDisposable
    {
        private readonly IoTHub m_Hub;
        private readonly string m_DeviceId;
        private readonly string m_Key;
        private readonly string m_PolicyName;
        private readonly X509Certificate2 m_Certificate;
        private readonly TransportType m_Transport;
        private IoTHubDevice m_Device;
        private bool m_Disposed;

        /// <summary>
        /// This stub never reads the value and it starts at 0, while the SDK applies it to each
        /// operation and defaults to four minutes.
        /// </summary>
        public uint OperationTimeoutInMilliseconds { get; set; }

        private DeviceClient(string hostName, string deviceId, string key, string policyName, X509Certificate2 certificate, TransportType transport)
        {
            if (string.IsNullOrWhiteSpace(hostName))
            {
                throw new ArgumentException("The connection string is missing the property: HostName");
            }
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                throw new ArgumentException("The connection string is missing the property: DeviceId");
            }
            if (certificate == null && string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("The connection string is missing the property: SharedAccessKey");
            }
            m_Hub = IoTHub.Get(hostName);
            m_DeviceId = deviceId;
            m_Key = key;
            m_PolicyName = policyName;
            m_Certificate = certificate;
            m_Transport = transport;
        }

        public static DeviceClient CreateFromConnectionString(string connectionString, TransportType transportType)
        {
            return CreateFromConnectionString(connectionString, null, transportType);
        }

        public static DeviceClient CreateFromConnectionString(string connectionString, string deviceId, TransportType transportType)
        {
            Dictionary<string, string> parts = IoTHub.ParseConnectionString(connectionString);
            string hostName, connectionDeviceId, key, policyName;
            parts.TryGetValue("HostName", out hostName);
            parts.TryGetValue("SharedAccessKey", out key);
            parts.TryGetValue("SharedAccessKeyName", out policyName);
            if (parts.TryGetValue("DeviceId", out connectionDeviceId))
            {
                deviceId = connectionDeviceId;
            }
            return new DeviceClient(hostName, deviceId, key, policyName, null, transportType);
        }

        public static DeviceClient Create(string hostname, IAuthenticationMethod authenticationMethod, TransportType transportType)
        {
            var symmetricKey = authenticationMethod as DeviceAuthenticationWithRegistrySymmetricKey;
            if (symmetricKey != null)
            {
                return new DeviceClient(hostname, symmetricKey.DeviceId, symmetricKey.Key, null, null, transportType);
            }
            var x509 = (DeviceAuthenticationWithX509Certificate)authenticationMethod;
            if (x509.Certificate == null)
            {
                throw new ArgumentException("A certificate is required.");
            }
            return new DeviceClient(hostname, x509.DeviceId, null, null, x509.Certificate, transportType);
        }

        /// <summary>Checks that the client is usable and admitted by the hub; answers the device's record.</summary>
        private IoTHubDevice Open(bool notOverHttp = false)
        {
            if (m_Disposed)
            {
                throw new ObjectDisposedException(nameof(DeviceClient));
            }
            if (notOverHttp && m_Transport == TransportType.Http1)
            {
                throw new NotSupportedException("This operation is not supported over the Http1 transport.");
            }
            if (m_Device == null)
            {
                try
                {
                    m_Device = m_Hub.Authenticate(m_DeviceId, m_Key, m_PolicyName, m_Certificate);
                }
                catch (IoTHubException ex)
                {
                    throw new UnauthorizedException(ex.Message);
                }
            }
            return m_Device;
        }

        public Task SendEventAsync(Message message)
        {
            IoTHubDevice device = Open();
            message.EnqueuedTimeUtc = DateTime.UtcNow;
            lock (device.DeviceToCloudMessages)
            {
                device.DeviceToCloudMessages.Add(message);
            }
            return Task.CompletedTask;
        }

        /// <summary>Over Http1 answers at once, null when the queue is empty; otherwise waits as the default receive timeout.</summary>
        public Task<Message> ReceiveAsync()
        {
            return ReceiveAsync(m_Transport == TransportType.Http1 ? TimeSpan.Zero : TimeSpan.FromMinutes(1));
        }

        public Task<Message> ReceiveAsync(TimeSpan timeout)
        {
            return Open().DequeueAsync(timeout);
        }

        /// <summary>
        /// Only checks that the client is open: the message already left the queue when it was
        /// received, whereas the SDK tells the hub at this point to remove the message.
        /// </summary>
        public Task CompleteAsync(Message message)
        {
            Open();
            return Task.CompletedTask;
        }

        public Task SetMethodHandlerAsync(string methodName, MethodCallback methodHandler, object userContext)
        {
            IoTHubDevice device = Open(true);
            lock (device.MethodHandlers)
            {
                device.MethodHandlers[methodName] = Tuple.Create(methodHandler, userContext);
            }
            return Task.CompletedTask;
        }

        public Task SetDesiredPropertyUpdateCallbackAsync(DesiredPropertyUpdateCallback callback, object userContext)
        {
            Open(true).DesiredCallback = Tuple.Create(callback, userContext);
            return Task.CompletedTask;
        }

        public Task<Twin> GetTwinAsync()
        {
            IoTHubDevice device = Open(true);
            Twin twin = new Twin(device.Id);
            lock (device.Desired)
            {
                twin.Properties.Desired = new TwinCollection(device.Desired.ToString());
            }
            lock (device.Reported)
            {
                twin.Properties.Reported = new TwinCollection(device.Reported.ToString());
            }
            return Task.FromResult(twin);
        }

        public Task UpdateReportedPropertiesAsync(TwinCollection reportedProperties)
        {
            IoTHubDevice device = Open(true);
            lock (device.Reported)
            {
                IoTHub.Merge(device.Reported, reportedProperties.JObject);
            }
            return Task.CompletedTask;
        }

        public async Task UploadToBlobAsync(string blobName, Stream source)
        {
            IoTHubDevice device = Open();
            if (string.IsNullOrWhiteSpace(blobName))
            {
                throw new ArgumentException("A blob name is required.", nameof(blobName));
            }
            using (MemoryStream buffer = new MemoryStream())
            {
                await source.CopyToAsync(buffer);
                lock (device.UploadedFiles)
                {
                    device.UploadedFiles[blobName] = buffer.ToArray();
                }
            }
        }

        /// <summary>Ends the connection: the hub forgets this client's handlers and callback.</summary>
        public Task CloseAsync()
        {
            IoTHubDevice device = m_Device;
            m_Device = null;
            if (device != null)
            {
                lock (device.MethodHandlers)
                {
                    device.MethodHandlers.Clear();
                }
                device.DesiredCallback = null;
            }
            return Task.CompletedTask;
        }

        public void Dispose()
        {
            CloseAsync();
            m_Disposed = true;
        }
    }
}

namespace Microsoft.Azure.Devices.Client.Exceptions
{
    /// <summary>The hub refused the device's credentials.</summary>
    public class UnauthorizedException : Exception
    {
        public UnauthorizedException(string message) : base(message)
        {
        }
    }
}
