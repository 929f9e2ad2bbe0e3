// Plain in-process stand-in for the Azure IoT Hub and Device Provisioning Service servers, which
// can't be had here. The SDK replacements in stubs/Azure talk to it in the same process. Each host
// name is a hub of its own, made on first use, with one shared access policy: OwnerPolicyName with
// OwnerKey. Its cloud side (SendCloudToDeviceMessage, InvokeMethod, PatchDesired and the device
// records) is for callers that play the cloud, such as tests.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Devices.Client;
using Microsoft.Azure.Devices.Shared;
using Newtonsoft.Json.Linq;

namespace AzureIoTStandIn
{
    /// <summary>An error the hub answers with; Status is its HTTP status.</summary>
    public class IoTHubException : Exception
    {
        public int Status { get; private set; }

        public IoTHubException(int status, string message) : base(message)
        {
            Status = status;
        }
    }

    /// <summary>A device identity and what the hub holds for it.</summary>
    public class IoTHubDevice
    {
        private readonly Queue<Message> m_CloudToDevice = new Queue<Message>();
        private readonly SemaphoreSlim m_CloudToDeviceCount = new SemaphoreSlim(0);

        public string Id { get; private set; }
        public string PrimaryKey { get; internal set; }
        public string SecondaryKey { get; internal set; }
        public bool IsCertificateDevice { get; private set; }
        public List<Message> DeviceToCloudMessages { get; } = new List<Message>();
        public Dictionary<string, byte[]> UploadedFiles { get; } = new Dictionary<string, byte[]>();
        public JObject Desired { get; } = new JObject();
        public JObject Reported { get; } = new JObject();
        internal Dictionary<string, Tuple<MethodCallback, object>> MethodHandlers { get; } = new Dictionary<string, Tuple<MethodCallback, object>>();
        internal Tuple<DesiredPropertyUpdateCallback, object> DesiredCallback { get; set; }

        internal IoTHubDevice(string id, string primaryKey, string secondaryKey, bool isCertificateDevice)
        {
            Id = id;
            PrimaryKey = primaryKey;
            SecondaryKey = secondaryKey;
            IsCertificateDevice = isCertificateDevice;
        }

        internal void Enqueue(Message message)
        {
            lock (m_CloudToDevice)
            {
                m_CloudToDevice.Enqueue(message);
            }
            m_CloudToDeviceCount.Release();
        }

        /// <summary>A network round trip's time: a receive never answers on the caller's thread.</summary>
        private static readonly TimeSpan RoundTrip = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// The next cloud-to-device message, waiting up to the timeout; null when none came. It
        /// completes on the thread pool after a round trip, whatever the caller's context.
        /// </summary>
        internal async Task<Message> DequeueAsync(TimeSpan timeout)
        {
            await Task.Delay(RoundTrip).ConfigureAwait(false);
            if (!await m_CloudToDeviceCount.WaitAsync(timeout).ConfigureAwait(false))
            {
                return null;
            }
            lock (m_CloudToDevice)
            {
                return m_CloudToDevice.Dequeue();
            }
        }
    }

    /// <summary>An IoT hub: its device registry and, per device, its messages, twin, handlers and files.</summary>
    public class IoTHub
    {
        public const string OwnerPolicyName = "iothubowner";
        public const string OwnerKey = "U3RhbmRJbkh1Yk93bmVyS2V5Rm9yTG9jYWxVc2U=";

        private static readonly Dictionary<string, IoTHub> s_hubs = new Dictionary<string, IoTHub>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, IoTHubDevice> m_devices = new Dictionary<string, IoTHubDevice>();

        public string HostName { get; private set; }

        private IoTHub(string hostName)
        {
            HostName = hostName;
        }

        /// <summary>The hub at the host name.</summary>
        public static IoTHub Get(string hostName)
        {
            lock (s_hubs)
            {
                IoTHub hub;
                if (!s_hubs.TryGetValue(hostName, out hub))
                {
                    hub = new IoTHub(hostName);
                    s_hubs.Add(hostName, hub);
                }
                return hub;
            }
        }

        /// <summary>Splits a connection string into its Key=Value parts; a key given twice is an ArgumentException.</summary>
        internal static Dictionary<string, string> ParseConnectionString(string connectionString)
        {
            var parts = new Dictionary<string, string>();
            foreach (string part in (connectionString ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int index = part.IndexOf('=');
                if (index <= 0)
                {
                    throw new ArgumentException("Malformed connection string part: " + part);
                }
                parts.Add(part.Substring(0, index).Trim(), part.Substring(index + 1).Trim());
            }
            return parts;
        }

        internal static string NewKey()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        #region registry
        /// <summary>Adds a device with symmetric keys; blank keys are made by the hub.</summary>
        public IoTHubDevice AddDevice(string deviceId, string primaryKey, string secondaryKey)
        {
            return Add(new IoTHubDevice(deviceId, Key(primaryKey), Key(secondaryKey), false));
        }

        /// <summary>Adds a device that authenticates with an X.509 certificate.</summary>
        public IoTHubDevice AddCertificateDevice(string deviceId)
        {
            return Add(new IoTHubDevice(deviceId, "", "", true));
        }

        private IoTHubDevice Add(IoTHubDevice device)
        {
            if (string.IsNullOrWhiteSpace(device.Id))
            {
                throw new IoTHubException(400, "A device id is required.");
            }
            lock (m_devices)
            {
                if (m_devices.ContainsKey(device.Id))
                {
                    throw new IoTHubException(409, "A device with ID '" + device.Id + "' is already registered.");
                }
                m_devices.Add(device.Id, device);
            }
            return device;
        }

        private static string Key(string key)
        {
            return string.IsNullOrEmpty(key) ? NewKey() : key;
        }

        /// <summary>The device, or null when it isn't registered.</summary>
        public IoTHubDevice GetDevice(string deviceId)
        {
            lock (m_devices)
            {
                IoTHubDevice device;
                return deviceId != null && m_devices.TryGetValue(deviceId, out device) ? device : null;
            }
        }

        /// <summary>The device, or a 404 when it isn't registered.</summary>
        public IoTHubDevice FindDevice(string deviceId)
        {
            IoTHubDevice device = GetDevice(deviceId);
            if (device == null)
            {
                throw new IoTHubException(404, "Device '" + deviceId + "' is not registered.");
            }
            return device;
        }

        /// <summary>Sets a symmetric-key device's keys; blank keys are made by the hub.</summary>
        public IoTHubDevice UpdateDeviceKeys(string deviceId, string primaryKey, string secondaryKey)
        {
            IoTHubDevice device = FindDevice(deviceId);
            device.PrimaryKey = Key(primaryKey);
            device.SecondaryKey = Key(secondaryKey);
            return device;
        }

        public void RemoveDevice(string deviceId)
        {
            lock (m_devices)
            {
                if (deviceId == null || !m_devices.Remove(deviceId))
                {
                    throw new IoTHubException(404, "Device '" + deviceId + "' is not registered.");
                }
            }
        }

        public IoTHubDevice[] GetDevices()
        {
            lock (m_devices)
            {
                return new List<IoTHubDevice>(m_devices.Values).ToArray();
            }
        }

        /// <summary>Checks a shared access policy's name and key; 401 when either is wrong.</summary>
        public void CheckPolicy(string policyName, string key)
        {
            if (policyName != OwnerPolicyName || key != OwnerKey)
            {
                throw new IoTHubException(401, "The shared access policy or its key is not valid.");
            }
        }

        /// <summary>
        /// Admits a device: by one of its keys, by a policy's key (any registered device), or, for a
        /// certificate device, by its certificate (no chain is checked). 401 otherwise.
        /// </summary>
        public IoTHubDevice Authenticate(string deviceId, string key, string policyName, X509Certificate2 certificate)
        {
            IoTHubDevice device = GetDevice(deviceId);
            if (!string.IsNullOrEmpty(policyName))
            {
                CheckPolicy(policyName, key);
            }
            else if (device != null && (certificate != null ? !device.IsCertificateDevice
                : device.IsCertificateDevice || (key != device.PrimaryKey && key != device.SecondaryKey)))
            {
                device = null;
            }
            if (device == null)
            {
                throw new IoTHubException(401, "Device '" + deviceId + "' is not authorized on " + HostName + ".");
            }
            return device;
        }
        #endregion

        #region cloud side
        public void SendCloudToDeviceMessage(string deviceId, byte[] body)
        {
            Message message = new Message(body);
            message.EnqueuedTimeUtc = DateTime.UtcNow;
            FindDevice(deviceId).Enqueue(message);
        }

        /// <summary>Invokes a direct method; answers the device's response. 404 when the device doesn't listen for it.</summary>
        public MethodResponse InvokeMethod(string deviceId, string methodName, string payload)
        {
            IoTHubDevice device = FindDevice(deviceId);
            Tuple<MethodCallback, object> handler;
            lock (device.MethodHandlers)
            {
                if (!device.MethodHandlers.TryGetValue(methodName, out handler))
                {
                    throw new IoTHubException(404, "Device '" + deviceId + "' does not listen for method '" + methodName + "'.");
                }
            }
            byte[] data = System.Text.Encoding.UTF8.GetBytes(payload ?? "");
            return handler.Item1(new MethodRequest(methodName, data), handler.Item2).Result;
        }

        /// <summary>Merges the patch into the desired properties and hands it to the device's callback.</summary>
        public void PatchDesired(string deviceId, string patchJson)
        {
            IoTHubDevice device = FindDevice(deviceId);
            lock (device.Desired)
            {
                Merge(device.Desired, JObject.Parse(patchJson));
            }
            Tuple<DesiredPropertyUpdateCallback, object> callback = device.DesiredCallback;
            if (callback != null)
            {
                callback.Item1(new TwinCollection(patchJson), callback.Item2).Wait();
            }
        }
        #endregion

        /// <summary>Twin patch semantics: null removes a property, objects merge, anything else replaces.</summary>
        internal static void Merge(JObject target, JObject patch)
        {
            foreach (JProperty property in patch.Properties())
            {
                if (property.Value.Type == JTokenType.Null)
                {
                    target.Remove(property.Name);
                }
                else if (property.Value is JObject patchObject && target[property.Name] is JObject targetObject)
                {
                    Merge(targetObject, patchObject);
                }
                else
                {
                    target[property.Name] = property.Value.DeepClone();
                }
            }
        }
    }

    /// <summary>
    /// The Device Provisioning Service: every ID scope is linked to the hub at LinkedHubHostName. It
    /// registers a device there with its symmetric key, or a certificate device named by the
    /// certificate's subject, and answers the hub's host name; null when the attestation fails.
    /// </summary>
    public static class ProvisioningService
    {
        public const string LinkedHubHostName = "standin-hub.azure-devices.net";

        public static string Register(string idScope, string registrationId, string symmetricKey, X509Certificate2 certificate, out string deviceId)
        {
            if (string.IsNullOrWhiteSpace(idScope))
            {
                throw new ArgumentException("The ID scope is required.", nameof(idScope));
            }
            IoTHub hub = IoTHub.Get(LinkedHubHostName);
            deviceId = certificate != null ? certificate.GetNameInfo(X509NameType.SimpleName, false) : registrationId;
            lock (hub)
            {
                IoTHubDevice device = hub.GetDevice(deviceId);
                if (certificate != null)
                {
                    device = device ?? hub.AddCertificateDevice(deviceId);
                    return device.IsCertificateDevice ? hub.HostName : null;
                }
                if (string.IsNullOrEmpty(symmetricKey))
                {
                    return null;
                }
                device = device ?? hub.AddDevice(deviceId, symmetricKey, null);
                return !device.IsCertificateDevice && (device.PrimaryKey == symmetricKey || device.SecondaryKey == symmetricKey) ? hub.HostName : null;
            }
        }
    }
}
