/*
 * Connects with the hub owner's service connection string and drives the registry commands through
 * Execute. The @ variables then describe the device the last command touched, and the device
 * connection string they expose is used to connect as that device. Other tests check which
 * commands, data and connections Execute or Connect refuse, and with what status.
 */
using System;
using AzureIoTStandIn;
using Microsoft.Azure.Devices.Client.Exceptions;
using ORiN2.ManagedCaoProvBase;
using Xunit;

namespace CaoProv.Microsoft.AzureIoT.Tests
{
    public class RegistryTests
    {
        [Fact]
        public void RegistryCommandsManageDevicesAndSetTheDeviceVariables()
        {
            IoTHub hub = Host.NewHub();
            string constring;
            using (Host host = new Host("ConnStr=" + Host.ServiceConnStr(hub)))
            {
                host.Controller.Execute("CreateDevice", "one");
                // The command names match regardless of case. The array form gives the id, primary
                // key and secondary key, and the @ variables now describe "two".
                host.Controller.Execute("createdevice", new object[] { "two", "a2V5MQ==", "a2V5Mg==" });
                Assert.Equal("two", host.Variable("@DEVICEID").Value);
                Assert.Equal("a2V5Mg==", host.Variable("@SECONDARY_KEY").Value);
                Assert.Equal(new[] { "one", "two" }, (string[])host.Controller.Execute("GetDeviceList", null));

                // Editing "one" with a new primary key switches the @ variables to "one" with that
                // key.
                host.Controller.Execute("EDITDEVICE", new[] { "one", "bmV3" });
                Assert.Equal("bmV3", host.Variable("@PRIMARY_KEY").Value);
                // The string is kept so that a device connection can be made after the registry
                // host has been disposed.
                constring = (string)host.Variable("@DEVICE_CONSTRING").Value;
                Assert.Equal("HostName=" + hub.HostName + ";DeviceId=one;SharedAccessKey=bmV3", constring);

                host.Controller.Execute("DeleteDevice", "two");
                Assert.Null(hub.GetDevice("two"));
            }
            using (Host device = new Host("ConnStr=" + constring))
            {
                Assert.Equal("one", device.Variable("@DEVICEID").Value);
            }
        }

        [Fact]
        public void ExecuteRefusesBadCommandsDataAndConnections()
        {
            IoTHub hub = Host.NewHub();
            using (Host host = new Host("ConnStr=" + Host.ServiceConnStr(hub)))
            {
                // The unknown command, null data, a non-string key and an id without a key all
                // throw ArgumentException, while deleting a device that does not exist returns the
                // hub's 404.
                Assert.Throws<ArgumentException>(() => host.Controller.Execute("Reboot", null));
                Assert.Throws<ArgumentException>(() => host.Controller.Execute("CreateDevice", null));
                Assert.Throws<ArgumentException>(() => host.Controller.Execute("EditDevice", new object[] { "one", 2 }));
                Assert.Throws<ArgumentException>(() => host.Controller.Execute("EditDevice", "nobody"));
                Assert.Equal(404, Assert.Throws<IoTHubException>(() => host.Controller.Execute("DeleteDevice", "nobody")).Status);
            }
            string option;
            Host.NewDevice(out option);
            using (Host device = new Host(option))
            {
                // A device connection has no registry, so registry commands are not implemented
                // there.
                Assert.Throws<NotImplementedException>(() => device.Controller.Execute("GetDeviceList", null));
            }
        }

        [Fact]
        public void RegistryConnectRefusesAWrongPolicyKey()
        {
            var controller = (CaoManagedProvController)CaoManagedProvControllerBase.CreateInstance(Host.ProgId);
            // Only the policy key is replaced, so the hub answers 401 and the registry control
            // must stay null.
            string option = "ConnStr=" + Host.ServiceConnStr(Host.NewHub()).Replace(IoTHub.OwnerKey, "d3Jvbmc=");
            Assert.Equal(401, Assert.Throws<IoTHubException>(() => controller.Connect("AzureIoT", option)).Status);
            Assert.Null(controller.m_clsDeviceRegistCtrl);
        }
    }
}
