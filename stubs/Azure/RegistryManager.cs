// Small working replacement for the Azure IoT service SDK's registry (namespace Microsoft.Azure.Devices),
// which NuGet here doesn't serve. Only the members that the provider's registry client calls; it
// works on the in-process hub stand-in (AzureIoTStandIn.IoTHub), whose errors it passes on.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using AzureIoTStandIn;

namespace Microsoft.Azure.Devices
{
    public class SymmetricKey
    {
        /// <summary>
        /// This setter takes any string, while the real SDK rejects a key that is not base64 of an
        /// allowed length.
        /// </summary>
        public string PrimaryKey { get; set; }
        public string SecondaryKey { get; set; }
    }

    public class AuthenticationMechanism
    {
        public SymmetricKey SymmetricKey { get; set; } = new SymmetricKey();
    }

    public class Device
    {
        public string Id { get; private set; }
        public AuthenticationMechanism Authentication { get; set; } = new AuthenticationMechanism();

        public Device(string id)
        {
            Id = id;
        }

        internal static Device From(IoTHubDevice device)
        {
            Device result = new Device(device.Id);
            result.Authentication.SymmetricKey.PrimaryKey = device.PrimaryKey;
            result.Authentication.SymmetricKey.SecondaryKey = device.SecondaryKey;
            return result;
        }
    }

    /// <summary>The hub's device registry, reached with a service connection string.</summary>
    public class RegistryManager : IDisposable
    {
        private readonly IoTHub m_Hub;
        private readonly string m_PolicyName;
        private readonly string m_Key;

        private RegistryManager(IoTHub hub, string policyName, string key)
        {
            m_Hub = hub;
            m_PolicyName = policyName;
            m_Key = key;
        }

        public static RegistryManager CreateFromConnectionString(string connectionString)
        {
            Dictionary<string, string> parts = IoTHub.ParseConnectionString(connectionString);
            foreach (string name in new[] { "HostName", "SharedAccessKeyName", "SharedAccessKey" })
            {
                if (!parts.ContainsKey(name) || string.IsNullOrWhiteSpace(parts[name]))
                {
                    throw new ArgumentException("The connection string is missing the property: " + name);
                }
            }
            return new RegistryManager(IoTHub.Get(parts["HostName"]), parts["SharedAccessKeyName"], parts["SharedAccessKey"]);
        }

        /// <summary>Checks the policy with the hub; every call does the same.</summary>
        public Task OpenAsync()
        {
            m_Hub.CheckPolicy(m_PolicyName, m_Key);
            return Task.CompletedTask;
        }

        public Task<Device> AddDeviceAsync(Device device)
        {
            OpenAsync();
            SymmetricKey keys = device.Authentication.SymmetricKey;
            return Task.FromResult(Device.From(m_Hub.AddDevice(device.Id, keys.PrimaryKey, keys.SecondaryKey)));
        }

        /// <summary>The device, or null when it isn't registered.</summary>
        public Task<Device> GetDeviceAsync(string deviceId)
        {
            OpenAsync();
            IoTHubDevice device = m_Hub.GetDevice(deviceId);
            return Task.FromResult(device != null ? Device.From(device) : null);
        }

        public Task<Device> UpdateDeviceAsync(Device device)
        {
            OpenAsync();
            SymmetricKey keys = device.Authentication.SymmetricKey;
            return Task.FromResult(Device.From(m_Hub.UpdateDeviceKeys(device.Id, keys.PrimaryKey, keys.SecondaryKey)));
        }

        public Task RemoveDeviceAsync(string deviceId)
        {
            OpenAsync();
            m_Hub.RemoveDevice(deviceId);
            return Task.CompletedTask;
        }

        public Task<IEnumerable<Device>> GetDevicesAsync(int maxCount)
        {
            OpenAsync();
            List<Device> devices = new List<Device>();
            foreach (IoTHubDevice device in m_Hub.GetDevices())
            {
                if (devices.Count < maxCount)
                {
                    devices.Add(Device.From(device));
                }
            }
            return Task.FromResult<IEnumerable<Device>>(devices);
        }

        /// <summary>
        /// This does nothing, whereas the real method closes the service connection.
        /// </summary>
        public Task CloseAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// This is empty, while the real Dispose releases the underlying client.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
