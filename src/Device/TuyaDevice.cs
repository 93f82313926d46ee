namespace TuyaSmart.Device
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Runtime.CompilerServices;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using global::TuyaSmart.Device.DataPoints;
    using Layer4Stack;
    using Layer4Stack.Handlers.Interfaces;
    using Layer4Stack.Models;
    using Layer4Stack.Services.Interfaces;
    using Newtonsoft.Json;
    using Timer = System.Timers.Timer;

    [Serializable]
    [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "<Pending>")]
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Prevents warnings in handlers")]
    public class TuyaDevice : IClientEventHandler, IDisposable
    {
        public readonly long serialVersionUID = 1010L;

        [NonSerialized]
        private Util.DisposeService<TuyaDevice> DisposeService;

        /// <summary>
        /// Port number for local UDP Smartlink device configuration.
        /// </summary>
        public int UdpSmartLinkConfigurationPort { get; private set; } = 4560;

        /// <summary>
        /// Port number for local UDP WiFi configuration.
        /// </summary>
        public int UdpWifiConfigurationPort { get; private set; } = 6669;

        /// <summary>
        /// Port number for sending device commands.
        /// </summary>
        public int TcpCommandPort { get; private set; } = 6668;

        [NonSerialized]
        private object StatusLock;

        /// <summary>
        /// Device's ip address (if known).
        /// Setting this will start communcation with device. It should only be changed
        /// if it has been independently determined that the ip address has changed.
        /// </summary>
        private string ipAddress;

        /// <summary>
        /// Protocol versions supported by this device.
        /// </summary>
        public string Version { get; protected set; } = "3.1";

        /// <summary>
        /// Sequence number that all plugs seem to start with.
        /// </summary>
        public long SequenceNumber { get; private set; } = long.MinValue;

        /// <summary>
        /// Speed at which device responds to heartbeats.
        /// </summary>
        protected TimeSpan heartBeatTime = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Delay between tcp reconnection attempts.
        /// </summary>
        protected TimeSpan reconnectionDelay = TimeSpan.FromSeconds(5);

        /// <summary>
        /// TCP client responsible for listening to TCP messages.
        /// </summary>
        [NonSerialized]
        internal (TuyaDeviceTcpClientService TcpService, CancellationTokenSource CancellationTokenSource, bool DeviceVerified, long ConnectionAttempts) tcpClient;

        [NonSerialized]
        private TuyaDevices tuyaDevices;

        public TuyaDevices TuyaDevices
        {
            get { return tuyaDevices; }
            internal set { tuyaDevices = value; }
        }

        public string AccountId
        {
            get
            {
                if (TuyaDevices == null)
                {
                    return string.Empty;
                }
                else
                {
                    return TuyaDevices.TuyaClient.AccountId;
                }
            }
        }
        
        public string IpAddress
        {
            get {  return ipAddress; }
            [MethodImpl(MethodImplOptions.Synchronized)] // make this thread-safe
            set 
            {
                // The previous address is passed on so CheckMonitoring can skip a restart when the
                // value has not changed.
                var oldValue = ipAddress;
                ipAddress = value;
                CheckMonitoring(oldValue);
            }
        }

        /// <summary>
        /// When true, the ip address of the device will not be ignored or changed.
        /// Otherwise, it is possible that the ip address may be changed if the device determines it is wrong.
        /// </summary>
        public bool IpLocked { get; set; }

        public string SoftwareVersion { get; internal set; }
        public string Id { get; private set; }
        public string Name { get; private set; }
        public string ProductId { get; protected set; }
        public string LocalKey { get; internal set; }

        public DateTime LastTcpStatusUpdateTime { get; private set; }
        public DateTime LastMqttStatusUpdateTime { get; private set; }

        public DateTime LastStatusUpdateTime
        {
            get
            {
                return (LastTcpStatusUpdateTime >= LastMqttStatusUpdateTime)?LastTcpStatusUpdateTime: LastMqttStatusUpdateTime;
            }
        }

        /// <summary>
        /// This will only be set if the device info includes a schema
        /// </summary>
        public List<Dictionary<string, object>> DeviceSchema { get; private set; }

        public Dictionary<string, object> ProductSchema
        {
            get
            {
                if (TuyaDevices == null)
                {
                    return null;
                }
                else
                {
                    return TuyaDevices.GetProductInfo(ProductId);
                }
            }
        }

        public TuyaDeviceUpgradeStatus HasUpdates
        {
            get
            {
                if (TuyaDevices == null)
                {
                    return TuyaDeviceUpgradeStatus.UNKNOWN;
                }
                // wait for a few minutes before checking IT for update status as it may not be valid anymore
                else if ((DateTime.UtcNow - LastUpdateTimeUtc).TotalSeconds < 180d)
                {
                    return TuyaDeviceUpgradeStatus.UPGRADING;
                }
                else
                {
                    return TuyaDevices.HasUpgrade(Id);
                }
            }
        }

        public List<Dictionary<string, object>> DeviceUpdates
        {
            get
            {
                if (TuyaDevices == null)
                {
                    return null;
                }
                else
                {
                    return TuyaDevices.GetDeviceUpgrades(Id);
                }
            }
        }

        public DateTime LastTcpDataReceivedTime { get; private set; }
        public DateTime LastMqttDataReceivedTime { get; private set; }
        public DateTime LastDataReceivedTime
        {
            get
            {
                return (LastTcpDataReceivedTime > LastMqttDataReceivedTime) ? LastTcpDataReceivedTime : LastMqttDataReceivedTime;
            }
        }
        public DateTime LastDataSendTime { get; private set; }

        [NonSerialized]
        private bool isMqttOnline;
        /// <summary>
        /// Whether device is online or has ever been online for this executtion
        /// </summary>
        public bool IsMqttOnline
        {
            // isMqttOnline only reports the device's own state. The result is false whenever the
            // shared MQTT connection is down.
            get { return (TuyaDevices != null) && (TuyaDevices.TuyaNetwork != null) && (TuyaDevices.TuyaNetwork.MqttConnected && isMqttOnline); }
            internal set
            {
                var changed = isMqttOnline != value;
                isMqttOnline = value;
                // Listeners are told only on a real change, so repeated assignments of the same
                // value stay quiet.
                if (changed && (TuyaDevices != null) )
                {
                    TuyaDevices.InvokeConnectionChanged(this);
                }
            }
        }

        public bool IsTcpOnline
        {
            get
            {
                if (tcpClient.TcpService != null && tcpClient.TcpService.Connected)
                {
                    // make sure we are also getting data
                    return Math.Abs((DateTime.UtcNow - LastTcpDataReceivedTime).TotalSeconds) < 30;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool IsConnected
        {
            get { return IsTcpOnline || IsMqttOnline; }
        }

        /// <summary>
        /// The tuya device datapoints. All access should be done on this object directly as
        /// it is guaranteed to be thread-safe.
        /// </summary>
        public TuaDeviceDataPoints TuyaDeviceDataPoints { get; private set; }

        private bool mqttOnly = false;

        /// <summary>
        /// Whether to use Mqtt to communicate with device. 
        /// As this value changes to true, it will start actively monitoring
        /// the mqtt channels to update the device meaning device updates will occur faster.
        /// </summary>
        public bool MqttOnly
        {
            get 
            { 
                return mqttOnly; 
            }
            set 
            {
                mqttOnly = value;
                CheckMonitoring();
            }
        }

        /// <summary>
        /// The last time this device was updated and we know if the device has an update
        /// If this has not been updated then the device may or may not have an update
        /// </summary>
        public DateTime LastUpdateTimeUtc { get; protected set; }

        /// <summary>
        /// How many statuses to keep in history.
        /// Useful for debugging
        /// </summary>
        public int LastStatusesToKeep { get; set; } = 1;
        private List<Tuple<DateTime, Dictionary<string, object>>>  _LastStatus = new List<Tuple<DateTime, Dictionary<string, object>>>();
        public List<Tuple<DateTime, Dictionary<string, object>>> LastStatus
        {
            get 
            {
                List<Tuple<DateTime, Dictionary<string, object>>> statusCopy;
                lock (_LastStatus)
                {
                    statusCopy = new List<Tuple<DateTime, Dictionary<string, object>>>(_LastStatus);
                }
                return statusCopy;
            }
        }

        protected TuyaDevice()
        {
            TuyaDeviceDataPoints = new TuaDeviceDataPoints();
            mqttOnly = false;
            LastUpdateTimeUtc = DateTime.MinValue;

            Initializer();
        }

        private void Initializer()
        {
            if (DisposeService == null)
            {
                // Disposing cancels the current TCP client, which stops MonitorDevice and all
                // pending reconnects through its token.
                DisposeService = new Util.DisposeService<TuyaDevice>(this, 
                    new Action<TuyaDevice>((TuyaDevice ps) =>
                    {
                        if (tcpClient.TcpService != null)
                        {
                            tcpClient.CancellationTokenSource.Cancel();
                            tcpClient.DeviceVerified = false;
                        }
                    }));
            }

            if (StatusLock == null)
            {
                StatusLock = new object();
            }
        }

        /// <summary>
        /// This constructor is used only for low-level tasks such as sending UDP messages
        /// The tuya device obj will not be valid for most methods
        /// </summary>
        /// <param name="tuyaDevices"></param>
        /// <param name="Id"></param>
        protected TuyaDevice(TuyaDevices tuyaDevices, string Id)
            : this()
        {
            this.Id = Id;
            this.TuyaDevices = tuyaDevices;
        }

        internal TuyaDevice(TuyaDevices tuyaDevices, Dictionary<string, dynamic> productInfo, Dictionary<string, dynamic> deviceInfo, string version, string ipAddress)
            : this()
        {
            this.TuyaDevices = tuyaDevices;

            // required for tuya-iot-platform
            this.Id = deviceInfo["devId"];
            this.Name = deviceInfo.ContainsKey("name") ? deviceInfo["name"].ToString().Trim() : string.Empty;
            this.ProductId = deviceInfo["productId"];
            this.LocalKey = deviceInfo["localKey"];

            // required for tuya client
            this.Version = version;

            // optional since only some device info includes it
            if (deviceInfo.ContainsKey("schemaInfo") && deviceInfo["schemaInfo"].ContainsKey("schema"))
            {
                this.DeviceSchema = deviceInfo["schemaInfo"]["schema"];
            }

            // optional
            if (deviceInfo.ContainsKey("verSw"))
            {
                this.SoftwareVersion = deviceInfo["verSw"];
            }

            TuyaDeviceDataPoint.ProcessSchema(productInfo["schemaInfo"], this.TuyaDeviceDataPoints);
            ProcessInitialUpdates(deviceInfo);

            // IpAddress is set last, through the setter, so TCP monitoring starts only after the
            // key, version and data points are ready.
            IpAddress = ipAddress;
        }

        /// <summary>
        /// Builds a device from one entry of the cloud's device list, which holds its schema as
        /// product info does. It speaks protocol 3.1, and its IP address is not known yet; a
        /// beacon gives it later.
        /// </summary>
        internal TuyaDevice(TuyaDevices tuyaDevices, Dictionary<string, dynamic> deviceInfo)
            : this(tuyaDevices, deviceInfo, deviceInfo, "3.1", null)
        {
        }

        private void ProcessInitialUpdates(Dictionary<string, dynamic> deviceInfo)
        {
            // device info may return this key as the current status
            if (deviceInfo.ContainsKey("dps"))
            {
                var changes = TuyaDeviceDataPoints.ProcessUpdates(this, deviceInfo["dps"]);
                if (changes != null)
                {
                    TuyaDevices?.InvokeDeviceChanged(this, changes);
                }
            }
        }


        [OnDeserialized()]
        internal void OnDeserializedMethod(StreamingContext context)
        {
            // Fields marked NonSerialized come back null after deserialization. This restores the
            // dispose hook and the status lock before any status is handled.
            Initializer();
        }

        public void Dispose()
        {
            if (DisposeService != null)
            {
                DisposeService.Dispose(true);
            }
        }

        public override bool Equals(object obj)
        {
            // Another TuyaDevice is compared by its Id; any other obj is compared with Id itself, so
            // a string id matches too.
            return obj is TuyaDevice device ? Equals(device) : Id.Equals(obj);
        }

        public bool Equals(TuyaDevice obj)
        {
            return obj != null && Id.Equals(obj.Id);
        }

        public override int GetHashCode()
        {
            // The hash comes from Id alone, so Id must not be null or change while the device is
            // stored in a hashed collection.
            return Id.GetHashCode();
        }

        /// <summary>
        /// Applies the given data point ids to the device 
        /// </summary>
        /// <param name="whichDataPoints"></param>
        /// <returns></returns>
        public async Task<(bool UpdateSent, int ChangeCount)> ApplyDataPoints(TuyaDeviceApplyDataPointsEnum whichDataPoints)
        {
            // make sure we are connected
            if (!IsConnected)
            {
                return (false, 0);
            }

            // remove all change flags and get the changes
            var changeList = TuyaDeviceDataPoints.GetChanges(this, whichDataPoints);
            if (changeList == null)
            {
                // Nothing to send is not an error. UpdateSent then mirrors the connection state.
                return (IsConnected, 0);
            }

            Dictionary<string, object> changes = new Dictionary<string, object>();
            // the automatic conversion to string keys is throwing an error
            // so convert to string keys manually here
            foreach(var change in changeList)
            {
                // Keys are written as decimal data point ids, e.g. id 1 becomes "1", matching the
                // string keys the device sends back.
                changes.Add($"{change.Item1}", change.Item2);
            }

            if (await SendCommand(changes).ConfigureAwait(false))
            {
                TuyaDevices?.InvokeDeviceChanged(this, changeList);
                return (true, changeList.Count);
            }
            else
            {
                return (false, changeList.Count) ;
            }
        }

        /// <summary>
        /// Performs check to see if we need to start monitoring this device
        /// using TCP or not
        /// </summary>
        internal void CheckMonitoring()
        {
            CheckMonitoring(null);
        }

        private void CheckMonitoring(string oldIpAddress)
        {
            // if we are using mqtt only you don't any TCP monitoring
            if (MqttOnly)
            {
                if (tcpClient.TcpService != null)
                {
                    tcpClient.CancellationTokenSource.Cancel();
                    tcpClient.TcpService = null;
                }
            }
            else
            {
                // if these ip addresses are the same, we don't need to reinit the tcp client as this routine will be called
                // again if the device fails to connect
                if (IpAddress == oldIpAddress)
                {
                    return;
                }

                // first make sure we cancel any old attempts if ip address comes back empty
                if (IpAddress == null)
                {
                    if (tcpClient.TcpService != null)
                    {
                        tcpClient.CancellationTokenSource.Cancel();
                        tcpClient.TcpService = null;
                    }
                }

                if (IpAddress != null)
                {
                    // also if tcp service is running, make sure the ip addresses match before
                    // assuming its already running on our device
                    if ((tcpClient.TcpService != null))
                    {
                        // if old ip address is null, then this is a new connect request so use it already
                        if (oldIpAddress == null)
                        {
                            if ((tcpClient.TcpService.Config.IpAddress == IpAddress) &&
                                (tcpClient.TcpService.Config.Port == TcpCommandPort))
                            {
                                return;
                            }
                        }

                        tcpClient.CancellationTokenSource.Cancel();
                        tcpClient.TcpService = null;
                    }

                    // we need to make sure we create a new cancellation token for this task
                    // so that if we want to reset the client, we can cancel just for the last one.
                    var cts = new CancellationTokenSource();
                    var config = new TuyaDeviceClientConfig(IpAddress, TcpCommandPort, cts.Token);
                    tcpClient = (
                        TcpService: new TuyaDeviceTcpClientService(
                            new Layer4Stack.DataProcessors.DataProcessorProvider<TuyaDeviceDataProcessor, TuyaDeviceMessageDataProcessorConfig>(
                                new TuyaDeviceMessageDataProcessorConfig()),
                            this,
                            config,
                            cts.Token),
                        CancellationTokenSource: cts,
                        DeviceVerified: false
                        ,
                        ConnectionAttempts: 0L

                    );
                    // don't await the monitoring of the device
                    _ = Task.Factory.StartNew(
                        () => MonitorDevice(tcpClient.TcpService, cts.Token),
                        cts.Token,
                        TaskCreationOptions.PreferFairness,
                        TaskScheduler.Default);
                }
            }
        }

        private async Task<DateTime> MonitorDevice(TuyaDeviceTcpClientService tuyaDeviceTcpClientService, CancellationToken ct)
        {
            // immediately make a connection request
            // and start a connection loop in order to test our connection
            await HandleClientReconnect(ct, false).ConfigureAwait(false);
            TuyaDevices?.InvokeConnectionChanged(this);

            try
            {
                // start by assuming the last connection attempt was a blank response
                // and try again
                LastTcpDataReceivedTime = LastDataSendTime = DateTime.UtcNow;

                while (!ct.IsCancellationRequested)
                {
                    await Task.Delay(heartBeatTime, ct).ConfigureAwait(false);
                    if (ct.IsCancellationRequested)
                    {
                        break;
                    }

                    // With a 10 s heartbeat, data must have been received within the last 20 s to
                    // count as a live link. Past that the socket is disconnected, and
                    // HandleClientDisconnected schedules the reconnect.
                    if (Math.Abs((DateTime.UtcNow - LastTcpDataReceivedTime).TotalSeconds) <= (heartBeatTime.TotalSeconds * 2))
                    {
                        // only force heartbeat if the tcp client object says its connected
                        // otherwise, we may have a stale IP and a connection request may not have started
                        // yet, in which we should just let the connection proceed and retry on its own
                        if (tcpClient.TcpService.Connected)
                        {
                            await SendTcpHeartbeat().ConfigureAwait(false);
                        }
                    }
                    else
                    {
                        // reconnect if we didn't receive data for some time
                        if (tuyaDeviceTcpClientService.Connected)
                        {
                            Console.WriteLine("TCP client for {0} not receiving data, resetting connection", Id);
                            tuyaDeviceTcpClientService.Disconnect();
                        }
                    }
                }
                return LastTcpDataReceivedTime;

            }
            finally
            {
                // disconnect
                tuyaDeviceTcpClientService.Disconnect();
                TuyaDevices?.InvokeConnectionChanged(this);
           }

        }

        public void HandleClientConnected(IClientService senderObj, ClientInfo info)
        {
            Console.WriteLine("Device {0} TCP connected", Id);

            // mark device as unverified again
            tcpClient.DeviceVerified = false;

            // any attempt to connect successfully resets the connection counter
            tcpClient.ConnectionAttempts = 0;
            _ = Task.Run( async () => {
                TuyaDevices?.InvokeConnectionChanged(this);

                // send a heartbeat to facilitate reply
                await SendTcpHeartbeat();
            });
        }

        public void HandleClientConnectionFailure(IClientService senderObj, ClientInfo info)
        {
            Console.WriteLine("Device {0} TCP connection failure. Attempt: {1}", Id, ++tcpClient.ConnectionAttempts);

            // continue retry if we aren't explicitly assigned an IP address (probably will always happen for dynamic)
            // assume that these standard connection failures are because the device has default ip of 0.0.0.0
            // if IP address is statically locked, a standard method of failure is that the connection attempt will "hang"
            // rather than gracefully fail. Timeouts and other types of failures occur from network issues
            // which is why we will retry forever when IP address is locked.
            if (IpLocked || tcpClient.ConnectionAttempts < 10)
            {
                if (!info.CancellationToken.IsCancellationRequested)
                {
                    // after a connection failure, we retry connection (although maybe we don't need to)
                    // this also applies to a connection retry response
                    _ = Task.Run( () =>{ return HandleClientReconnect(info.CancellationToken, true); });
                }
            }
            else
            {
                // Clearing the IP through the setter cancels this client's token, which ends
                // MonitorDevice and stops further retries.
                IpAddress = null;
            }
        }

        public void HandleClientDisconnected(IClientService senderObj, ClientInfo info)
        {
            Console.WriteLine("Device {0} TCP connection disconnected", Id);

            // mark device as unverified again
            tcpClient.DeviceVerified = false;

            // reset the connection attempts
            tcpClient.ConnectionAttempts = 0;

            // handle connection listener cancellation:
            if (!info.CancellationToken.IsCancellationRequested)
            {
                _ = Task.Run(async () => {
                    TuyaDevices?.InvokeConnectionChanged(this);

                    // after a connection failure, we retry connection (although maybe we don't need to)
                    // this also applies to a connection retry response
                    await HandleClientReconnect(info.CancellationToken);
                });
            }

        }

        /// <summary>
        /// Handle client reconnection after a connection failure or disconnect
        /// </summary>
        private async Task HandleClientReconnect(CancellationToken cancellationToken, bool delayConnection = true)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            if (delayConnection)
            {
                await Task.Delay(reconnectionDelay, cancellationToken).ConfigureAwait(false);
            }

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // if we still aren't cancelled, process the connection
            tcpClient.TcpService.Connect();
        }

        public void HandleReceivedData(IClientService senderObj, DataContainer data)
        {
            // The receive time is set before decoding, so even undecodable frames keep IsTcpOnline
            // true and the heartbeat loop from resetting.
            LastTcpDataReceivedTime = DateTime.UtcNow;

            try
            {
                var decoded = TuyaNetwork.DecodeDeviceData(data.Payload);
                TuyaDeviceCommand command = (TuyaDeviceCommand)decoded.Item1;
                
                switch (command)
                {
                    case TuyaDeviceCommand.TcpStatus:

                        // Some devices answer a status request with this literal text instead of
                        // JSON. It is skipped so it does not count as a parse failure.
                        if (decoded.Item2 == "json obj data unvalid")
                        {
                            break;
                        }
                        var jtcpStatus = JsonConvert.DeserializeObject<Dictionary<string, object>>(decoded.Item2);
                        var tcpstatus = TuyaClient.ExpandJson(jtcpStatus);
                        HandleStatus(tcpstatus, false, decoded.Item2);

                        break;
                    case TuyaDeviceCommand.TcpCommand:

                        // For now, just display received tcp data
                        Console.WriteLine(">>>>> TcpCommand:{0}", data.Payload);
                        break;

                    case TuyaDeviceCommand.TcpStateChanged:

                        // State-change frames arrive encrypted with the local key and the device's
                        // protocol version. Status replies are parsed as they are.
                        var decrypted = TuyaNetwork.DecryptDeviceData(decoded.Item2, LocalKey, this.Version);
                        var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(decrypted);
                        var status = TuyaClient.ExpandJson(json);
                        HandleStatus(status, false, decoded.Item2);
                        break;

                    default:
                        Console.WriteLine(">>>>> Unknwown data received:{0}", decoded.Item1);
                        Console.WriteLine(decoded.Item2);
                        break;
                }
            }
            catch (JsonException)
            {
            }
            catch (ProtocolViolationException)
            {
            }
        }

        public void HandleSentData(IClientService senderObj, DataContainer data)
        {
        }

        protected async Task<bool> SendTcpHeartbeat()
        {
            return await SendTcpData(BuildTcpGetStatus(), false).ConfigureAwait(false);
        }

        internal async Task<bool> SendMqttHeartbeat()
        {
            Dictionary<string, object> dps = new Dictionary<string, object>();
            // A query for data point 1 with a null value serves as the MQTT heartbeat. It uses the
            // same protocol 5 as commands.
            dps.Add("1", null);

            return await SendMqttData(BuildMqttCommand(TuyaDeviceCommand.MqttCommand, dps)).ConfigureAwait(false);

        }

        public async Task<bool> RequestUpdate()
        {
            DateTime currentTimeUtc = DateTime.UtcNow;

            // Requests are throttled to one per 180 s, matching the window in HasUpdates. The
            // stamp is set before sending, so a failed send still blocks retries for that window;
            // without MQTT nothing is sent and no stamp is set.
            if ((currentTimeUtc - LastUpdateTimeUtc).TotalSeconds < 180)
            {
                return false;
            }

            if (IsMqttOnline)
            {
                LastUpdateTimeUtc = currentTimeUtc;
                return await SendMqttData(BuildMqttCommand(TuyaDeviceCommand.MqttFirmwareUpdate)).ConfigureAwait(false);
            }
            else
            {
                // not supported without mqtt
                return false;
            }
        }

        public async Task<bool> RequestFactoryReset()
        {
            if (IsMqttOnline)
            {
                return await SendMqttData(BuildMqttCommand(TuyaDeviceCommand.CloudRemoval)).ConfigureAwait(false);
            }
            else
            {
                // not supported without mqtt
                return false;
            }
        }

        public async Task<bool> RequestWifiReset()
        {
            if (IsMqttOnline)
            {
                // This sends the same protocol 11 message as RequestFactoryReset.
                return await SendMqttData(BuildMqttCommand(TuyaDeviceCommand.CloudRemoval)).ConfigureAwait(false);
            }
            else
            {
                // not supported without mqtt
                return false;
            }
        }

        internal bool ResetUpdateInfo()
        {
            LastUpdateTimeUtc = DateTime.MinValue;
            return TuyaDevices.ResetDeviceUpgradeTask(Id);
        }

        public async Task<bool> SendHeartbeat()
        {
            if (IsTcpOnline)
            {
                return await SendTcpHeartbeat().ConfigureAwait(false);
            }
            return await SendMqttHeartbeat().ConfigureAwait(false);
        }

        protected async Task<bool> SendCommand(Dictionary<string, object> dps)
        {
            // 3.3 devcies require verification to get status reported after effect
            // but not for device to respond to request
            if (!(await SendTcpData(BuildTcpCommand(dps, int.MinValue), true).ConfigureAwait(false)))
            {
                if (!(await SendMqttData(BuildMqttCommand(TuyaDeviceCommand.MqttCommand, dps)).ConfigureAwait(false)))
                {
                    return false;
                }
            }
            LastDataSendTime = DateTime.UtcNow;
            return true;
        }

        private async Task<bool> SendTcpData(byte[] data, bool verifyDevice)
        {
            // The send is refused here without waiting when TCP is not usable, so SendCommand can
            // fall back to MQTT right away.
            if (((verifyDevice && !tcpClient.DeviceVerified) || (tcpClient.TcpService == null) || !tcpClient.TcpService.Connected))
            {
                return false;
            }

            // need to delay before sending if there are possible unanswered status requests
            await DelaySendUntilReceipt(250, tcpClient.CancellationTokenSource.Token).ConfigureAwait(false);

            return tcpClient.TcpService.Send(data);
        }

        private async Task<bool> SendMqttData(byte[] data, string topic = null)
        {
            if (!TuyaDevices.TuyaNetwork.MqttConnected)
            {
                return false;
            }

            // need to delay before sending if there are possible unanswered status requests
            // there are currently no cancellations on mqtt requests
            await DelaySendUntilReceipt(250, default).ConfigureAwait(false);

            return await TuyaDevices.TuyaNetwork.MqttSend(topic, Id, data).ConfigureAwait(false);
        }
        /// <summary>
        /// Delays send command until we likely have received a response from last send of data.
        /// Will quit early if send is cancelled
        /// </summary>
        /// <param name="maxDelay"></param>
        /// <returns></returns>
        private async Task DelaySendUntilReceipt(long maxDelay, CancellationToken cancellationToken)
        {
            // Tuya uses hearbeats of 10 seconds with timeout time of 15 seconds.
            // So we should just cache last sent message and last received message to determine if we should be overwriting
            // an already sent request waiting for a response.
            var loopStartTime = DateTime.UtcNow;
            // This waits only while the last send is newer than the last receive, and never longer
            // than maxDelay milliseconds. With maxDelay 250 and 10 ms steps that is at most about
            // 25 checks. If a reply never arrives, the send still goes out after the limit.
            while ((LastDataSendTime > LastDataReceivedTime) && (Math.Abs((DateTime.UtcNow - loopStartTime).TotalMilliseconds) < maxDelay))
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // A default token cannot be cancelled, so the delay overload without a token is
                // used for MQTT sends.
                if (cancellationToken != default)
                {
                    await Task.Delay(10, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    await Task.Delay(10).ConfigureAwait(false);
                }
            }
        }

        internal void HandleMqttData(byte[] data)
        {
            var decrypted = TuyaNetwork.DecryptDeviceData(
               Encoding.UTF8.GetString(data),
               LocalKey,
               "2.1");

            // Frames that cannot be decrypted with this device's key give empty output and are
            // dropped before JSON parsing.
            if (string.IsNullOrWhiteSpace(decrypted))
            {
                return;
            }

            var json = JsonConvert.DeserializeObject<Dictionary<string, object>>(decrypted);

            Dictionary<string, dynamic> status = TuyaClient.ExpandJson(json);

            if (status.ContainsKey("protocol"))
            {
                LastMqttDataReceivedTime = DateTime.UtcNow;
                // When "data" is missing, an empty dictionary is used so the progress check below
                // cannot throw.
                var mqttData = ((Dictionary<string, object>)(status.ContainsKey("data") ? status["data"] : new Dictionary<string, object>()));
                // Protocol 4 carries status pushes and 16 carries upgrade progress. Other
                // protocols still count as received data but are otherwise ignored.
                switch ((long)status["protocol"])
                {
                    case (long)TuyaDeviceCommand.MqttStatus:
                        HandleStatus(status, true, decrypted);
                        break;
                    case (long)TuyaDeviceCommand.FirmwareUpdateStatus:
                        if (mqttData.ContainsKey("progress"))
                        {
                            // handle upgrade progress message
                            var progress = mqttData["progress"].ToString();

                            // reset last update time
                            LastUpdateTimeUtc = DateTime.UtcNow;
                        }
                        break;
                    default:
                        break;
                }

            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "IDE0042:Deconstruct variable declaration", Justification = "<Pending>")]
        [SuppressMessage("Design", "CA1031:Do not catch general exception types", Justification = "Avoid crashing client on invalid status which is usually caused by us receiving a message for another device")]
        [SuppressMessage("Style", "IDE0059:Unnecessary assignment of a value", Justification = "<Pending>")]
        private void HandleStatus(Dictionary<string, dynamic> status, bool fromMqtt, string rawPayload)
        {
            // always make sure we are only processing one status at a time
            lock (StatusLock)
            {
                try
                {
                    dynamic deviceId = null;
                    // update device last seen time
                    if (!fromMqtt)
                    {
                        LastTcpStatusUpdateTime = DateTime.UtcNow;
                        // this isn't always the same as the device id
                        status.TryGetValue("devId", out deviceId);
                    }
                    else
                    {
                        LastMqttStatusUpdateTime = DateTime.UtcNow;
                        status["data"].TryGetValue("devId", out deviceId);


                        // ignore old statuses unless the sequence number appears to have been reset
                        if (status.ContainsKey("s") && status["s"] <= SequenceNumber && Math.Abs(status["s"] - SequenceNumber) < 10)
                        {
                            return;
                        }

                        if (status.ContainsKey("s"))
                        {
                            SequenceNumber = status["s"];
                        }

                        // if we are already connected via TCP, ignore status from MQTT
                        if (IsTcpOnline)
                        {
                            return;
                        }
                    }

                    // attempt to detect a "wrong" device IP address as some devices may never resolve
                    // this is essentially when wrong device calls back
                    // if we get any data on a mismatched address, assume its wrong and reset
                    if (deviceId != null)
                    {
                        // this means we have an address that leads us to the wrong device
                        if (deviceId.ToString() != Id)
                        {
                            // skip this resolution if the user has locked the ip address on this device
                            if (fromMqtt || IpLocked)
                            {
                                return;
                            }

                            // reset the ip address so it can be found again by automatic discovery
                            IpAddress = null;
                            return;
                        }

                        // we are on the correct ip address and communicating with the correct device
                        tcpClient.DeviceVerified = true;
                    }

                    AddToLastStatus(status);

                    // update the version in case the device reports it
                    if (!fromMqtt)
                    {
                        // Only TCP statuses update Version. This version is then used to encrypt
                        // TCP commands and decrypt state changes.
                        Version = status.ContainsKey("version") ? status["version"] : Version;
                    }

                    // this will represent all changes for this status packet
                    var changes = (TuyaDeviceDataPoints == null) ? null : TuyaDeviceDataPoints.ProcessUpdates(this, fromMqtt ? status["data"]["dps"] : status["dps"]);

                    // if no changes, just return
                    if (changes == null)
                    {
                        return;
                    }

                    // send all changes at once
                    TuyaDevices?.InvokeDeviceChanged(this, changes);
                }
                catch (Exception e)
                {
                    // status didn't parse, bubble up error
                    throw new ProtocolViolationException(string.Format("Count not parse status {0}", e.Message));
                }
            }
        }

        private void AddToLastStatus(Dictionary<string, object> status)
        {
            lock (_LastStatus)
            {
                // The list is trimmed before adding, so it holds up to LastStatusesToKeep entries,
                // and always the newest one.
                while (_LastStatus.Count > 0 && _LastStatus.Count >= LastStatusesToKeep)
                {
                    _LastStatus.RemoveAt(0);
                }

                _LastStatus.Add(new Tuple<DateTime, Dictionary<string, object>>(DateTime.Now, status));
            }
        }

        private byte[] BuildTcpGetStatus()
        {
            // Status requests are sent unencrypted and name the device in both gwId and devId.
            var data = JsonConvert.SerializeObject(new Dictionary<string, object> {
                { "gwId", Id },
                { "devId", Id }
            });
            var payload = TuyaNetwork.CreateUnencryptedPayload(data);
            var buffer = TuyaNetwork.ConstructBuffer(payload, TuyaDeviceCommand.TcpStatus);
            return buffer;
        }

        private byte[] BuildTcpCommand(Dictionary<string, object> dps, int protocol = int.MinValue)
        {
            Dictionary<string, object> payloadDict = new Dictionary<string, object>{
                { "t", GetTimestamp() },
                { "devId", Id },
                { "uid", "" }
            };

            if (dps != null)
            {
                payloadDict.Add("dps", dps);
            }

            if (protocol != int.MinValue)
            {
                payloadDict.Add("protocol", protocol);
            }

            var data = JsonConvert.SerializeObject(payloadDict);
            var payload = TuyaNetwork.CreateEncryptedPayload(data, LocalKey, Version);
            var buffer = TuyaNetwork.ConstructBuffer(payload, TuyaDeviceCommand.TcpCommand);
            return buffer;
        }

        private byte[] BuildMqttCommand(TuyaDeviceCommand protocol, Dictionary<string, object> dps = null, Dictionary<string, object> additionalCommandData = null)
        {
            // first build data object
            Dictionary<string, object> payloadDict = new Dictionary<string, object>{
                { "devId", Id },
            };

            if (dps != null)
            {
                payloadDict.Add("dps", dps);
            }

            // convert data into a string
            Dictionary<string, object> commandDict = new Dictionary<string, object>
                {
                    {"protocol", protocol},
                    {"t", GetTimestamp()},
                    { "data", payloadDict }
                };

            // include optional data such as firmware version.
            // even though firmware version is in the payloadDict, we add it to the top level json object when sending requests
            if (additionalCommandData != null)
            {
                foreach (KeyValuePair<string, object> kvp in additionalCommandData)
                {
                    // convert to string if not a string already
                    commandDict.Add(kvp.Key, kvp.Value.ToString());
                }

            }

            // encode the entire dictionary into json
            var data = JsonConvert.SerializeObject(commandDict);

            // MQTT payloads always use the "2.1" format whatever the device's TCP Version is, and
            // HandleMqttData decrypts with the same value. No TCP frame header is added.
            var payload = TuyaNetwork.CreateEncryptedPayload(data, LocalKey, "2.1");
            return payload;
        }

        /// <summary>
        /// There's probably a better and more appropriate place for this
        /// </summary>
        /// <returns></returns>
        private long GetTimestamp()
        {
            // Unix time in seconds, counted in UTC.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(Id).Append(',');

            sb.Append(AccountId).Append(',');
            sb.Append(IsTcpOnline).Append(',');
            sb.Append(isMqttOnline).Append(',');
            sb.Append(HasUpdates).Append(',');
            sb.Append(LastUpdateTimeUtc).Append(',');

            return sb.ToString();
        }
    }
}
