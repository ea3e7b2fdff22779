using System;
using Box.Desktop.DeviceId;
using Box.GlobalLibrary.DeviceId;
using CalvaVan.Reporter;
using CalvaVan.Reporter.DeviceId;
using Microsoft.Win32;
using Xunit;

namespace Libraries.Tests
{
    public class DeviceIdTests
    {
        private const string DeviceIdKey = @"SOFTWARE\Box\DeviceId";

        public DeviceIdTests()
        {
            MetricsIntake.PointMetricsAtServer();
        }

        /// <summary>
        /// As the upgrade service runs it: check as root, then report through the metrics service.
        /// </summary>
        private static DeviceIdChecker CheckDeviceId()
        {
            var checker = new DeviceIdChecker(new DeviceIdCheckerLoggerImpl(), true);
            checker.CheckDeviceId();
            checker.RecordDelayedMetrics(new DeviceIdCheckerMetricsImpl(new MetricsService(new CalvaVan.Wrappers.Implementation.CalvaVan(), Component.AutoUpgrade)));
            return checker;
        }

        private static string Read(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(DeviceIdKey))
            {
                return key?.GetValue(name) as string;
            }
        }

        [Fact]
        public void FirstCheckCreatesTheDeviceIdAndLaterChecksKeepIt()
        {
            // With false, a missing key does not throw; starting with no key makes the first check
            // take the new-device path.
            Registry.LocalMachine.DeleteSubKeyTree(DeviceIdKey, false);
            var installationId = Guid.NewGuid().ToString();
            MetricsIntake.SetSetting("InstallationId", installationId);

            CheckDeviceId();
            var deviceId = Read("DeviceId");
            // A second check on the same machine must leave the id alone; its hardware data is
            // compared with what the first check stored.
            var hardware = CheckDeviceId().BuildDeviceData();

            Assert.True(Guid.TryParse(deviceId, out _));
            Assert.Equal(deviceId, Read("DeviceId"));
            Assert.NotEmpty(hardware.ComputerSystemProductUUID);
            Assert.Equal(hardware, DeviceData.FromJsonString(Read("DeviceData")));
            // The record is found by the installation id set above, which is unique per run.
            var metric = MetricsIntake.WaitFor("gen204_json_record", installationId);
            Assert.Equal("DeviceIdNew", (string)metric[0]["event_type"]);
            Assert.Equal(deviceId, (string)metric[0]["installation_id"]);
        }

        [Fact]
        public void OtherHardwareGetsANewDeviceIdReportedAsChanged()
        {
            var oldId = Guid.NewGuid().ToString();
            using (var key = Registry.LocalMachine.CreateSubKey(DeviceIdKey))
            {
                key.SetValue("DeviceId", oldId);
                // A random product UUID cannot be this machine's, so the stored data does not
                // match the hardware.
                key.SetValue("DeviceData", new DeviceData { ComputerSystemProductUUID = Guid.NewGuid().ToString() }.SerializeToJson());
            }

            CheckDeviceId();

            Assert.NotEqual(oldId, Read("DeviceId"));
            var metric = MetricsIntake.WaitFor("gen204_json_record", oldId);
            Assert.Equal("DeviceIdChanged", (string)metric[0]["event_type"]);
        }
    }
}
