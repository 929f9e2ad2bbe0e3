/*
 * Plays the host's part: registers the provider, creates it by ProgId, connects with an option
 * string and records OnMessage events for the tests to await. A static constructor performs the
 * registration once before any Host is made, and StartTests calls InvokeRegasm to undo and redo
 * it. The static helpers build uniquely named hubs, devices with a matching option string, and
 * self-signed pfx files.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using AzureIoTStandIn;
using CaoProv.Microsoft.AzureIoT;
using ORiN2.ManagedCaoProvBase;
using Xunit;

// The tests share the ProgId registration and the hub stand-in, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaoProv.Microsoft.AzureIoT.Tests
{
    /// <summary>Does the host's part: registers as regasm does, creates by ProgId, connects, collects OnMessage events.</summary>
    internal sealed class Host : IDisposable
    {
        public const string ProgId = "CaoProv.Microsoft.AzureIoT";
        public readonly CaoManagedProvController Controller;
        public readonly List<CaoManagedProvMessageBase> Events = new List<CaoManagedProvMessageBase>();

        static Host()
        {
            // Runs the registration methods once, before the first use of Host, so that
            // CreateInstance can resolve the ProgId.
            InvokeRegasm(typeof(ComRegisterFunctionAttribute));
        }

        /// <summary>
        /// Calls every static method of the controller type that carries the given attribute,
        /// passing that type as regasm does; the same routine serves both registration and
        /// unregistration.
        /// </summary>
        public static void InvokeRegasm(Type attribute)
        {
            Type type = typeof(CaoManagedProvController);
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (method.IsDefined(attribute))
                {
                    method.Invoke(null, new object[] { type });
                }
            }
        }

        public Host(string option)
        {
            Controller = (CaoManagedProvController)CaoManagedProvControllerBase.CreateInstance(ProgId);
            // The handler is attached before Connect so that no event raised during connection is
            // missed, and it locks because events arrive on other threads.
            Controller.OnMessage += message => { lock (Events) Events.Add(message); };
            Controller.Connect("AzureIoT", option);
        }

        public CaoManagedProvVariableBase Variable(string name, string option = "")
        {
            return Controller.AddVariable(name, option);
        }

        /// <summary>Waits up to ten seconds for an event with the number.</summary>
        public CaoManagedProvMessageBase WaitForEvent(int number)
        {
            // 200 tries × 50 ms give the ten seconds; the lock is held only while searching, so
            // the handler can add events between tries.
            for (int i = 0; i < 200; i++)
            {
                lock (Events)
                {
                    CaoManagedProvMessageBase found = Events.Find(e => e.Number == number);
                    if (found != null) return found;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException("no event " + number);
        }

        public void Dispose()
        {
            Controller.Disconnect();
            Controller.Dispose();
        }

        public static IoTHub NewHub()
        {
            // A GUID in the host name gives each call its own hub, and IoTHub.Get with that same
            // name reaches that hub again later.
            return IoTHub.Get("hub" + Guid.NewGuid().ToString("N") + ".azure-devices.net");
        }

        public static string ServiceConnStr(IoTHub hub)
        {
            // The owner policy name and key make a service connection string, which connects the
            // registry side instead of a device.
            return "HostName=" + hub.HostName + ";SharedAccessKeyName=" + IoTHub.OwnerPolicyName + ";SharedAccessKey=" + IoTHub.OwnerKey;
        }

        /// <summary>A new device on a new hub, and the option string that connects it.</summary>
        public static IoTHubDevice NewDevice(out string option, string extra = "")
        {
            IoTHub hub = NewHub();
            IoTHubDevice device = hub.AddDevice("dev" + Guid.NewGuid().ToString("N"), null, null);
            // Example: "ConnStr=HostName=hubX.azure-devices.net;DeviceId=devY;SharedAccessKey=K"
            // followed by extra, whose leading comma adds further options. Tests recover the host
            // from the first ';' part.
            option = "ConnStr=HostName=" + hub.HostName + ";DeviceId=" + device.Id + ";SharedAccessKey=" + device.PrimaryKey + extra;
            return device;
        }

        /// <summary>A self-signed certificate whose subject is the common name, written as a .pfx file.</summary>
        public static string NewPfx(string commonName, string passphrase)
        {
            using (RSA key = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=" + commonName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // The validity runs from one day back to one day ahead, so the certificate is
                // already valid when it is used.
                using (X509Certificate2 cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
                {
                    // The file is named after the common name in the temp folder, so a reused name
                    // overwrites the earlier file.
                    string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), commonName + ".pfx");
                    System.IO.File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, passphrase));
                    return path;
                }
            }
        }
    }
}
