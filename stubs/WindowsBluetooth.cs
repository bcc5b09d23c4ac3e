// Stand-in for the Windows Bluetooth LE API (a Windows host) and the robot's BLE radio behind it, which do
// not exist on Linux. It holds only the types and members that src/csharp/JJBLE.cs uses. The devices in
// range are simulated: a caller (the tests, the example) puts a SimulatedDevice in SimulatedDevice.InRange,
// and the device answers a write with what its Answer function returns; the firmware is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<T> AsTask<T>(this Task<T> operation) => operation;
        /// <summary>
        /// The token only stops this wait and leaves the operation running, unlike Windows, where
        /// AsTask with a token also cancels the operation.
        /// </summary>
        public static Task<T> AsTask<T>(this Task<T> operation, CancellationToken cancellationToken) => operation.WaitAsync(cancellationToken);
    }
}

namespace Windows.Security.Cryptography
{
    /// <summary>The bytes of a characteristic's value are handed on as a copy of a byte array.</summary>
    public static class CryptographicBuffer
    {
        public static byte[] CreateFromByteArray(byte[] value) => (byte[])value.Clone();
        public static void CopyToByteArray(byte[] buffer, out byte[] value) => value = (byte[])buffer.Clone();
    }
}

namespace Windows.Devices.Bluetooth
{
    public enum BluetoothConnectionStatus { Disconnected, Connected }
    public enum BluetoothAddressType { Public }
    /// <summary>Every simulated device is a BLE device.</summary>
    public sealed class BluetoothDeviceId { public bool IsLowEnergyDevice => true; }

    /// <summary>
    /// A simulated BLE device: its address, its name, its GATT services (service UUID to its characteristics'
    /// UUIDs) and its answer to a write (the bytes it notifies back, or null for none).
    /// </summary>
    public sealed record SimulatedDevice(ulong Address, string Name, Dictionary<Guid, Guid[]> Services, Func<byte[], byte[]> Answer)
    {
        public static readonly List<SimulatedDevice> InRange = new List<SimulatedDevice>();
        /// <summary>False for a device that refuses to turn its notifications on.</summary>
        public bool AcceptsNotify { get; init; } = true;
        /// <summary>Windows' form: BluetoothLE#BluetoothLE, this host's adapter address, '-', the device's address.</summary>
        public string Id => "BluetoothLE#BluetoothLE00:1a:7d:da:71:13-" + string.Join(":", BitConverter.GetBytes(Address).Take(6).Reverse().Select(b => b.ToString("x2")));
    }

    /// <summary>A connection to a device in range; each FromIdAsync or FromBluetoothAddressAsync makes a new one.</summary>
    public sealed class BluetoothLEDevice : IDisposable
    {
        internal readonly SimulatedDevice Device;
        internal readonly List<GattCharacteristic> Notifying = new List<GattCharacteristic>();

        BluetoothLEDevice(SimulatedDevice device) { Device = device; }

        static Task<BluetoothLEDevice> Find(Func<SimulatedDevice, bool> match)
        {
            var device = SimulatedDevice.InRange.FirstOrDefault(match);
            return Task.FromResult(device == null ? null : new BluetoothLEDevice(device));
        }

        public static Task<BluetoothLEDevice> FromIdAsync(string deviceId) => Find(d => d.Id == deviceId);
        public static Task<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress) => Find(d => d.Address == bluetoothAddress);

        public string DeviceId => Device.Id;
        public string Name => Device.Name;
        public ulong BluetoothAddress => Device.Address;
        public BluetoothAddressType BluetoothAddressType => BluetoothAddressType.Public;
        public DeviceInformation DeviceInformation => new DeviceInformation(Device);
        public DeviceAccessInformation DeviceAccessInformation => new DeviceAccessInformation();
        public BluetoothDeviceId BluetoothDeviceId => new BluetoothDeviceId();
        /// <summary>Connected once the GATT services have been asked for, until Dispose.</summary>
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }

        public Task<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
        {
            ConnectionStatus = BluetoothConnectionStatus.Connected;
            var services = Device.Services.Where(s => s.Key == serviceUuid).Select(s => new GattDeviceService(this, s.Value));
            return Task.FromResult(new GattDeviceServicesResult(services.ToList()));
        }

        public void Dispose() => ConnectionStatus = BluetoothConnectionStatus.Disconnected;
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattProtectionLevel { Plain }
    public enum GattClientCharacteristicConfigurationDescriptorValue { Notify }
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError }

    public sealed record GattDeviceServicesResult(IReadOnlyList<GattDeviceService> Services);
    public sealed record GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> Characteristics);
    public sealed record GattValueChangedEventArgs(byte[] CharacteristicValue);

    public sealed class GattDeviceService : IDisposable
    {
        readonly BluetoothLEDevice device;
        readonly Guid[] characteristics;

        internal GattDeviceService(BluetoothLEDevice device, Guid[] characteristics)
        {
            this.device = device;
            this.characteristics = characteristics;
        }

        public Task<GattCharacteristicsResult> GetCharacteristicsAsync() =>
            Task.FromResult(new GattCharacteristicsResult(characteristics.Select(uuid => new GattCharacteristic(device, uuid)).ToList()));

        /// <summary>
        /// The body is empty in this stub, unlike Windows, where disposing a GattDeviceService
        /// closes it.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class GattCharacteristic
    {
        readonly BluetoothLEDevice device;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid)
        {
            this.device = device;
            Uuid = uuid;
        }

        public Guid Uuid { get; }
        public GattProtectionLevel ProtectionLevel { get; set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        /// <summary>
        /// Turns notifications on: the device's replies are raised here as ValueChanged. A device that has left
        /// the range is Unreachable; one that refuses answers ProtocolError.
        /// </summary>
        public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
        {
            if (!SimulatedDevice.InRange.Contains(device.Device))
                return Task.FromResult(GattCommunicationStatus.Unreachable);
            if (!device.Device.AcceptsNotify)
                return Task.FromResult(GattCommunicationStatus.ProtocolError);
            device.Notifying.Add(this);
            return Task.FromResult(GattCommunicationStatus.Success);
        }

        /// <summary>Hands the bytes to the device; its reply, if any, is raised on each characteristic whose notifications are on.</summary>
        public Task WriteValueAsync(byte[] value)
        {
            var reply = device.Device.Answer?.Invoke(value);
            if (reply != null)
                foreach (var characteristic in device.Notifying)
                    characteristic.ValueChanged?.Invoke(characteristic, new GattValueChangedEventArgs(reply));
            return Task.CompletedTask;
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DeviceInformationKind { AssociationEndpoint }
    public enum DeviceAccessStatus { Allowed }
    /// <summary>This host may use every device in range.</summary>
    public sealed class DeviceAccessInformation { public DeviceAccessStatus CurrentStatus => DeviceAccessStatus.Allowed; }
    public sealed class DeviceInformationUpdate { }

    public sealed class DeviceInformation
    {
        internal DeviceInformation(SimulatedDevice device)
        {
            Name = device.Name;
            Id = device.Id;
        }

        public string Name { get; }
        public string Id { get; }

        /// <summary>Every simulated device is a BLE association endpoint, so the watcher reports all devices in range.</summary>
        public static DeviceWatcher CreateWatcher(string aqsFilter, IEnumerable<string> additionalProperties, DeviceInformationKind kind) => new DeviceWatcher();
    }

    /// <summary>Start reports each device in range as Added; Stop raises Stopped.</summary>
    public sealed class DeviceWatcher
    {
        public event TypedEventHandler<DeviceWatcher, DeviceInformation> Added;
        public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate> Updated;
        public event TypedEventHandler<DeviceWatcher, object> Stopped;

        /// <summary>
        /// Devices are reported at once on the caller's thread in this stub, unlike Windows, where
        /// Added comes asynchronously.
        /// </summary>
        public void Start()
        {
            foreach (var device in SimulatedDevice.InRange.ToList())
                Added?.Invoke(this, new DeviceInformation(device));
        }

        public void Stop() => Stopped?.Invoke(this, null);
    }
}
