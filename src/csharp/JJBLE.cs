/*
 * Manages a Windows Bluetooth LE link to one device: scanning for devices, connecting, finding one
 * GATT service with a notify and a write characteristic, and sending a request then waiting for
 * the reply. The calls must run in order. Matching or BLEConnect sets currentDevice.
 * GetGattServices then finds the service and chains into GetGattCharacteristics, which attaches
 * the notification handler and enables notifications. Only after that can Write get replies. Write
 * and Characteristic_ValueChanged share CurCmd, _dataReceived and Matched: Write resets them and
 * polls, and the handler sets them when a frame arrives. Scanning is separate: StartSearchDevice
 * fills a device list, a timer ends the search after five seconds, and GetDevices hands the list
 * out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Security.Cryptography;
using Windows.Devices.Enumeration;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using System.Runtime.InteropServices.WindowsRuntime;


namespace BLECom
{
    /// <summary>
    /// Holds at most one device with its service and two characteristics in fields; each connect
    /// step reads what the previous step stored there.
    /// </summary>
    public class JJBLE
    {
        /// <summary>
        /// 蓝牙扩展服务
        /// </summary>
        Guid GuidService = new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        /// <summary>
        /// 蓝牙接受通知
        /// </summary>
        Guid GuidNotify = new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66");
        /// <summary>
        /// 蓝牙写数据
        /// </summary>
        Guid GuidWrite = new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        /// <summary>
        /// 接收数据是否回来
        /// </summary>
        bool _dataReceived = false;
        /// <summary>
        /// 接收数据是否匹配
        /// </summary>
        bool Matched = false;
        /// <summary>
        /// 指定扩展服务对象
        /// </summary>
        private GattDeviceService TargServices;
        /// <summary>
        /// 蓝牙通知对象
        /// </summary>
        GattCharacteristic TargCharacteristicNotify;
        /// <summary>
        /// 蓝牙写对象
        /// </summary>
        GattCharacteristic TargCharacteristicWrite;

        /// <summary>
        /// 日志对象
        /// </summary>
        public static log4net.ILog logger = log4net.LogManager.GetLogger("WebLogger");
        /// <summary>
        /// 蓝牙匹配
        /// </summary>
        /// <param name="BluetoothAddr">蓝牙Id</param>
        /// <returns></returns>
        public async Task<BLEConnectionResult> Matching(string BluetoothAddr, ulong baddr = 0)
        {

            // Disposes the previous device and service and forgets both characteristics before the
            // lookup, so GetGattServices must be run again after every match.
            try
            {
                currentDevice?.Dispose();
                TargServices?.Dispose();
                TargServices = null;
                TargCharacteristicNotify = null;
                TargCharacteristicWrite = null;
                logger.Info("开始匹配设备:" + BluetoothAddr);
                BluetoothLEDeviceItem deviceItem = new BluetoothLEDeviceItem();

                // A null result means no device has this id. Exceptions from the lookup reach the
                // catch and give Failure rather than DeviceNotFound.
                var bdev = await BluetoothLEDevice.FromIdAsync(BluetoothAddr);

                if (bdev != null)
                {

                    deviceItem.BluetoothAddress = bdev.BluetoothAddress;
                    deviceItem.BluetoothAddressType = bdev.BluetoothAddressType.ToString();
                    deviceItem.DeviceId = bdev.DeviceId;
                    // Keeps the text after the last hyphen of the device id; for example "a-b-c"
                    // gives "c", and an id without a hyphen gives the whole id.
                    deviceItem.MACAddr =bdev.DeviceId.Split('-').LastOrDefault();
                    deviceItem.ConnectionStatus = bdev.ConnectionStatus.ToString();
                    deviceItem.CurrentStatus = bdev.DeviceAccessInformation.CurrentStatus.ToString();
                    deviceItem.Name = bdev.Name;
                    deviceItem.DeviceIName = bdev.DeviceInformation.Name;
                    deviceItem.IsLowEnergyDevice = bdev.BluetoothDeviceId.IsLowEnergyDevice;
                logger.Info("发现设备:" + BluetoothAddr);
             
                    // Reconnects by the numeric address read from the found device, so the result
                    // of the match is whatever BLEConnect returns.
                    return  await BLEConnect(deviceItem.BluetoothAddress);
                }
                logger.Info("没有发现设备");
                return BLEConnectionResult.DeviceNotFound;

            }
            catch (Exception e)
            {
                logger.Info("发现设备异常" + e.ToString());
                return BLEConnectionResult.Failure;
            }

        }
        /// <summary>
        /// 蓝牙连接
        /// </summary>
        /// <param name="Address">蓝牙地址</param>
        /// <returns></returns>
        public async Task<BLEConnectionResult> BLEConnect(ulong Address)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            // The token cancels the address lookup after six seconds. The cancellation surfaces as
            // an exception and is reported as Failure, not Timeout.
            cts.CancelAfter(TimeSpan.FromSeconds(6));

            try
            {

                var bdev = await BluetoothLEDevice.FromBluetoothAddressAsync(Address).AsTask(cts.Token);
                if (bdev != null)
                {
                    // Every later step reads this field: GetGattServices, EnableNotifications and
                    // Status.
                    currentDevice = bdev;
                    logger.Info("连接设备成功");
                    return BLEConnectionResult.Success;
                }
                else
                {
                    logger.Info("连接设备失败1");

                    return BLEConnectionResult.Failure;

                }
            }
            catch (Exception e)
            {
                logger.Info("连接设备异常" + e.ToString());
                return BLEConnectionResult.Failure;

            }



        }
        /// <summary>
        /// 获取对应服务
        /// </summary>
        /// <returns></returns>
        public async Task<BLEConnectionResult> GetGattServices()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromSeconds(6));
            try
            {
                // Asks only for services with GuidService. If no connect call has set
                // currentDevice, the call on null throws, and the catch reports Failure.
                var servicesResult = await currentDevice.GetGattServicesForUuidAsync(GuidService).AsTask(cts.Token);
                if (servicesResult != null)
                {
                   var services = servicesResult.Services ;
                    // The loop leaves TargServices holding the last service returned. If none is
                    // returned, TargServices keeps its previous value and Failure is returned
                    // below.
                    foreach (var ser in services)
                    {
                        TargServices = ser;
                    }
                    logger.Info(string.Format("获取蓝牙服务完成,个数：{0}", services.Count));
                    if (services.Count > 0)
                    {
                     return  await GetGattCharacteristics( );
                    }
                    else
                    {
                        logger.Info("获取蓝牙服务失败1");

                        return BLEConnectionResult.Failure;

                    }



                }
                else
                {
                    logger.Info("获取蓝牙服务失败2");

                    return BLEConnectionResult.Failure;

                }
            }
            catch (Exception e)
            {
                logger.Info("获取蓝牙服务异常" + e.ToString());
                return BLEConnectionResult.Failure;

            }


        }

        /// <summary>
        /// 获取GATT对象
        /// </summary>
        /// <returns></returns>
        public async Task<BLEConnectionResult> GetGattCharacteristics( )
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            // Three-second limit for reading the characteristic list, separate from the six
            // seconds used for services.
            cts.CancelAfter(TimeSpan.FromSeconds(3));
            // Stays Success when no notify characteristic is found; otherwise it is overwritten by
            // the EnableNotifications outcome.
            BLEConnectionResult result = BLEConnectionResult.Success;

            try
            {
                // TargServices must have been set by GetGattServices; a null here throws, and the
                // catch reports Failure.
                var characteristicsResult = await TargServices.GetCharacteristicsAsync().AsTask(cts.Token);
                {
                    if (characteristicsResult != null)
                    {
                        var characteristics = characteristicsResult.Characteristics;
                        foreach (var Characteristic in characteristics)
                        {
                            if (Characteristic.Uuid.Equals(GuidNotify))
                            {
                                TargCharacteristicNotify = Characteristic;
                                // Plain means the traffic on this characteristic asks for neither
                                // encryption nor authentication.
                                TargCharacteristicNotify.ProtectionLevel = GattProtectionLevel.Plain;
                                // The handler is attached before notifications are enabled, so
                                // frames sent right after enabling are not missed.
                                TargCharacteristicNotify.ValueChanged += Characteristic_ValueChanged;
                                result = await EnableNotifications(TargCharacteristicNotify);
                            }
                            else if (Characteristic.Uuid.Equals(GuidWrite))
                            {
                                // Kept for Write and WriteNoAnswer; this characteristic needs no
                                // notification setup.
                                TargCharacteristicWrite = Characteristic;
                            }

                        }
                        logger.Info(string.Format("获取服务特征完成,个数：{0}", characteristics.Count));
                        // Success needs exactly two characteristics in the service. With only
                        // notify and write, Count is 2 and the notification result is returned. A
                        // third characteristic gives Failure even when both targets were found.
                        if (characteristics.Count == 2 )
                        {
                            return result;
                        }
                        else
                        {
                            return BLEConnectionResult.Failure;

                        }

                    }
                    else
                    {
                        logger.Info("获取服务特征失败");

                        return BLEConnectionResult.Failure;

                    }
                }
            }
            catch (Exception e)
            {
                logger.Info("获取蓝牙服务异常" + e.ToString());
                return BLEConnectionResult.Failure;

            }



        }

        /// <summary>
        /// EnableNotifications
        /// </summary>
        /// <param name="characteristic"></param>
        /// <returns></returns>
        public async Task<BLEConnectionResult> EnableNotifications(GattCharacteristic characteristic, int retries = 3)
        {
            // Reads currentDevice without a null check, so a connected device is a precondition of
            // this method.
            logger.Info("收通知对象=" + currentDevice.ConnectionStatus);
            // Writes the client characteristic configuration descriptor with Notify, so the device
            // starts pushing frames to Characteristic_ValueChanged.
            var status = await characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify).AsTask();
            if (status == GattCommunicationStatus.Unreachable)
            {
                logger.Info("设备不可用");
                // Only Unreachable is retried, and each retry targets TargCharacteristicNotify.
                // With the default of 3 the write runs at most four times (retries 3, 2, 1, 0); at
                // 0 the method returns Failure.
                if(TargCharacteristicNotify != null && retries > 0)
                {
                    return await EnableNotifications(TargCharacteristicNotify, retries - 1);
                }
                return  BLEConnectionResult.Failure;

            }
            else
            {

                logger.Info("设备连接状态" + status.ToString());
                // Any other status that is not Success, such as ProtocolError or AccessDenied,
                // maps to Failure without a retry.
                return status == GattCommunicationStatus.Success ? BLEConnectionResult.Success : BLEConnectionResult.Failure;

            }
        }
        /// <summary>
        /// Command byte of the request that awaits a reply; Write sets it and the notification
        /// handler compares against it.
        /// </summary>
        private byte CurCmd;
        /// <summary>
        /// 接收数据回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            byte[] datareceived;
            CryptographicBuffer.CopyToByteArray(args.CharacteristicValue, out datareceived);
            logger.Info("收到通知内容：" + BitConverter.ToString(datareceived));
            // Frames of five or more bytes with 0xC1 or 0xC2 in byte 2 match only when byte 3 is
            // 0xAA and byte 4 equals CurCmd. Example with CurCmd 0x10: xx xx C1 AA 10 sets
            // Matched, while xx xx C1 AA 11 leaves it false.
            if (datareceived.Length >= 5 && (datareceived[2]==0xC1||datareceived[2]==0xC2))
            {
                if (datareceived[4] == CurCmd && datareceived[3] == 0xAA)
                    Matched = true;
            }
            else if (datareceived.Length >= 5 && datareceived[2] == 0xC5)
            {
                // This branch already requires byte 2 to be 0xC5, so it matches only when CurCmd
                // is 0xC5.
                if (datareceived[2] == CurCmd)
                {
                    // Copies at most 20 bytes, the size of VersionInfo. A 25-byte frame copies its
                    // first 20 bytes; an 8-byte frame overwrites only the first 8 and leaves older
                    // bytes after them.
                    Buffer.BlockCopy(datareceived, 0, VersionInfo, 0, datareceived.Length > 20 ? 20 : datareceived.Length);
                    Matched = true;
                }
            }
            else {
                // Any other frame, including every frame shorter than five bytes, counts as a
                // match.
                Matched = true;
            }
            // Set on every frame, matched or not. A mismatching acknowledgement therefore ends
            // Write's wait with Failure rather than letting it run to the timeout.
            _dataReceived = true;
        }

        /// <summary>
        /// 发送数据根据数据返回结果
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public async Task<BLESendAndRecvResult> Write(byte[] data,byte Cmd)
        {
            try
            {

                // CurCmd is set before sending, so a reply that arrives quickly is compared
                // against this command.
                CurCmd = Cmd;
                if (TargCharacteristicWrite != null)
                {

                    // Both flags are cleared before sending, so values left over from an earlier
                    // exchange do not count for this one.
                    _dataReceived = false;
                    Matched = false;
                    TargCharacteristicWrite.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data));
                    logger.Info("发送数据：" + BitConverter.ToString(data));
                    // 设置10秒的超时
                    var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(10000));
                    var cancellationToken = cts.Token;

                    // 等待数据到达或取消信号
                    while (!_dataReceived && !cancellationToken.IsCancellationRequested)
                    {
                        // Polls every 10 ms. When the ten seconds run out, the delay throws
                        // TaskCanceledException, and the catch below turns it into Failure.
                        await Task.Delay(10, cancellationToken); // 短暂等待后继续检查
                        cancellationToken.ThrowIfCancellationRequested(); // 如果取消信号已发出则立即退出
                    }

                    // 检查是否因为超时退出循环
                    if (!_dataReceived)
                    {
                        logger.Info("超时，未收到应答...");
                        return BLESendAndRecvResult.Failure;
                    }
                    // A frame has arrived; the result is Success only if the handler judged that
                    // it answers CurCmd.
                    if (Matched == true)
                    {
                        logger.Info("收到应答，继续...");
                        return BLESendAndRecvResult.Success;
                    }

                    else
                    {
                        logger.Info("数据异常,重试");
                        return BLESendAndRecvResult.Failure;
                    }



                }

            }
            catch (TaskCanceledException)
            {
                logger.Info("发送或接收过程中被取消...");
                return BLESendAndRecvResult.Failure;

            }
            catch (Exception ex)
            {
                logger.Info("发送或接收过程中发生错误: " + ex.Message);
                return BLESendAndRecvResult.Failure;
            }

            // Reached only when TargCharacteristicWrite is null, for example before the
            // characteristics are found or after Dispose.
            return BLESendAndRecvResult.Failure;
        }
        /// <summary>
        /// 发送数据无需应答
        /// </summary>
        /// <param name="data"></param>
        public async Task WriteNoAnswer(byte[] data)
        {
            try
            {

                if (TargCharacteristicWrite != null)
                {

                    // Clears only the arrival flag and does not wait; any reply is still processed
                    // by the notification handler.
                    _dataReceived = false;

                    TargCharacteristicWrite.WriteValueAsync(CryptographicBuffer.CreateFromByteArray(data));

                }

            }


            catch (Exception ex)
            {
                logger.Info("发送或接收过程中发生错误: " + ex.Message);
            }


        }
        /// <summary>
        /// 蓝牙是否在正常工作
        /// </summary>
        /// <returns></returns>
        public bool Status()
        {
            // Returns true only with a device object that is not reported Disconnected and with
            // the service, notify and write characteristics all present; any missing piece gives
            // false.
            if (currentDevice == null)
                return false;

            if (currentDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                return false;
            }
            if ((TargServices != null && TargCharacteristicNotify != null) == false)
            {
                return false;
            }
            if (TargCharacteristicWrite == null)
                return false;
            return true;

        }
        /// <summary>
        /// 蓝牙设备对象
        /// </summary>
        public BluetoothLEDevice currentDevice;
        DeviceWatcher deviceWatcher =null;
        public bool Searching = false;
        /// <summary>
        /// 搜索到的设备列表
        /// </summary>
        List<BLEDevices> ListDevices;
        /// <summary>
        /// 开始搜寻指定端子对象
        /// </summary>
        public void StartSearchDevice()
        {
            // Each search starts a new list. A caller still holding the list from an earlier
            // GetDevices keeps the old one.
            ListDevices = new List<BLEDevices>();
            Searching = true;
            // Extra properties requested for each found endpoint; DeviceWatcher_Added reads only
            // the name and the id.
            String[] requestedProperties = { "System.Devices.Category", "System.ItemNameDisplay", "System.Devices.Aep.Category", "System.Devices.Aep.IsPresent", "System.Devices.Aep.DeviceAddress", "System.Devices.Aep.Bluetooth.Le.IsConnectable", "System.Devices.Aep.SignalStrength", "System.Devices.Aep.ModelName", "System.Devices.BatteryLife" };


            string selector = "(System.Devices.Aep.ProtocolId:=\"{BB7BB05E-5972-42B5-94FC-76EAA7084D49}\")";
            deviceWatcher = DeviceInformation.CreateWatcher(
                selector,
                requestedProperties,
                DeviceInformationKind.AssociationEndpoint);//搜索蓝牙的类型
            // The handlers are attached before Start so that the first Added events are not lost.
            deviceWatcher.Added += DeviceWatcher_Added;
            deviceWatcher.Stopped += DeviceWatcher_Stopped;
            deviceWatcher.Updated += DeviceWatcher_Updated;
            deviceWatcher.Start();
           // Fires after five seconds to end the search. The callback disposes the timer on its
           // first run, so the five-second period does not repeat.
           timerforStop = new Timer(TimerCallback, null, 5000, 5000);

        }

        private void TimerCallback(object state)
        {
            // Clears Searching directly, and the Stopped event clears it again.
            Searching = false;
            deviceWatcher.Stop();
            timerforStop.Dispose();
        }

        /// <summary>
        /// 蓝牙回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DeviceWatcher_Updated(DeviceWatcher sender, DeviceInformationUpdate args)
        {
            
        }
        /// <summary>
        /// 蓝牙设备搜索停止回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DeviceWatcher_Stopped(DeviceWatcher sender, Object args)
        {
            // Raised when the watcher stops, whether the timer stopped it or not; GetDevices
            // reports this flag.
            Searching = false;
        }
        /// <summary>
        /// 蓝牙设施添加回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private void DeviceWatcher_Added(DeviceWatcher sender, DeviceInformation args)
        {
            // Endpoints with an empty name are skipped. Add does not check for an existing entry,
            // so an endpoint reported twice appears twice.
            if (args.Name != "")
            {
                BLEDevices bev = new BLEDevices();
                bev.DevicesName = args.Name;
                bev.DevicesId = args.Id;


                ListDevices.Add(bev);
            };
        }
        /// <summary>
        /// 蓝牙设备后去
        /// </summary>
        /// <param name="listdev"></param>
        /// <returns></returns>
        public bool GetDevices(ref List<BLEDevices> listdev)
        {
            // Hands out the live list, not a copy, and the watcher may still append to it while
            // the returned flag is true. Before the first StartSearchDevice call the list is null.
            listdev = ListDevices;
            return Searching;

        }

        /// <summary>
        /// 获取当前蓝牙设备对象
        /// </summary>
        /// <returns></returns>
        public BluetoothLEDevice GetCurDevice()
        {
            return currentDevice;
        }

        /// <summary>
        /// 设置当前蓝牙设备对象
        /// </summary>
        /// <param name="bluetoothLEDevice"></param>
        public void SetCurDevices(BluetoothLEDevice bluetoothLEDevice)
        {
            // Replaces the device without disposing the old one or clearing the service and
            // characteristics taken from it.
            currentDevice = bluetoothLEDevice;
        }

        /// <summary>
        /// 释放蓝牙对象
        /// </summary>
        public void Dispose()
        {
            // Disposes the service before the device it came from and clears all four references,
            // so Status reports false afterwards.
            TargServices?.Dispose();
            currentDevice?.Dispose();
            currentDevice = null;
            TargServices = null;
            TargCharacteristicWrite = null;
            TargCharacteristicNotify = null;
        }
      
        /// <summary>
        /// 版本信息存储缓冲区
        /// </summary>
        public byte[] VersionInfo = new byte[20];
        /// <summary>
        /// 蓝牙设备对象类
        /// </summary>
        public class BluetoothLEDeviceItem
        {
            /// <summary>
            /// Matching fills address, ids, names, statuses and the LE flag. RSSI, IsConnected,
            /// IsPresent, CanPair, IsPaired and Properties keep their defaults in this class.
            /// </summary>
            public int RSSI { get; set; }
            public ulong BluetoothAddress { get; set; }
            public string ConnectionStatus { get; set; }
            public string DeviceId { get; set; }
            public string Name { get; set; }
            public string MACAddr { get; set; }
            public string BluetoothAddressType { get; set; }
            public string DeviceIName { get; set; }
            public string CurrentStatus { get; set; }
            public bool IsConnected { get; set; }
            public bool IsPresent { get; set; }
            public bool CanPair { get; set; }
            public bool IsPaired { get; set; }
            public bool IsLowEnergyDevice { get; set; }
            public Dictionary<string, object> Properties { get; set; }

        }
        /// <summary>
        /// 蓝牙设备对象结构
        /// </summary>
        public  struct BLEDevices
        {
            public string DevicesName {  get; set; }
            public string DevicesId {  get; set; }
            public override bool Equals(object obj)
            {
                // Two entries are equal only when both name and id match as ordinal strings.
                if (obj is BLEDevices other)
                {
                    return this.DevicesName == other.DevicesName &&
                           this.DevicesId == other.DevicesId;
                }
                return false;
            }

            public override int GetHashCode()
            {
                int hash = 17; // 选择一个素数作为初始值
                // Combines the fields using 17 and 23, and a null field adds 0. An entry with both
                // fields null hashes to (17*23)*23 = 8993. Entries that are equal under Equals
                // give equal hashes.
                hash = hash * 23 + (DevicesName?.GetHashCode() ?? 0);
                hash = hash * 23 + (DevicesId?.GetHashCode() ?? 0);
                return hash;
            }
        }
        /// <summary>
        /// BLE连接返回状态
        /// </summary>
        public enum BLEConnectionResult
        {
            /// <summary>
            /// No method in this class returns Timeout; timeouts in the connect steps are reported
            /// as Failure.
            /// </summary>
            Success,
            Failure,
            Timeout,
            DeviceNotFound,
        }
        /// <summary>
        /// BLE接受发送返回状态
        /// </summary>
        public enum BLESendAndRecvResult
        {
            /// <summary>
            /// Write returns only Success or Failure, and its ten-second timeout is reported as
            /// Failure.
            /// </summary>
            Success,
            Failure,
            Timeout,
        }
        /// <summary>
        /// 专门给自检设计定时器用来结束搜索设备
        /// </summary>
        public Timer timerforStop;
}
}
