/*
 * Runs JJBLE through search, matching, opening the extension service, writing and disposal against
 * simulated devices in the shared SimulatedDevice.InRange list. Each test first resets that list
 * through InRange, so no test sees devices left by another. Opened does the order the write tests
 * need: Matching by the device's Id, then GetGattServices, both asserted to succeed. A device's
 * reply to a write comes from the function passed to Robot, and a null reply means silence.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Xunit;
using static BLECom.JJBLE;

namespace BLECom.Tests
{
    /// <summary>
    /// Drives JJBLE as a calling program would, against simulated devices in range (stubs/).
    /// The devices in range are shared, so the tests stay in this one class and run one at a time.
    /// </summary>
    public class JJBLETests
    {
        /// <summary>
        /// The extension service and its two characteristics; Robot puts both characteristics under
        /// this service.
        /// </summary>
        static readonly Guid Service = new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        static readonly Guid Notify = new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66");
        static readonly Guid WriteCharacteristic = new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");

        /// <summary>A robot with the extension service; a written frame is A5 5A cmd …</summary>
        static SimulatedDevice Robot(ulong address, string name, Func<byte[], byte[]> answer) =>
            new SimulatedDevice(address, name, new Dictionary<Guid, Guid[]> { [Service] = new[] { Notify, WriteCharacteristic } }, answer);

        /// <summary>
        /// Replaces every device in range with the given ones and returns the first, so at least
        /// one device must be passed.
        /// </summary>
        static SimulatedDevice InRange(params SimulatedDevice[] devices)
        {
            SimulatedDevice.InRange.Clear();
            SimulatedDevice.InRange.AddRange(devices);
            return devices[0];
        }

        static async Task<JJBLE> Opened(Func<byte[], byte[]> answer)
        {
            var robot = InRange(Robot(0xA1, "Robot", answer));
            var ble = new JJBLE();
            Assert.Equal(BLEConnectionResult.Success, await ble.Matching(robot.Id));
            Assert.Equal(BLEConnectionResult.Success, await ble.GetGattServices());
            return ble;
        }

        [Fact]
        public async Task SearchListsNamedDevicesAndEndsByItself()
        {
            // The middle device has an empty name, and the test expects it left out of the results
            // while the other two keep their order.
            InRange(Robot(0xA1, "Robot A", null), Robot(0xA2, "", null), Robot(0xA3, "Robot B", null));
            var ble = new JJBLE();
            var found = new List<BLEDevices>();

            ble.StartSearchDevice();
            // Right after StartSearchDevice, GetDevices is expected to return true because the
            // search is still running.
            Assert.True(ble.GetDevices(ref found));
            // At most 100 waits of 100 ms, about ten seconds, before the test checks that the
            // search has ended by itself.
            for (var waited = 0; ble.GetDevices(ref found) && waited < 100; waited++)
                await Task.Delay(100);

            Assert.False(ble.GetDevices(ref found));
            Assert.Equal(new[] { "Robot A", "Robot B" }, found.ConvertAll(d => d.DevicesName));
            // InRange[2] is the third device, "Robot B", which ends up second in found once the
            // unnamed device is skipped.
            Assert.Equal(SimulatedDevice.InRange[2].Id, found[1].DevicesId);
        }

        [Fact]
        public async Task MatchingConnectsTheDeviceWithThatId()
        {
            var robot = InRange(Robot(0x0011223344A1, "Robot", null), Robot(0xA2, "Other", null));
            var ble = new JJBLE();

            Assert.Equal(BLEConnectionResult.Success, await ble.Matching(robot.Id));
            Assert.Equal(0x0011223344A1UL, ble.GetCurDevice().BluetoothAddress);
            // This device is built but never added to InRange, so no device in range has its Id.
            Assert.Equal(BLEConnectionResult.DeviceNotFound, await ble.Matching(Robot(0xB1, "Out of range", null).Id));
        }

        [Fact]
        public async Task GetGattServicesOpensTheExtensionServiceOnly()
        {
            // A random service UUID means the extension service is absent, even though the
            // characteristic UUIDs are the same.
            var plain = InRange(new SimulatedDevice(0xA1, "Plain", new Dictionary<Guid, Guid[]> { [Guid.NewGuid()] = new[] { Notify, WriteCharacteristic } }, null));
            var ble = new JJBLE();
            Assert.Equal(BLEConnectionResult.Failure, await ble.GetGattServices());
            await ble.Matching(plain.Id);
            Assert.Equal(BLEConnectionResult.Failure, await ble.GetGattServices());
            Assert.False(ble.Status());

            ble = await Opened(null);
            Assert.True(ble.Status());

            // The with expression copies the robot with AcceptsNotify false, so turning
            // notifications on returns ProtocolError.
            var refusing = InRange(Robot(0xA2, "Refusing", null) with { AcceptsNotify = false });
            ble = new JJBLE();
            await ble.Matching(refusing.Id);
            Assert.Equal(BLEConnectionResult.Failure, await ble.GetGattServices());

            var leaving = InRange(Robot(0xA3, "Leaving", null));
            ble = new JJBLE();
            await ble.Matching(leaving.Id);
            // Emptying the range after Matching makes turning notifications on return Unreachable.
            SimulatedDevice.InRange.Clear();
            Assert.Equal(BLEConnectionResult.Failure, await ble.GetGattServices());
        }

        [Fact]
        public async Task WriteSucceedsOnlyOnTheMatchingAck()
        {
            var notOpen = new JJBLE();
            Assert.Equal(BLESendAndRecvResult.Failure, await notOpen.Write(new byte[] { 0xA5, 0x5A, 0x10 }, 0x10));

            var ble = await Opened(written => new byte[] { 0xA5, 0x5A, 0xC1, 0xAA, written[2] });
            Assert.Equal(BLESendAndRecvResult.Success, await ble.Write(new byte[] { 0xA5, 0x5A, 0x10, 0x01 }, 0x10));

            // The ack carries 0xEE where the previous case had 0xAA, and the test expects that
            // alone to make Write fail.
            ble = await Opened(written => new byte[] { 0xA5, 0x5A, 0xC1, 0xEE, written[2] });
            Assert.Equal(BLESendAndRecvResult.Failure, await ble.Write(new byte[] { 0xA5, 0x5A, 0x10, 0x01 }, 0x10));
        }

        [Fact]
        public async Task WriteFailsWhenTheDeviceStaysSilent()
        {
            var ble = await Opened(written => null);
            Assert.Equal(BLESendAndRecvResult.Failure, await ble.Write(new byte[] { 0xA5, 0x5A, 0x10 }, 0x10));
        }

        [Fact]
        public async Task VersionQueryFillsVersionInfo()
        {
            var version = new byte[] { 0xA5, 0x5A, 0xC5, 2, 7, 1 };
            var ble = await Opened(written => version);

            Assert.Equal(BLESendAndRecvResult.Success, await ble.Write(new byte[] { 0xA5, 0x5A, 0xC5 }, 0xC5));
            // The slice compares only the first version.Length bytes, so VersionInfo may be longer
            // than the reply.
            Assert.Equal(version, ble.VersionInfo[..version.Length]);
        }

        [Fact]
        public async Task WriteNoAnswerHandsTheFrameToTheDevice()
        {
            byte[] received = null;
            var ble = await Opened(written => { received = written; return null; });
            var frame = new byte[] { 0xA5, 0x5A, 0x20, 0x03 };

            // The answer returns null, so no notification is raised; the test only checks that the
            // device got the same bytes.
            await ble.WriteNoAnswer(frame);
            Assert.Equal(frame, received);
        }

        [Fact]
        public async Task DisposeReleasesTheDevice()
        {
            var ble = await Opened(null);
            var device = ble.GetCurDevice();

            ble.Dispose();
            Assert.False(ble.Status());
            // The device object is taken before Dispose; the stub's Dispose sets its status to
            // Disconnected.
            Assert.Equal(BluetoothConnectionStatus.Disconnected, device.ConnectionStatus);
        }
    }
}
