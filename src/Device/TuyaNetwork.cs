/*
 * Links a device collection to two transports: an MQTT session with a cloud broker and a UDP
 * listener for LAN beacons. It also provides static helpers that frame, encrypt and decrypt the
 * binary device protocol. StartListener launches one long-running task that connects MQTT and then
 * loops on UDP receive until StopListener cancels the shared token and disposes the client. The
 * MQTT handlers resync and resubscribe on each connect and reconnect after disconnects. Incoming
 * messages go either to a device's HandleMqttData or to account-level add, online and upgrade
 * handling. A beacon updates a known device's IP address or, when auto-creation is on, starts a
 * device creation whose task is kept in idToDevice.
 */
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Exceptions;
using MQTTnet.Implementations;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Util;

namespace TuyaSmart.Device
{
    public class TuyaNetwork : IDisposable
    {
        /// <summary>
        /// Built in the constructor with a callback that calls StopListener, so disposal cancels
        /// the listeners and disposes the MQTT client.
        /// </summary>
        protected readonly DisposeService<TuyaNetwork> DisposeService;

        public delegate TuyaDevice GetTuyaDeviceByIdCallback(string tuyaDeviceId);

        /// <summary>
        /// When non-null, ProcessTuyaUdpBeacon uses this callback in place of
        /// TuyaDevices.GetDeviceById to resolve a beacon's gwId, and a null return counts as an
        /// unknown device.
        /// </summary>
        public GetTuyaDeviceByIdCallback GetDeviceByIdCallback;


        private TuyaDevices TuyaDevices { get; set; }

        /// <summary>
        /// Null means stopped. StartListener creates it and StopListener cancels and clears it. Its
        /// token ends the UDP loop and stops reconnects from the disconnect handler.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = null;
        /// <summary>
        /// Maps a beacon's device id to the task that creates that device. It is read and written
        /// only under lock (idToDevice).
        /// </summary>
        private Dictionary<string, Task<TuyaDevice>> idToDevice;
        /// <summary>
        /// Replaced on every MqttConnect call and set to null by StopListener. MqttSend,
        /// MqttSubscribe, MqttUnsubscribe and MqttConnected all check for null before using it.
        /// </summary>
        private IMqttClient mqttClient;
        private ISet<string> mqttDeviceSubscriptions;

        /// <summary>
        /// Every framed packet starts with these four bytes and ends with TuyaPacketSuffix.
        /// ConstructBuffer writes both markers, and DecodeDeviceData rejects a packet when either
        /// one does not match.
        /// </summary>
        internal static readonly byte[] TuyaPacketPrefix = new byte[] { 0x00, 0x00, 0x55, 0xAA };
        internal static readonly byte[] TuyaPacketSuffix = new byte[] { 0x00, 0x00, 0xAA, 0x55 };

        /// <summary>
        /// Bound by UdpSearch on all interfaces, so a change takes effect only when the listeners
        /// are next started.
        /// </summary>
        public int UdpBeaconPort { get; set; } = 6666;
        /// <summary>
        /// MqttServer and MqttPort are read only when MqttConnect builds the client options.
        /// </summary>
        public string MqttServer { get; set; } = "mq.mb.tuyaus.com";
        public int MqttPort { get; set; } = 1883;
        public TimeSpan DeviceDataRescanTime { get; set; } = new TimeSpan(0, 1, 0); // 1 minute
        public TimeSpan DeviceSchemaRescanTime { get; set; } = new TimeSpan(4, 00, 0); // 4 hours
        /// <summary>
        /// Minimum gap between device resyncs triggered by MQTT connects. Because
        /// LastMqttRecyncTimeUtc starts at DateTime.MinValue, the first connect always resyncs. For
        /// example, a reconnect 3 minutes after a successful sync skips the resync, while one after
        /// 6 minutes runs it.
        /// </summary>
        public TimeSpan MinimumMqttResyncTime { get; set; } = new TimeSpan(0, 5, 0); // 5 minutes
        /// <summary>
        /// Set only when SyncDevices reports success (Item1 true), so a failed sync is tried again
        /// on the next connect.
        /// </summary>
        protected DateTime LastMqttRecyncTimeUtc = DateTime.MinValue;

        public TuyaNetwork(TuyaDevices tuyaDevices)
        {
            DisposeService = new DisposeService<TuyaNetwork>(this, ps => StopListener());
            TuyaDevices = tuyaDevices;
            cancellationTokenSource = null;
            idToDevice = new Dictionary<string, Task<TuyaDevice>>();
            mqttDeviceSubscriptions = new HashSet<string>();
            // These handlers keep MQTT subscriptions in step with the device list: added ids are
            // subscribed and removed ids unsubscribed. Before the first connect the client is null
            // and both calls do nothing; existing ids are subscribed later by the connected
            // handler.
            TuyaDevices.DevicesAdded += async (s, e) =>
            {
                await MqttSubscribe(e).ConfigureAwait(false);
            };
            TuyaDevices.DevicesRemoved += async (s, e) =>
            {
                await MqttUnsubscribe(e).ConfigureAwait(false);
            };
        }
        
        public void Dispose()
        {
            DisposeService.Dispose(true);
        }

        /// <summary>
        /// Synchronized locks on the instance, so StartListener and StopListener cannot interleave.
        /// A second call while running returns with no effect. Once StopListener has cleared the
        /// source, a new call starts fresh listeners.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StartListener()
        {
            if (cancellationTokenSource != null)
            {
                return;
            }
            cancellationTokenSource = new CancellationTokenSource();
            // LongRunning suits a task whose UDP loop runs until cancelled. The returned task is
            // discarded, so problems surface only through the console logging inside.
            _ = Task.Factory.StartNew(() => StartListeners(cancellationTokenSource.Token),
                cancellationTokenSource.Token, TaskCreationOptions.PreferFairness | TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void StopListener()
        {
            // The token is cancelled first, so the disconnect handler does not reconnect.
            if (cancellationTokenSource != null)
            {
                cancellationTokenSource.Cancel();
                cancellationTokenSource = null;
            }
            // With the field null, MqttSend returns false and MqttSubscribe/MqttUnsubscribe do
            // nothing until MqttConnect runs again.
            if (mqttClient != null)
            {
                mqttClient.Dispose();
                mqttClient = null;
            }
        }

        /// <summary>
        /// MqttConnect catches its own connection errors and returns after one attempt, so the UDP
        /// loop starts whether or not MQTT connected.
        /// </summary>
        private async Task StartListeners(CancellationToken cancellationToken)
        {
            await MqttConnect(cancellationToken).ConfigureAwait(false);
            await UdpSearch(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Creates a new client, registers the connect, disconnect and message handlers, and then
        /// makes one connection attempt. The handlers capture options and cancellationToken, so
        /// reconnects reuse the same credentials and stop once the token is cancelled.
        /// </summary>
        public async Task MqttConnect(CancellationToken cancellationToken)
        {
            var mqttFactory = new MqttClientFactory();

            mqttClient = mqttFactory.CreateMqttClient();

            // The will is a single zero byte that the broker publishes on the will topic if the
            // connection ends without a clean disconnect.
            byte[] willMessage = new byte[1];
            var applicationMessage = new MqttApplicationMessageBuilder()
                .WithTopic("tuya/smart/will")
                .WithPayload(willMessage)
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .WithRetainFlag(false)
                .Build();
            // The username joins PartnerIdentity, AccessId, "mb" and Session as shown, then
            // appends the last 16 characters of the hex string MD5(MD5(AccessId) + Ecode).
            var subMd5s = TuyaSmart.Util.MD5Util.GetMD5HexString(TuyaSmart.Util.MD5Util.GetMD5HexString(TuyaDevices.TuyaClient.AccessId) + TuyaDevices.TuyaClient.Ecode);
            var userName = TuyaDevices.TuyaClient.PartnerIdentity + "_" + TuyaDevices.TuyaClient.AccessId + "_mb_" + TuyaDevices.TuyaClient.Session + subMd5s.Substring(subMd5s.Length - 16, 16);
            var subMd5p = TuyaSmart.Util.MD5Util.GetMD5HexString(TuyaSmart.Util.MD5Util.GetMD5HexString(TuyaDevices.TuyaClient.AccessKey) + TuyaDevices.TuyaClient.Ecode);
            // The password is the middle 16 characters of MD5(MD5(AccessKey) + Ecode). For a
            // 32-character hex string the start index is 32 / 2 - 8 = 8, which takes characters 8
            // through 23.
            var password = subMd5p.Substring(subMd5p.Length / 2 - 8, 16);
            // MQTT 3.1 with a clean session means the broker keeps no subscriptions across
            // connections, which is why the connected handler subscribes again on every connect.
            var options = new MqttClientOptionsBuilder()
                .WithTcpServer(MqttServer, MqttPort)
                .WithClientId(TuyaDevices.TuyaClient.Uid)
                .WithCredentials(userName, password)
                .WithProtocolVersion(MqttProtocolVersion.V310)
                .WithCleanSession(true)
                .WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
                .WithTimeout(TimeSpan.FromSeconds(20))
                .WithWillTopic(applicationMessage.Topic)
                .WithWillPayload(willMessage)
                .WithWillQualityOfServiceLevel(applicationMessage.QualityOfServiceLevel)
                .WithWillRetain(applicationMessage.Retain)
                .Build();
            // This account-level topic carries device add, delete, online and upgrade notices. The
            // message handler rebuilds the same string to recognise it.
            var outTopic = TuyaDevices.TuyaClient.PartnerIdentity+"/mb/"+TuyaDevices.TuyaClient.Uid;

            mqttClient.ConnectedAsync += async e =>
            {
                if (DateTime.UtcNow - LastMqttRecyncTimeUtc > MinimumMqttResyncTime)
                {
                    // SyncDevices is awaited before subscribing, so GetDeviceIds below sees the
                    // refreshed device list.
                    var syncResult = await TuyaDevices.SyncDevices();
                    if (syncResult.Item1)
                    {
                        LastMqttRecyncTimeUtc = DateTime.UtcNow;
                    }
                }

                // On failure the handler forces a disconnect. Timeouts and communication errors
                // disconnect at once, and any other exception waits 10 seconds first. The
                // disconnect then passes control to DisconnectedAsync, which waits 5 more seconds
                // and reconnects unless the listener was stopped.
                int waitTimeInSeconds = 0;
                try
                {
                    // Subscribes the account topic first and then every known device's inbound
                    // topic. When both succeed, the handler returns here without disconnecting.
                    await mqttClient.SubscribeAsync(
                        new MqttTopicFilterBuilder()
                            .WithTopic(outTopic)
                            .Build()).ConfigureAwait(false);
                    var devices = TuyaDevices.GetDeviceIds();
                    await MqttSubscribe(devices).ConfigureAwait(false);
                    return;
                }
                catch (MqttCommunicationTimedOutException)
                {
                }
                catch (MqttCommunicationException)
                {
                }
                catch (Exception)
                {
                    waitTimeInSeconds = 10;
                }
                if (waitTimeInSeconds > 0)
                {
                    await Task.Delay(waitTimeInSeconds * 1000).ConfigureAwait(false);
                }
                // Runs the disconnect on a separate task so it happens outside this ConnectedAsync
                // callback, which is still executing.
                _ = Task.Run(async () =>
                {
                    await mqttClient.DisconnectAsync(new MqttClientDisconnectOptionsBuilder().Build());
                });
            };
            
            mqttClient.DisconnectedAsync += async e =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                Console.WriteLine("### DISCONNECTED WITH SERVER ###");
                // Waits 5 seconds and tries once with the same options. A failed attempt is
                // logged, except for timeouts, which are swallowed silently.
                await Task.Delay(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
                try
                {
                    await mqttClient.ConnectAsync(options).ConfigureAwait(false);
                }
                catch (MqttCommunicationTimedOutException)
                {
                }
                catch (System.AggregateException ex)
                {
                    Console.WriteLine(ex.InnerException);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                }
            };
            
            mqttClient.ApplicationMessageReceivedAsync += async e =>
            {
                try
                {
                    // Routes by topic. Per-device inbound topics go to the device, the account
                    // topic is parsed as JSON, and anything else is logged as unknown.
                    var topic = e.ApplicationMessage.Topic;

                    if (topic.StartsWith("smart/mb/in/", StringComparison.Ordinal))
                    {
                        // The device id is everything after the "smart/mb/in/" prefix. Payloads
                        // for ids unknown to TuyaDevices are dropped without logging.
                        var device = TuyaDevices.GetDeviceById(topic.Substring("smart/mb/in/".Length));
                        if (device == null)
                        {
                            return;
                        }
                        device.HandleMqttData(e.ApplicationMessage.Payload.ToArray());
                    }
                    else if (topic == TuyaDevices.TuyaClient.PartnerIdentity + "/mb/" + TuyaDevices.TuyaClient.Uid)
                    {
                        string strMessageReceived = Encoding.UTF8.GetString(e.ApplicationMessage.Payload);
                        // ExpandJson runs on the parsed dictionary before protocol, type and data
                        // are read from it.
                        Dictionary<string, dynamic> MessageReceived = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(strMessageReceived));
                        if (MessageReceived.ContainsKey("protocol") && MessageReceived.ContainsKey("data"))
                        {
                            bool handled = false;
                            // Protocol 0 acts on type add or del, protocols 1 and 3 act on type
                            // update, and protocol 9 needs only data.devId. Any other protocol, a
                            // missing field, or an unmatched type leaves handled false and reaches
                            // the log below.
                            int protocol = (int)MessageReceived["protocol"];
                            if (protocol == 0 && MessageReceived["data"].ContainsKey("devId") && MessageReceived.ContainsKey("type"))
                            {
                                switch (MessageReceived["type"].ToString())
                                {
                                    case "add":
                                        // Both add and del schedule the same AddDevices run, a
                                        // full resync after a 10-second delay, on a background
                                        // task so this handler returns at once.
                                        _ = Task.Run(AddDevices);
                                        handled = true;
                                        break;
                                    case "del":
                                        _ = Task.Run(AddDevices);
                                        handled = true;
                                        break;
                                }
                            }
                            else if (protocol == 1 && MessageReceived["data"].ContainsKey("devId") && MessageReceived.ContainsKey("type"))
                            {
                                switch (MessageReceived["type"].ToString())
                                {
                                    case "update":
                                        TuyaDevice device = TuyaDevices.GetDeviceById(MessageReceived["data"]["devId"]);
                                        if (device == null)
                                        {
                                            return;
                                        }
                                        bool updated = false;
                                        // A missing online field leaves IsMqttOnline unchanged. A
                                        // value that Boolean.TryParse rejects breaks out with
                                        // handled false, so the message is logged even if verSw is
                                        // also present.
                                        if (MessageReceived["data"].ContainsKey("online"))
                                        {
                                            if (Boolean.TryParse(MessageReceived["data"]["online"].ToString(), out bool online))
                                            {
                                                device.IsMqttOnline = online;
                                                updated = true;
                                            }
                                            else
                                            {
                                                break;
                                            }
                                        }
                                        // verSw alone marks the message handled but changes
                                        // nothing on the device.
                                        if (MessageReceived["data"].ContainsKey("verSw"))
                                        {
                                            updated = true;
                                        }
                                        handled = updated;
                                        break;
                                }
                            }
                            else if (protocol == 3 && MessageReceived["data"].ContainsKey("devId") && MessageReceived.ContainsKey("type"))
                            {
                                switch (MessageReceived["type"].ToString())
                                {
                                    case "update":
                                        TuyaDevice device = TuyaDevices.GetDeviceById(MessageReceived["data"]["devId"]);
                                        if (device == null)
                                        {
                                            return;
                                        }
                                        if (MessageReceived["data"].ContainsKey("verSw"))
                                        {
                                            // Only a device in the UPGRADING state has its update
                                            // info reset and triggers a resync. In any other state
                                            // the message still counts as handled.
                                            if (device.HasUpdates == TuyaDeviceUpgradeStatus.UPGRADING)
                                            {
                                                device.ResetUpdateInfo();
                                                _ = Task.Run(UpdateDevices);
                                            }
                                            handled = true;
                                        }
                                        break;
                                }
                            }
                            else if (protocol == 9 && MessageReceived["data"].ContainsKey("devId"))
                            {
                                // Marked handled so it is not logged, and no device state changes.
                                handled = true;
                            }
                            if (!handled)
                            {
                                Console.WriteLine("### RECEIVED PARTIALLY KNOWN APPLICATION MESSAGE ###");
                                Console.WriteLine($"+ Topic = {e.ApplicationMessage.Topic}");
                                Console.WriteLine($"+ Payload = {Encoding.UTF8.GetString(e.ApplicationMessage.Payload)}");
                                Console.WriteLine($"+ QoS = {e.ApplicationMessage.QualityOfServiceLevel}");
                                Console.WriteLine($"+ Retain = {e.ApplicationMessage.Retain}");
                                Console.WriteLine();
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("### RECEIVED UNKNOWN APPLICATION MESSAGE ###");
                        Console.WriteLine($"+ Topic = {e.ApplicationMessage.Topic}");
                        Console.WriteLine($"+ Payload = {Encoding.UTF8.GetString(e.ApplicationMessage.Payload)}");
                        Console.WriteLine($"+ QoS = {e.ApplicationMessage.QualityOfServiceLevel}");
                        Console.WriteLine($"+ Retain = {e.ApplicationMessage.Retain}");
                        Console.WriteLine();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure while parsing or dispatching, such as invalid JSON or a missing
                    // nested key, is logged here and does not propagate out of the client's
                    // callback.
                    Console.WriteLine("mqttClient.ApplicationMessageReceived exception: " + ex);
                }
            };
            try
            {
                // A failed first attempt is logged (timeouts silently) and the method still
                // returns normally.
                await mqttClient.ConnectAsync(options).ConfigureAwait(false);
            }
            catch (MqttCommunicationTimedOutException)
            {
            }
            catch (System.AggregateException ex)
            {
                Console.WriteLine(ex.InnerException);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Waits 10 seconds, then resyncs the whole device list. The sync result is ignored and
        /// LastMqttRecyncTimeUtc is not updated.
        /// </summary>
        private async Task AddDevices()
        {
            await Task.Delay(10000);

            await TuyaDevices.SyncDevices();
        }

        /// <summary>
        /// Resyncs immediately after an upgrade notice and ignores the result.
        /// </summary>
        private async Task UpdateDevices()
        {
            await TuyaDevices.SyncDevices();
        }
        
        internal bool MqttConnected
        {
            get
            {
                return mqttClient != null && mqttClient.IsConnected;
            }
        }

        /// <summary>
        /// Publishes with QoS AtLeastOnce to topic, or to "smart/mb/out/" + devId when topic is
        /// null or empty. Returns true once PublishAsync completes. Returns false when the client
        /// is missing or disconnected, or when the publish throws AggregateException; other
        /// exceptions reach the caller.
        /// </summary>
        internal async Task<bool> MqttSend(string topic, string devId, byte[] payload)
        {
            if (mqttClient != null && mqttClient.IsConnected)
            {
                MqttApplicationMessage applicationMessage;
                if (string.IsNullOrEmpty(topic))
                {
                    applicationMessage = new MqttApplicationMessageBuilder()
                         .WithTopic("smart/mb/out/" + devId)
                         .WithPayload(payload)
                         .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                         .Build();
                }
                else
                {
                    applicationMessage = new MqttApplicationMessageBuilder()
                         .WithTopic(topic)
                         .WithPayload(payload)
                         .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                         .Build();
                }
                try
                {
                    await mqttClient.PublishAsync(applicationMessage).ConfigureAwait(false);
                    return true;
                }
                catch (System.AggregateException ex)
                {
                    Console.WriteLine(ex.InnerException);
                }
            }
            return false;
        }

        /// <summary>
        /// Sends one SUBSCRIBE request holding an inbound filter for every id, and does nothing
        /// before the first connect or for an empty collection. Cancellation and communication
        /// errors are swallowed, so a failed subscription is not reported and is tried again only
        /// when the connected handler next runs.
        /// </summary>
        private async Task MqttSubscribe(ICollection<string> devices)
        {
            try
            {
                if (mqttClient == null)
                {
                    return;
                }
                if (devices.Count == 0)
                {
                    return;
                }
                var devicePayloadLists = new MqttClientSubscribeOptionsBuilder();
                foreach (string devId in devices)
                {
                    devicePayloadLists.WithTopicFilter(
                        new MqttTopicFilterBuilder()
                            .WithTopic("smart/mb/in/" + devId)
                            .WithAtLeastOnceQoS()
                            .Build());
                }
                await mqttClient.SubscribeAsync(devicePayloadLists.Build()).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
            catch (MqttCommunicationException)
            {
            }
        }

        /// <summary>
        /// Works like MqttSubscribe but sends one UNSUBSCRIBE request, with the same null, empty
        /// and exception rules.
        /// </summary>
        private async Task MqttUnsubscribe(ICollection<string> devices)
        {
            try
            {
                if (mqttClient == null)
                {
                    return;
                }
                if (devices.Count == 0)
                {
                    return;
                }
                var toRemove = new MqttClientUnsubscribeOptionsBuilder();

                foreach (string devId in devices)
                {
                    toRemove.WithTopicFilter("smart/mb/in/" + devId);
                }
                await mqttClient.UnsubscribeAsync(toRemove.Build()).ConfigureAwait(false);
            }
            catch (TaskCanceledException)
            {
            }
            catch (MqttCommunicationException)
            {
            }
        }

        /// <summary>
        /// Binds all interfaces on UdpBeaconPort with address sharing allowed, then handles
        /// datagrams one at a time until the token is cancelled. Returns the number of datagrams
        /// passed to ProcessTuyaUdpBeacon.
        /// </summary>
        private async Task<long> UdpSearch(CancellationToken cancellationToken)
        {
            long packetsReceived = 0;
            try
            {
                using (UdpClient udpClient = new UdpClient())
                {
                    udpClient.ExclusiveAddressUse = false;
                    udpClient.EnableBroadcast = true;
                    udpClient.Client.SendTimeout = 2000;
                    udpClient.Client.ReceiveTimeout = 4000;
                    udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, UdpBeaconPort));

                    while (!cancellationToken.IsCancellationRequested)
                    {
                        var result = await udpClient.ReceiveAsync().WithCancellation(cancellationToken).ConfigureAwait(false);
                        // Re-checks the token so a datagram that completes after cancellation was
                        // requested is not processed.
                        if (!cancellationToken.IsCancellationRequested)
                        {
                            ProcessTuyaUdpBeacon(result);
                            ++packetsReceived;
                        }
                    }
                }
            }
            catch
            {
            }

            return packetsReceived;
        }

        private void ProcessTuyaUdpBeacon(UdpReceiveResult result)
        {
            // Ignore small UDP packets
            if (result.Buffer.Length < 24)
            {
                return;
            }

            try
            {
                (int command, string payload) = DecodeDeviceData(result.Buffer);
                
                // Only frames carrying the UDP command are parsed as JSON beacons; frames with any
                // other command are ignored.
                if (command == (int)TuyaDeviceCommand.UDP)
                {
                    var tuyaDeviceData = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(payload);
                    // gwId is used as the device id, and beacons without it are ignored.
                    if (tuyaDeviceData.ContainsKey("gwId"))
                    {
                        string tuyaDeviceId = tuyaDeviceData["gwId"].ToString();
                        TuyaDevice dev;
                        if (GetDeviceByIdCallback != null)
                        {
                            dev = GetDeviceByIdCallback(tuyaDeviceId);
                        }
                        else
                        {
                            dev = TuyaDevices.GetDeviceById(tuyaDeviceId);
                        }
                        if (dev != null)
                        {
                            // The address is replaced when the device has none, or when it has
                            // received no TCP data for over 10 seconds (for example, last data 12
                            // s ago). Math.Abs also covers a LastTcpDataReceivedTime in the
                            // future. A known device with recent TCP data does not return here and
                            // falls through to the creation path below.
                            if (dev.IpAddress == null || (dev.IpAddress != null && Math.Abs((DateTime.UtcNow - dev.LastTcpDataReceivedTime).TotalSeconds) > 10))
                            {
                                dev.IpAddress = null;
                                dev.IpAddress = result.RemoteEndPoint.Address.ToString();
                                return;
                            }
                        }
                        if (!TuyaDevices.AutoCreateDevices)
                        {
                            return;
                        }
                        // Creation is skipped only when an earlier task for this id finished
                        // without faulting and returned a non-null device. A missing entry, a
                        // faulted task, a null result or a task still running all start a new
                        // CreateDeviceFromBeacon call, which replaces the stored task.
                        lock (idToDevice)
                        {
                            if (idToDevice.ContainsKey(tuyaDeviceId))
                            {
                                var task = idToDevice[tuyaDeviceId];
                                if (!task.IsFaulted && task.IsCompleted && task.Result != null)
                                {
                                    // Device created already
                                    return;
                                }
                            }
                            idToDevice[tuyaDeviceId] = TuyaDevices.CreateDeviceFromBeacon(tuyaDeviceData, result.RemoteEndPoint.Address.ToString());
                        }
                    }
                }
            }
            catch (ProtocolViolationException)
            {
                // Not a valid Tuya UDP packet
            }
            catch (Exception)
            {
            }
        }

        #region protocol

        #region decode

        /// <summary>
        /// Decode a UDP packet from Tuya device into its command and UTF-8 payload
        /// </summary>
        /// <param name="data">Raw UDP packet</param>
        /// <returns>Command number and payload string</returns>
        internal static (int command, string payload) DecodeDeviceData(byte[] data)
        {
            // Layout read here: a 4-byte prefix, 4 unread bytes, the command at offset 8, the body
            // length at 12, 4 skipped bytes at 16, the payload from 20, then CRC and suffix in the
            // last 8 bytes. The 24-byte minimum is only a floor; the exact length check comes
            // below.
            if (data.Length < 24)
            {
                throw new ProtocolViolationException("Buffer to small to process");
            }
            if (!TuyaPacketPrefix.SequenceEqual(data.Take(4).ToArray()))
            {
                throw new ProtocolViolationException("Invalid prefix");
            }
            if (!TuyaPacketSuffix.SequenceEqual(data.Skip(data.Length - 4).Take(4).ToArray()))
            {
                throw new ProtocolViolationException("Invalid suffix");
            }
            // The CRC32 over every byte before the last 8 must equal the 4 big-endian bytes stored
            // at length - 8.
            if (!Crc32.UInt32ToBigEndianBytes(Crc32.Compute(data, data.Length - 8)).SequenceEqual(data.Skip(data.Length - 8).Take(4).ToArray()))
            {
                throw new ProtocolViolationException("Invalid crc32");
            }
            // Fields are big-endian, so the four bytes are reversed before BitConverter.ToInt32 to
            // read them correctly on a little-endian host.
            int command = BitConverter.ToInt32(data.Skip(8).Take(4).Reverse().ToArray(), 0);
            int bodyLength = BitConverter.ToInt32(data.Skip(12).Take(4).Reverse().ToArray(), 0);
            // bodyLength counts everything after the 16-byte header: the 4 skipped bytes, the
            // payload, the CRC and the suffix. For example, a 50-byte payload gives bodyLength 4 +
            // 50 + 8 = 62 and a 78-byte datagram, with the payload at bytes 20 to 69.
            if (data.Length != 16 + bodyLength)
            {
                throw new ProtocolViolationException("Invalid read buffer length");
            }
            return (command, Encoding.UTF8.GetString(data.Skip(20).Take(bodyLength - 12).ToArray()));
        }

        /// <summary>
        /// Encode device data in Json format for a Tuya Device without encryption
        /// </summary>
        /// <param name="data">Json string with device command and data</param>
        /// <returns>Encoded string command package</returns>
        internal static byte[] CreateUnencryptedPayload(string data)
        {
            // Applies no framing or encryption and returns the UTF-8 bytes of the JSON as they
            // are.
            return Encoding.UTF8.GetBytes(data);
        }

        /// <summary>
        /// Encrypt device data in Json format for a Tuya Device
        /// </summary>
        /// <param name="data">Json string with device command and data</param>
        /// <param name="localKey">AES encryption key provided by Tuya</param>
        /// <param name="version">Protocol version provided by Tuya</param>
        /// <returns>Encoded string command package</returns>
        internal static byte[] CreateEncryptedPayload(string data, string localKey, string version)
        {
            // Both checks throw before any cryptographic work is done.
            if (string.IsNullOrEmpty(localKey) || string.IsNullOrEmpty(version))
            {
                throw new ProtocolViolationException("LocalKey and Version required for encryption");
            }
            Byte[] encryptedBytes = Encoding.UTF8.GetBytes(data);
            // Uses AES in ECB mode with the UTF-8 bytes of localKey as the key, so localKey must
            // encode to 16, 24 or 32 bytes or setting Key throws. Padding is the AesManaged
            // default, PKCS7.
            var aesCrypto = new AesManaged
            {
                Mode = CipherMode.ECB,
                Key = Encoding.UTF8.GetBytes(localKey)
            };
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesCrypto.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                    // Closing the CryptoStream flushes the final padded block into memoryStream,
                    // so ToArray must be called after Close.
                    cryptoStream.Close();
                    encryptedBytes = memoryStream.ToArray();
                }
            }

            var encryptedText = Convert.ToBase64String(encryptedBytes);
            byte[] combinedBytes;
            // The signed string differs only in the tag name: lpv for 3.1 and pv for 2.1. Any
            // other version returns an empty array instead of throwing.
            if (version == "3.1")
            {
                combinedBytes = Encoding.UTF8.GetBytes(string.Format("data={0}||lpv={1}||", encryptedText, version));
            }
            else if (version == "2.1")
            {
                combinedBytes = Encoding.UTF8.GetBytes(string.Format("data={0}||pv={1}||", encryptedText, version));
            }
                else
            {
                return new byte[0];
            }
            // The signature is the MD5 of the signed string followed by the key bytes, as
            // lowercase hex, characters 8 to 23. The output is the version, then those 16
            // characters, then the base64 ciphertext. For example, with "3.1" the first 3
            // characters are the version and the next 16 are the signature.
            using (MD5 md5 = MD5.Create())
            {
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    memoryStream.Write(combinedBytes, 0, combinedBytes.Length);
                    memoryStream.Write(aesCrypto.Key, 0, aesCrypto.Key.Length);
                    string md5Str = ArrayToHex(md5.ComputeHash(memoryStream.ToArray())).Substring(8, 16);
                    return Encoding.UTF8.GetBytes(string.Format("{0}{1}{2}", version, md5Str, encryptedText));
                }
            }
        }

        /// <summary>
        /// Decrypt Tuya device data  packet
        /// </summary>
        /// <param name="encryptedData">Encrypted Tuya command data</param>
        /// <param name="localKey">AES encryption key provided by Tuya</param>
        /// <param name="version">Protocol version provided by Tuya</param>
        /// <returns>Json command string or empty string</returns>
        internal static string DecryptDeviceData(string encryptedData, string localKey, string version)
        {
            if (string.IsNullOrEmpty(localKey) || string.IsNullOrEmpty(version))
            {
                throw new ProtocolViolationException("LocalKey and Version required for decryption");
            }
            try
            {
                // Data that already looks like a JSON object is treated as plaintext and returned
                // without checking the key or signature.
                if (encryptedData.StartsWith("{", StringComparison.Ordinal) && encryptedData.EndsWith("}", StringComparison.Ordinal))
                {
                    return encryptedData;
                }
                // Follows the layout CreateEncryptedPayload produces: skips version.Length + 16
                // characters of version and signature, then base64-decodes the rest. For version
                // "3.1" the ciphertext starts at index 19.
                Byte[] encryptedBytes = Convert.FromBase64String(encryptedData.Substring(version.Length + 16));
                var aesCrypto = new AesManaged
                {
                    Mode = CipherMode.ECB,
                    Key = Encoding.UTF8.GetBytes(localKey),
                    Padding = PaddingMode.PKCS7
                };
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    using (CryptoStream cryptoStream = new CryptoStream(memoryStream, aesCrypto.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cryptoStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                        cryptoStream.Close();
                        encryptedBytes = memoryStream.ToArray();
                    }
                }
                var decryptedData = Encoding.UTF8.GetString(encryptedBytes);
                // The signature is recomputed from the ciphertext text, the version prefix found
                // in the data (not the version argument) and localKey, and it must equal the 16
                // characters after that prefix. Decryption runs first, so a wrong key usually
                // fails earlier with a padding error.
                var checksum = encryptedData.Substring(version.Length, 16);
                var stringForMD5 = string.Empty;
                if (version == "3.1")
                {
                    stringForMD5 = "data=" + encryptedData.Substring(version.Length + 16) + "||lpv=" + encryptedData.Substring(0, version.Length) + "||" + localKey;
                }
                else if (version == "2.1")
                {
                    stringForMD5 = "data=" + encryptedData.Substring(version.Length + 16) + "||pv=" + encryptedData.Substring(0, version.Length) + "||" + localKey;
                }
                else
                {
                    // Unknown versions return an empty string instead of throwing.
                    return String.Empty;
                }
                var md5String = MD5Util.GetMD5HexString(stringForMD5).Substring(8, 16);
                if (checksum != md5String)
                {
                    throw new ProtocolViolationException("Data MD5 checksums do not match.");
                }
                return decryptedData;
            }
            catch (ProtocolViolationException)
            {
                // ProtocolViolationException is rethrown unchanged, and any other failure, such as
                // bad base64 or bad padding, becomes one with a generic message. Callers therefore
                // see only ProtocolViolationException from this method.
                throw;
            }
            catch (Exception)
            {
                throw new ProtocolViolationException("Could not decrypt data.");
            }
        }

        #endregion

        #region encode

        /// <summary>
        /// Encode a UDP packet to Tuya device
        /// </summary>
        /// <param name="data">Json command data</param>
        /// <param name="command">UDP command number from Tuya</param>
        /// <returns>Encoded UDP command packet</returns>
        internal static byte[] ConstructBuffer(byte[] data, TuyaDeviceCommand command)
        {
            // The sequence is not really important, no need for thread safety here, just set a number that was not used before
            byte[] sequence = BigEndianUint32(0);
            // Header fields are written big-endian through BigEndianUint32.
            byte[] commandBytes = BigEndianUint32((UInt32)command);
            byte[] checksum = BigEndianUint32(0); //to be set on last step
            // The length field counts the payload plus CRC and suffix, which is 8 bytes more than
            // data. For example, 30 bytes of data give a length field of 38 and a 54-byte packet.
            byte[] dataLength = BigEndianUint32((UInt32)(data.Length + checksum.Length + TuyaPacketSuffix.Length));

            using (MemoryStream memoryStream = new MemoryStream())
            {
                memoryStream.Write(TuyaPacketPrefix, 0, TuyaPacketPrefix.Length);
                memoryStream.Write(sequence, 0, sequence.Length);
                memoryStream.Write(commandBytes, 0, commandBytes.Length);
                memoryStream.Write(dataLength, 0, sizeof(UInt32));
                // Empty data writes nothing here, giving a 24-byte packet whose length field is 8.
                if (data.Length > 0)
                {
                    memoryStream.Write(data, 0, data.Length);
                }
                // Zero placeholder that SetCrc32 later overwrites in place.
                memoryStream.Write(checksum, 0, checksum.Length);
                memoryStream.Write(TuyaPacketSuffix, 0, TuyaPacketSuffix.Length);
                return SetCrc32(memoryStream.ToArray());
            }
        }

        /// <summary>
        /// Returns the four bytes most-significant first, so 7 becomes 00 00 00 07. BitConverter's
        /// output is reversed only on little-endian hosts.
        /// </summary>
        private static byte[] BigEndianUint32(uint value)
        {
            byte[] result = BitConverter.GetBytes(value);
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(result);
            }
            return result;
        }

        /// <summary>
        /// Hashes every byte except the last 8 (the CRC slot and the suffix) and writes the four
        /// hash bytes into the CRC slot in the order ComputeHash returns them. The input array
        /// itself is modified and returned, and inputs under 8 bytes throw because they have no
        /// slot.
        /// </summary>
        private static byte[] SetCrc32(byte[] payloadOriginal)
        {
            // Verify buffer is large enough to hold checksum without allocating more
            if (payloadOriginal.Length < 8)
            {
                throw new ArgumentException("Payload buffer too small to add CRC32");
            }
            using (Crc32 crc32Algorithm = new Crc32())
            {
                byte[] newPayload = new byte[payloadOriginal.Length - 8];
                Array.Copy(payloadOriginal, 0, newPayload, 0, payloadOriginal.Length - 8);
                byte[] hash = crc32Algorithm.ComputeHash(newPayload);
                payloadOriginal[payloadOriginal.Length - 8] = hash[0];
                payloadOriginal[payloadOriginal.Length - 7] = hash[1];
                payloadOriginal[payloadOriginal.Length - 6] = hash[2];
                payloadOriginal[payloadOriginal.Length - 5] = hash[3];
            }
            return payloadOriginal;
        }
        #endregion

        #region helpers

        /// <summary>
        /// Produces lowercase hex with no separators, two characters per byte, so {0xAB, 0x01}
        /// gives "ab01". CreateEncryptedPayload takes characters 8 to 23 of an MD5 digest from this
        /// output.
        /// </summary>
        private static string ArrayToHex(byte[] arr)
        {
            // From https://stackoverflow.com/questions/623104/byte-to-hex-string/3974535#3974535
            return BitConverter.ToString(arr).Replace("-", string.Empty).ToLower();
        }

        #endregion

        #endregion
    }
}
