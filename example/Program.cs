// Example: a calling program's part. It prints log4net to the console, puts two simulated devices in range
// through the stand-in in stubs/, and drives JJBLE in the order a program would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BLECom;
using log4net;
using log4net.Config;
using Windows.Devices.Bluetooth;

// Configures the repository of JJBLE's assembly, so loggers taken from that repository write to
// the console.
BasicConfigurator.Configure(LogManager.GetRepository(typeof(JJBLE).Assembly));

// The robot's answer to a written frame (A5 5A cmd ...): a version frame to the C5 query, else an ack C1 AA cmd.
byte[] Answer(byte[] frame) => frame[2] == 0xC5
    ? new byte[] { 0xA5, 0x5A, 0xC5, 1, 4, 2 }
    : new byte[] { 0xA5, 0x5A, 0xC1, 0xAA, frame[2] };
var services = new Dictionary<Guid, Guid[]>
{
    [new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66")] = new[] { new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66"), new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66") },
};
SimulatedDevice.InRange.Add(new SimulatedDevice(0x0011223344A1, "JJ Robot", services, Answer));
// This device has an empty name and no Answer function, so it is not listed by the search and
// stays silent on a write.
SimulatedDevice.InRange.Add(new SimulatedDevice(0x0011223344B2, "", services, null));

var ble = new JJBLE();
var found = new List<JJBLE.BLEDevices>();
ble.StartSearchDevice();
// GetDevices stays true while the search runs, so this polls every 500 ms until the search ends by
// itself.
while (ble.GetDevices(ref found))
    await Task.Delay(500);
foreach (var device in found)
    Console.WriteLine($"Found: {device.DevicesName} {device.DevicesId}");

// This throws if no named device was found.
Console.WriteLine("Matching: " + await ble.Matching(found[0].DevicesId));
Console.WriteLine("GetGattServices: " + await ble.GetGattServices());
Console.WriteLine("Status: " + ble.Status());
// The second argument is the command byte the ack must echo; Answer acks with frame[2], here 0x10.
Console.WriteLine("Write command 0x10: " + await ble.Write(new byte[] { 0xA5, 0x5A, 0x10, 0x01 }, 0x10));
Console.WriteLine("Write version query 0xC5: " + await ble.Write(new byte[] { 0xA5, 0x5A, 0xC5 }, 0xC5));
Console.WriteLine("VersionInfo: " + BitConverter.ToString(ble.VersionInfo));
await ble.WriteNoAnswer(new byte[] { 0xA5, 0x5A, 0x20, 0x03 });
Console.WriteLine("WriteNoAnswer 0x20 sent");
ble.Dispose();
Console.WriteLine("Status: " + ble.Status());
