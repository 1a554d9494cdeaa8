/*
 * Runs ClassDeviceAccess against DeviceStub over a pseudo-terminal: a full connect, write,
 * read-back, save and disconnect cycle, and refusal of bad port names.
 */
using PriroVan;
using Stubs;
using Xunit;

namespace BrateTor.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test has its own ClassDeviceAccess.
        /// </summary>
        private readonly ClassDeviceAccess device = new ClassDeviceAccess();

        [Fact]
        public void ConnectWriteReadSaveAndDisconnect()
        {
            Assert.True(device.Connect(new DeviceStub().PortName));
            Assert.Equal(DevConnectionState.Connected, device.conState);

            deviceSettingsStr settings = device.ReadSettingsFromDevice();
            // This version comes from the flash.txt the stub loads when it is built.
            Assert.Equal("1.2 stub", settings.version);
            settings.pairingCode = 4321;
            settings.fs[3] = 1200;
            device.SendCommand(device.GetAllSettingsAsString(settings, false, true));

            deviceSettingsStr back = device.ReadSettingsFromDevice();
            Assert.Equal(4321u, back.pairingCode);
            // Comparing the whole text forms checks every field, including fs[3], not just
            // pairingCode.
            Assert.Equal(device.GetAllSettingsAsString(settings, true, true), device.GetAllSettingsAsString(back, true, true));
            Assert.Contains("ACK", device.SendCommand("{ParSave}"));

            Assert.True(device.Disconnect());
            Assert.Equal(DevConnectionState.NotConnected, device.conState);
        }

        [Fact]
        public void ConnectRefusesAnEmptyOrUnknownPort()
        {
            // Neither name may leave the state Connected.
            Assert.False(device.Connect(""));
            Assert.False(device.Connect("/dev/no-such-port"));
            Assert.Equal(DevConnectionState.NotConnected, device.conState);
        }
    }
}
