/*
 * Drives the Azure IoT provider controller through Host against in-process IoTHub objects and
 * checks what reaches the hub or comes back as OnMessage events. Each test makes its own hub and
 * device, so hub names never collide between tests. The tests cover each way of connecting (device
 * connection string, service string plus DeviceId, certificate, provisioning by key or
 * certificate), the MSG, BLOB and twin variables, direct methods, HTTP polling and shutdown, plus
 * a table of options that Connect must refuse. The event numbers the tests wait for are 1 for a
 * cloud-to-device message, 2 for a direct method and 3 for a desired-property patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AzureIoTStandIn;
using Microsoft.Azure.Devices.Client.Exceptions;
using ORiN2.ManagedCaoProvBase;
using Xunit;

namespace CaoProv.Microsoft.AzureIoT.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// Decodes a hub-side message body as UTF-8 so the tests can compare it with the string
        /// that was sent.
        /// </summary>
        private static string Text(global::Microsoft.Azure.Devices.Client.Message message)
        {
            return Encoding.UTF8.GetString(message.GetBytes());
        }

        [Fact]
        public void DeviceConnectionStringReceivesCloudToDeviceMessagesAsEvents()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option);
            using (Host host = new Host(option))
            {
                // The hub is looked up by the host name the connected client reports, so the
                // message goes to the same hub the device is attached to.
                IoTHub.Get(host.Controller.m_clsDeviceClientCtrl.ValueHostName).SendCloudToDeviceMessage(device.Id, Encoding.UTF8.GetBytes("hello"));
                CaoManagedProvMessageBase message = host.WaitForEvent(1);
                Assert.Equal("hello", message.Value);
                // The event time must be local time and no more than a minute old.
                Assert.Equal(DateTimeKind.Local, ((DateTime)message.DateTime).Kind);
                Assert.InRange((DateTime)message.DateTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
            }
        }

        [Fact]
        public void EventDisableDropsCloudToDeviceMessages()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option, ",@EventDisable=TRUE");
            // The host name is cut out of the option string: the first ';' part is
            // "ConnStr=HostName=hubX.azure-devices.net", and stripping the prefix leaves
            // "hubX.azure-devices.net". The message is queued before connecting, so with
            // EventDisable=TRUE even an already waiting message must raise no event.
            IoTHub.Get(option.Split(';')[0].Substring("ConnStr=HostName=".Length)).SendCloudToDeviceMessage(device.Id, new byte[] { 65 });
            using (Host host = new Host(option))
            {
                Assert.Empty(host.Events);
            }
        }

        [Fact]
        public void ServiceConnectionStringWithDeviceIdActsAsThatDevice()
        {
            IoTHub hub = Host.NewHub();
            IoTHubDevice device = hub.AddDevice("robot", null, null);
            // The part after "ConnStr=" uses ';' between its fields, while ",DeviceId=robot" is a
            // separate provider option that picks the device to act as.
            using (Host host = new Host("ConnStr=" + Host.ServiceConnStr(hub) + ",DeviceId=robot"))
            {
                host.Variable("m", "DataType=MSG").Value = "x";
                // Assert.Single fails unless exactly one message arrived, and returns that message
                // for decoding.
                Assert.Equal("x", Text(Assert.Single(device.DeviceToCloudMessages)));
                Assert.Equal("robot", host.Variable("@DEVICEID").Value);
            }
        }

        [Fact]
        public void CertificateConnectsARegisteredCertificateDevice()
        {
            IoTHub hub = Host.NewHub();
            IoTHubDevice device = hub.AddCertificateDevice("certdev");
            string pfx = Host.NewPfx("certdev", "secret");
            // With no ConnStr, the host, device, certificate file and passphrase are given as
            // separate options; the certificate's subject equals the device id.
            using (Host host = new Host("HostName=" + hub.HostName + ",DeviceId=certdev,Certificate=" + pfx + ",Passphrase=secret"))
            {
                host.Variable("m", "DataType=MSG").Value = "x";
                Assert.Single(device.DeviceToCloudMessages);
            }
        }

        [Fact]
        public void ProvisioningWithSymmetricKeyDeliversDesiredPatches()
        {
            // A fresh id each run means provisioning always registers a new device; the key is the
            // Base64 text of 16 random bytes.
            string deviceId = "dps" + Guid.NewGuid().ToString("N");
            string key = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            // ConnMode=1 makes the controller connect through the provisioning service instead of
            // a connection string.
            using (Host host = new Host("ConnMode=1,DeviceId=" + deviceId + ",IdScope=0ne0001,SAS=" + key))
            {
                IoTHub hub = IoTHub.Get(ProvisioningService.LinkedHubHostName);
                // Provisioning must have registered the device on the linked hub with the SAS
                // value as its primary key.
                Assert.Equal(key, hub.GetDevice(deviceId).PrimaryKey);
                hub.PatchDesired(deviceId, "{\"speed\":5}");
                // A desired patch becomes event 3 carrying the patch JSON, and the DESIRED
                // variable then reads back the same JSON.
                Assert.Equal("{\"speed\":5}", host.WaitForEvent(3).Value);
                Assert.Equal("{\"speed\":5}", host.Variable("d", "DataType=DESIRED").Value);
            }
        }

        [Fact]
        public void ProvisioningWithCertificateRegistersTheSubjectAsDevice()
        {
            string deviceId = "dpscert" + Guid.NewGuid().ToString("N");
            // A null passphrase exports the pfx without a password, so no Passphrase option is
            // passed.
            using (Host host = new Host("ConnMode=1,DeviceId=" + deviceId + ",IdScope=0ne0001,Certificate=" + Host.NewPfx(deviceId, null)))
            {
                Assert.True(IoTHub.Get(ProvisioningService.LinkedHubHostName).GetDevice(deviceId).IsCertificateDevice);
                Assert.Equal(deviceId, host.Variable("@DEVICEID").Value);
            }
        }

        [Fact]
        public void DirectMethodsArriveAsEventsAndAreAnsweredSuccess()
        {
            string option;
            // Method01 and Method02 name the direct methods the device will answer.
            IoTHubDevice device = Host.NewDevice(out option, ",Method01=Reboot,Method02=Stop");
            using (Host host = new Host(option))
            {
                // The call gets 200 and {"Result":"Success"} without any test code answering, and
                // the call also surfaces as event 2 with the method name as Description and the
                // payload as Value.
                var response = IoTHub.Get(host.Controller.m_clsDeviceClientCtrl.ValueHostName).InvokeMethod(device.Id, "Stop", "{\"now\":1}");
                Assert.Equal(200, response.Status);
                Assert.Equal("{\"Result\":\"Success\"}", Encoding.UTF8.GetString(response.Result));
                CaoManagedProvMessageBase message = host.WaitForEvent(2);
                Assert.Equal("Stop", message.Description);
                Assert.Equal("{\"now\":1}", message.Value);
            }
        }

        [Fact]
        public void MessageVariableSendsStringsLinesAndBytes()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option);
            using (Host host = new Host(option))
            {
                // The lowercase "msg" shows that DataType values are matched without regard to
                // case.
                CaoManagedProvVariableBase msg = host.Variable("msg", "DataType=msg");
                msg.Value = "text";
                // The expected text "a\r\nb" shows that the lines are joined with CRLF and the
                // leading empty string adds nothing.
                msg.Value = new[] { "", "a", "b" };
                msg.Value = new byte[] { 1, 2 };
                msg.Value = (byte)7;
                // An int is refused with ArgumentException before sending, which the final count
                // of four messages confirms.
                Assert.Throws<ArgumentException>(() => msg.Value = 3);
                Assert.Equal(new[] { "text", "a\r\nb" }, new[] { Text(device.DeviceToCloudMessages[0]), Text(device.DeviceToCloudMessages[1]) });
                Assert.Equal(new byte[] { 1, 2 }, device.DeviceToCloudMessages[2].GetBytes());
                Assert.Equal(new byte[] { 7 }, device.DeviceToCloudMessages[3].GetBytes());
                Assert.Equal(4, device.DeviceToCloudMessages.Count);
            }
        }

        [Fact]
        public void BlobVariableUploadsUnderTheFileOrBlobName()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option);
            string path = Path.Combine(Path.GetTempPath(), "upload.txt");
            File.WriteAllText(path, "data");
            using (Host host = new Host(option))
            {
                CaoManagedProvVariableBase blob = host.Variable("b", "DataType=BLOB");
                // A bare path uploads the file under its own name, "upload.txt".
                blob.Value = path;
                // A second element ending in "/" acts as a folder prefix, giving
                // "logs/upload.txt".
                blob.Value = new object[] { path, "logs/" };
                // Any other second element replaces the name, giving "renamed.txt".
                blob.Value = new[] { path, "renamed.txt" };
                // A non-string second element is refused, and nothing is uploaded for it.
                Assert.Throws<ArgumentException>(() => blob.Value = new object[] { path, 1 });
                Assert.Equal(new[] { "upload.txt", "logs/upload.txt", "renamed.txt" }, device.UploadedFiles.Keys);
                Assert.Equal("data", Encoding.UTF8.GetString(device.UploadedFiles["renamed.txt"]));
            }
        }

        [Fact]
        public void TwinVariablesReadAndReportedPatchesMerge()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option);
            using (Host host = new Host(option))
            {
                CaoManagedProvVariableBase reported = host.Variable("r", "DataType=REPORTED");
                reported.Value = "{\"a\":1,\"b\":{\"c\":2}}";
                // The second patch merges into the first: null removes "a", and the nested "b"
                // keeps c=2 and gains d=3, so reading returns {"b":{"c":2,"d":3}}.
                reported.Value = "{\"a\":null,\"b\":{\"d\":3}}";
                Assert.Equal("{\"b\":{\"c\":2,\"d\":3}}", reported.Value);
                CaoManagedProvVariableBase properties = host.Variable("p", "DataType=PROPERTIES");
                // PROPERTIES reads the whole twin: the device id, an empty desired section and the
                // merged reported section.
                Assert.Equal("{\"deviceId\":\"" + device.Id + "\",\"properties\":{\"desired\":{},\"reported\":{\"b\":{\"c\":2,\"d\":3}}}}", properties.Value);
                // REPORTED accepts only JSON text, and PROPERTIES can be read but not written.
                Assert.Throws<ArgumentException>(() => reported.Value = 5);
                Assert.Throws<NotImplementedException>(() => properties.Value = "{}");
            }
        }

        [Fact]
        public void OverHttpTwinReadFailsAndMessagesArriveByPolling()
        {
            string option;
            // Protocol=2 selects HTTP, which has no twin access and gets cloud-to-device messages
            // only by polling.
            IoTHubDevice device = Host.NewDevice(out option, ",Protocol=2");
            using (Host host = new Host(option))
            {
                IoTHub.Get(host.Controller.m_clsDeviceClientCtrl.ValueHostName).SendCloudToDeviceMessage(device.Id, Encoding.UTF8.GetBytes("polled"));
                // The ten-second wait in WaitForEvent covers the polling delay.
                Assert.Equal("polled", host.WaitForEvent(1).Value);
                // Assert.Throws needs the exact type, so the failed twin read must throw a plain
                // Exception.
                Assert.Throws<Exception>(() => host.Variable("d", "DataType=DESIRED").Value);
            }
        }

        [Fact]
        public void DisconnectStopsReceivingAndClosesTheClient()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option, ",Method01=Reboot");
            // The host is disposed by hand instead of in a using block so that its state can still
            // be checked afterwards.
            Host host = new Host(option);
            host.Dispose();
            // Disconnecting must clear the device client reference.
            Assert.Null(host.Controller.m_clsDeviceClientCtrl);
            IoTHub hub = IoTHub.Get(option.Split(';')[0].Substring("ConnStr=HostName=".Length));
            // Once the client is closed, the hub finds no handler for the method and answers 404.
            Assert.Equal(404, Assert.Throws<IoTHubException>(() => hub.InvokeMethod(device.Id, "Reboot", "")).Status);
            hub.SendCloudToDeviceMessage(device.Id, new byte[] { 1 });
            // The wait gives a still-running receiver time to pick up the message; no event may
            // appear.
            System.Threading.Thread.Sleep(1500);
            Assert.Empty(host.Events);
        }

        /// <summary>Runs posted work on the thread pool and keeps what an async void method lets escape.</summary>
        private sealed class FaultRecordingContext : System.Threading.SynchronizationContext
        {
            /// <summary>
            /// Callbacks run on pool threads at the same time, so every write to this list is made
            /// under a lock on it.
            /// </summary>
            public readonly List<Exception> Faults = new List<Exception>();

            public override void Post(System.Threading.SendOrPostCallback callback, object state)
            {
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Making itself current on the pool thread sends continuations of the callback
                    // back through Post, so their faults are recorded as well.
                    SetSynchronizationContext(this);
                    try { callback(state); }
                    catch (Exception ex) { lock (Faults) Faults.Add(ex); }
                });
            }
        }

        [Fact]
        public void DisposeWhileReceivingEndsTheLoopWithoutAnEscapingFault()
        {
            string option;
            // EventDisable keeps the receive loop from raising events, so only its shutdown is
            // under test.
            Host.NewDevice(out option, ",@EventDisable=TRUE");
            using (Host host = new Host(option))
            {
                CAzureIoTHubDeviceClientCtrl client = host.Controller.m_clsDeviceClientCtrl;
                var context = new FaultRecordingContext();
                // ReceiveStart runs while the recording context is current, so the continuations
                // of its receive loop are posted there; the finally resets the context so that
                // later code is not affected.
                System.Threading.SynchronizationContext.SetSynchronizationContext(context);
                try { client.ReceiveStart(); }
                finally { System.Threading.SynchronizationContext.SetSynchronizationContext(null); }
                client.Dispose();
                // Polls at most 100 × 50 ms = 5 s for the loop to stop, then waits 200 ms more so
                // that posted callbacks finish before Faults is checked.
                for (int i = 0; i < 100 && client.FlagReceiveing; i++) System.Threading.Thread.Sleep(50);
                System.Threading.Thread.Sleep(200);
                Assert.Empty(context.Faults);
                Assert.False(client.FlagReceiveing);
            }
        }

        /// <summary>
        /// Each row is an option string with the exact exception type that Connect must throw. One
        /// device is made per enumeration so that its host, id and key can be altered.
        /// </summary>
        public static IEnumerable<object[]> RefusedOptions()
        {
            string option;
            IoTHubDevice device = Host.NewDevice(out option);
            string host = option.Split(';')[0].Substring("ConnStr=HostName=".Length);
            yield return new object[] { option + ",Protocol=6", typeof(ArgumentException) };
            yield return new object[] { option + ",ConnMode=2", typeof(ArgumentException) };
            // Provisioning is refused here because no DeviceId is given.
            yield return new object[] { "ConnMode=1,IdScope=0ne0001,SAS=a2V5", typeof(ArgumentException) };
            // A method name containing a space is refused, and so are methods over HTTP in the
            // next row.
            yield return new object[] { option + ",Method01=Re boot", typeof(ArgumentException) };
            yield return new object[] { option + ",Method01=Reboot,Protocol=2", typeof(ArgumentException) };
            // A host and device with neither key nor certificate, or with a certificate path that
            // does not exist, are refused.
            yield return new object[] { "HostName=" + host + ",DeviceId=" + device.Id, typeof(ArgumentException) };
            yield return new object[] { "HostName=" + host + ",DeviceId=" + device.Id + ",Certificate=/no/such.pfx", typeof(ArgumentException) };
            // A connection string with a key but with neither DeviceId nor a policy name is
            // refused.
            yield return new object[] { "ConnStr=HostName=" + host + ";SharedAccessKey=a2V5", typeof(ArgumentException) };
            // A flag that is not a boolean literal fails to parse and throws FormatException.
            yield return new object[] { option + ",@EventDisable=yes", typeof(FormatException) };
            // Swapping in a host name no hub was made for is refused as an argument, while a wrong
            // device id or a wrong key is refused by the hub as unauthorized.
            yield return new object[] { option.Replace(host, "example.com"), typeof(ArgumentException) };
            yield return new object[] { option.Replace(device.Id, "nobody"), typeof(UnauthorizedException) };
            yield return new object[] { option.Replace(device.PrimaryKey, "d3Jvbmc="), typeof(UnauthorizedException) };
        }

        [Theory]
        [MemberData(nameof(RefusedOptions))]
        public void ConnectRefusesAndLeavesNothingRunning(string option, Type error)
        {
            // The controller is created directly instead of through Host, so a throwing Connect
            // leaves nothing to dispose. Both controls must stay null after any refusal.
            var controller = (CaoManagedProvController)CaoManagedProvControllerBase.CreateInstance(Host.ProgId);
            Assert.IsType(error, Record.Exception(() => controller.Connect("AzureIoT", option)));
            Assert.Null(controller.m_clsDeviceClientCtrl);
            Assert.Null(controller.m_clsDeviceRegistCtrl);
        }
    }
}
