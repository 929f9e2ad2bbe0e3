/*
 * Checks that the registration routines add and remove the ProgId, that a service connection lists
 * exactly the @ system variables, and that the version variables come from the settings and cannot
 * be written.
 */
using System;
using System.Runtime.InteropServices;
using AzureIoTStandIn;
using ORiN2.ManagedCaoProvBase;
using Xunit;

namespace CaoProv.Microsoft.AzureIoT.Tests
{
    public class StartTests
    {
        [Fact]
        public void RegisterAndUnregisterAddAndRemoveTheProgId()
        {
            // Creating and disposing a Host makes sure the static registration has run before it
            // is undone.
            new Host(Host.ServiceConnStr(Host.NewHub()).Insert(0, "ConnStr=")).Dispose();

            // While unregistered, creating by ProgId must throw COMException; the finally
            // re-registers so that later tests can still create the controller.
            Host.InvokeRegasm(typeof(ComUnregisterFunctionAttribute));
            try
            {
                Assert.Throws<COMException>(() => CaoManagedProvControllerBase.CreateInstance(Host.ProgId));
            }
            finally
            {
                Host.InvokeRegasm(typeof(ComRegisterFunctionAttribute));
            }
            Assert.IsType<CaoManagedProvController>(CaoManagedProvControllerBase.CreateInstance(Host.ProgId));
        }

        [Fact]
        public void VariableNamesAreTheSystemVariables()
        {
            using (Host host = new Host("ConnStr=" + Host.ServiceConnStr(Host.NewHub())))
            {
                // The names must come back in exactly this order.
                Assert.Equal(new[] { "@SDK_VERSION", "@API_VERSION", "@DEVICEID", "@PRIMARY_KEY", "@SECONDARY_KEY", "@DEVICE_CONSTRING" },
                    (string[])host.Controller.get_VariableNames(""));
            }
        }

        [Fact]
        public void VersionsComeFromTheSettingsAndSystemVariablesAreReadOnly()
        {
            using (Host host = new Host("ConnStr=" + Host.ServiceConnStr(Host.NewHub())))
            {
                // The lowercase name still resolves, which shows that system variable names are
                // matched without regard to case.
                CaoManagedProvVariableBase sdk = host.Variable("@sdk_version");
                Assert.Equal(Properties.Settings.Default.SDKVersion, sdk.Value);
                Assert.Equal(Properties.Settings.Default.APIVersion, host.Variable("@API_VERSION").Value);
                // Writing a version throws NotImplementedException, and so does adding an @ name
                // that is not one of the system variables.
                Assert.Throws<NotImplementedException>(() => sdk.Value = "2.0");
                Assert.Throws<NotImplementedException>(() => host.Variable("@UNKNOWN"));
            }
        }
    }
}
