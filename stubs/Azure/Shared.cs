// Small working replacement for the Azure IoT shared SDK types (namespace Microsoft.Azure.Devices.Shared),
// which NuGet here doesn't serve: the twin types and the provisioning security providers, with the
// members that src/ calls.
using System;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Azure.Devices.Shared
{
    public enum TransportFallbackType
    {
        WebSocketOnly,
        TcpOnly
    }

    /// <summary>A set of twin properties, kept as a JSON object; Json.NET writes it as that object.</summary>
    [JsonConverter(typeof(TwinCollectionJsonConverter))]
    public class TwinCollection
    {
        internal JObject JObject { get; private set; }

        public TwinCollection()
        {
            JObject = new JObject();
        }

        public TwinCollection(string twinJson)
        {
            JObject = JObject.Parse(twinJson);
        }

        public string ToJson(Formatting formatting = Formatting.None)
        {
            return JObject.ToString(formatting);
        }

        internal class TwinCollectionJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(TwinCollection);
            }

            /// <summary>
            /// Reading is switched off here, so Json.NET cannot deserialize a TwinCollection, which
            /// the real SDK allows.
            /// </summary>
            public override bool CanRead
            {
                get { return false; }
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                ((TwinCollection)value).JObject.WriteTo(writer);
            }
        }
    }

    public class TwinProperties
    {
        public TwinCollection Desired { get; set; } = new TwinCollection();
        public TwinCollection Reported { get; set; } = new TwinCollection();
    }

    public class Twin
    {
        public string DeviceId { get; private set; }
        public TwinProperties Properties { get; private set; } = new TwinProperties();

        public Twin(string deviceId)
        {
            DeviceId = deviceId;
        }

        public string ToJson(Formatting formatting = Formatting.None)
        {
            JObject twin = new JObject(
                new JProperty("deviceId", DeviceId),
                new JProperty("properties", new JObject(
                    new JProperty("desired", Properties.Desired.JObject.DeepClone()),
                    new JProperty("reported", Properties.Reported.JObject.DeepClone()))));
            return twin.ToString(formatting);
        }
    }

    /// <summary>What a device proves itself with to the provisioning service.</summary>
    public abstract class SecurityProvider : IDisposable
    {
        public abstract string GetRegistrationID();

        /// <summary>
        /// This Dispose is empty and cannot be overridden, unlike the real provider's dispose
        /// pattern.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SecurityProviderSymmetricKey : SecurityProvider
    {
        private readonly string m_RegistrationId;
        private readonly string m_PrimaryKey;

        /// <summary>
        /// The secondary key is dropped, unlike the real provider, which keeps it and returns it
        /// from GetSecondaryKey.
        /// </summary>
        public SecurityProviderSymmetricKey(string registrationId, string primaryKey, string secondaryKey)
        {
            m_RegistrationId = registrationId;
            m_PrimaryKey = primaryKey;
        }

        public override string GetRegistrationID()
        {
            return m_RegistrationId;
        }

        public string GetPrimaryKey()
        {
            return m_PrimaryKey;
        }
    }

    public class SecurityProviderX509Certificate : SecurityProvider
    {
        private readonly X509Certificate2 m_Certificate;

        /// <summary>
        /// The chain is discarded, while the real provider keeps it for
        /// GetAuthenticationCertificateChain.
        /// </summary>
        public SecurityProviderX509Certificate(X509Certificate2 certificate, X509Certificate2Collection certificateChain)
        {
            m_Certificate = certificate;
        }

        public override string GetRegistrationID()
        {
            return m_Certificate.GetNameInfo(X509NameType.SimpleName, false);
        }

        public X509Certificate2 GetAuthenticationCertificate()
        {
            return m_Certificate;
        }
    }
}
