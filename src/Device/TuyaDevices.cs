/*
 * Keeps a registry of known devices keyed by id, along with cached device, product and upgrade
 * data, and keeps that registry in step with the cloud device list and with beacons seen on the
 * local network. SyncDevices compares the cloud list with the local ids. It disposes and drops
 * devices that are gone, creates new ones, fetches product and upgrade data, and copies local key,
 * online state and software version onto each device. CreateDeviceFromBeacon builds a device from
 * a beacon and checks the registry again after each await. Downloads go through per-key task maps,
 * so concurrent callers share one in-flight request. Results go into caches that SaveDevices and
 * LoadDevices write to and read from a stream.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using TuyaSmart.Cloud.Model;
using TuyaSmart.Util;

namespace TuyaSmart.Device
{
    public class TuyaDevices : IDisposable
    {
        public TuyaClient TuyaClient { get; private set; }

        public TuyaNetwork TuyaNetwork { get; private set; }

        public event EventHandler<ICollection<string>> DevicesAdded;
        public event EventHandler<ICollection<string>> DevicesRemoved;
        /// <summary>
        /// Item1 is true when the sync found any cloud-only or local-only id, and Item2 is the raw
        /// JSON the sync worked from.
        /// </summary>
        public event EventHandler<Tuple<bool, string>> DevicesSynchronized;
        /// <summary>
        /// Carries the failure count after it has been incremented, so the first failure reports 1.
        /// </summary>
        public event EventHandler<long> DevicesSynchronizationFailed;
        public event EventHandler<ICollection<string>> DevicesLoaded;
        public event EventHandler<Exception> ExceptionOccured;
        public event EventHandler<IList<Tuple<int, object, object>>> DeviceChangedEvent;
        public event EventHandler<Boolean> DeviceConnectionChangedEvent;

        /// <summary>
        /// Counts completed runs of the inner SyncDevices and is returned as the fifth tuple
        /// element on every path.
        /// </summary>
        public long SynchronizationSuccessCount { get; private set; } = 0;
        public long SyncronizationFailureCount { get; private set; } = 0;

        public bool AutoCreateDevices { get; set;} = false;

        [NonSerialized] private readonly DisposeService<TuyaDevices> DisposeService;
        /// <summary>
        /// How long a device may go without a status update before a sync with an empty cloud list
        /// drops it.
        /// </summary>
        static private readonly TimeSpan TuyaDeviceTimeoutTime = TimeSpan.FromHours(24);
        /// <summary>
        /// A cached product info younger than this is served without a network request.
        /// </summary>
        static private readonly TimeSpan ProductInfoDownloadTimeoutTime = TimeSpan.FromHours(24);
        /// <summary>
        /// A cached upgrade list younger than this is served without a network request.
        /// </summary>
        static private readonly TimeSpan ProductUpgradeDownloadTimeoutTime = TimeSpan.FromHours(8);
        /// <summary>
        /// Written as the first value of a saved cache; LoadDevices rejects a stream whose first
        /// value differs.
        /// </summary>
        public readonly Int64 serialVersionUID = 1008;

        public CancellationToken CancellationToken { get; private set; }
        
        /// <summary>
        /// In-flight or last-finished download tasks per key, so concurrent callers for one key
        /// await the same request.
        /// </summary>
        [NonSerialized] private Dictionary<string, Task<Dictionary<string, object>>> productInfosTasks;
        [NonSerialized] private Dictionary<string, Task<Dictionary<string, object>>> deviceInfosTasks;
        [NonSerialized] private Dictionary<string, Task<List<Dictionary<string, object>>>> deviceUpgradeTasks;
        /// <summary>
        /// Device id to device. The dictionary is also the lock for every read and write of the
        /// registry.
        /// </summary>
        private Dictionary<string, TuyaDevice> idToDevice;
        /// <summary>
        /// Raw device data per device id, filled either from the cloud list entry during sync or
        /// from a device data request. RequestDeviceTask serves it with no expiry.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> deviceInfos;
        /// <summary>
        /// Product info per product key. Its lock also guards productInfosTimeStamps.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> productInfos;
        /// <summary>
        /// Time of the last successful product info download. Its absence or age forces a new
        /// request.
        /// </summary>
        private Dictionary<string, DateTime> productInfosTimeStamps;
        private Dictionary<string, List<Dictionary<string, object>>> upgradeInfos;
        private Dictionary<string, DateTime> upgradeInfosTimeStamps;
        /// <summary>
        /// (Id, LocalKey) pairs that NotifyRemoveDevice records. Tuple equality compares by value,
        /// so a sync matches a device only if both strings are the same.
        /// </summary>
        private ISet<Tuple<string, string>> recentlyRemovedDevices;

        #region Devices
        /// <summary>
        /// Builds the empty caches. The dispose callback only captures this and reads the fields
        /// when disposal runs.
        /// </summary>
        private TuyaDevices(CancellationToken cancellationToken)
        {
            // Disposes the client first, then waits out product and device info downloads,
            // swallowing whatever they throw. Then it disposes the network and each device, and
            // nulls the caches, so any later call on this instance throws.
            DisposeService = new DisposeService<TuyaDevices>(this, (ps) =>
            {
                if (this.TuyaClient != null)
                {
                    this.TuyaClient.Dispose();
                }

                foreach (Task<Dictionary<string, object>> task in productInfosTasks.Values)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch { }
                }
                foreach (Task<Dictionary<string, object>> task in deviceInfosTasks.Values)
                {
                    try
                    {
                        task.Wait();
                    }
                    catch { }
                }

                this.TuyaClient = null;
                if (this.TuyaNetwork != null) { this.TuyaNetwork.Dispose(); }
                this.TuyaNetwork = null;
                productInfosTasks = null;
                deviceInfosTasks = null;
                // A device that throws while disposing is reported through ExceptionOccured, and
                // the loop goes on to the rest.
                foreach (TuyaDevice device in idToDevice.Values)
                {
                    try
                    {
                        device.Dispose();
                    }
                    catch (Exception error)
                    {
                        ExceptionOccured?.Invoke(this, error);
                    }
                }
                idToDevice = null;
                deviceInfos = null;
                productInfos = null;
                upgradeInfos = null;
            });
            CancellationToken = cancellationToken;
            productInfosTasks = new Dictionary<string, Task<Dictionary<string, object>>>();
            deviceInfosTasks = new Dictionary<string, Task<Dictionary<string, object>>>();
            deviceUpgradeTasks = new Dictionary<string, Task<List<Dictionary<string, object>>>>();
            idToDevice = new Dictionary<string, TuyaDevice>();
            deviceInfos = new Dictionary<string, Dictionary<string, object>>();
            productInfos = new Dictionary<string, Dictionary<string, object>>();
            productInfosTimeStamps = new Dictionary<string, DateTime>();
            upgradeInfos = new Dictionary<string, List<Dictionary<string, object>>>();
            upgradeInfosTimeStamps = new Dictionary<string, DateTime>();
            recentlyRemovedDevices = new HashSet<Tuple<string, string>>();
        }

        /// <summary>
        /// The chained constructor runs first, so the caches exist before TuyaNetwork receives this
        /// instance.
        /// </summary>
        public TuyaDevices(TuyaClient tuyaClient, CancellationToken cancellationToken) : this(cancellationToken)
        {
            this.TuyaClient = tuyaClient;
            this.TuyaNetwork = new TuyaNetwork(this);
        }

        public void Dispose()
        {
            DisposeService.Dispose(true);
        }
        #endregion

        #region Save and Load
        /// <summary>
        /// Returns the number of devices written, or -1 after any exception. The exception is only
        /// written to the console, and the stream may already hold part of the data.
        /// </summary>
        public int SaveDevices(System.IO.Stream saveToStream)
        {
            try
            {
                System.Runtime.Serialization.IFormatter formatter
                   = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

                // The four locks are taken in the same order as in LoadDevices; SyncDevices also
                // takes idToDevice before deviceInfos. Taking them in another order could deadlock
                // against those methods. The timestamp maps are covered by the productInfos and
                // upgradeInfos locks.
                lock (idToDevice)
                lock (deviceInfos)
                lock (productInfos)
                lock (upgradeInfos)
                {
                    // Order of writes is the format: LoadDevices reads the same seven values in
                    // this exact sequence.
                    formatter.Serialize(saveToStream, serialVersionUID);
                    formatter.Serialize(saveToStream, idToDevice);
                    formatter.Serialize(saveToStream, deviceInfos);
                    formatter.Serialize(saveToStream, productInfos);
                    formatter.Serialize(saveToStream, productInfosTimeStamps);
                    formatter.Serialize(saveToStream, upgradeInfos);
                    formatter.Serialize(saveToStream, upgradeInfosTimeStamps);
                    return idToDevice.Count;
                }
            }
            catch (Exception error)
            {
                Console.WriteLine("Exception saving cache: " + error.Message + " " + error.StackTrace);
            }
            return -1;
        }

        /// <summary>
        /// Returns the ids of the loaded devices (empty if the cache held none) or null after any
        /// exception, including a version mismatch or a type the binder refuses.
        /// </summary>
        public List<string> LoadDevices(System.IO.Stream loadFromStream)
        {
            try
            {
                System.Runtime.Serialization.IFormatter formatter
                   = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                // Passes this instance in the streaming context so objects being deserialized can
                // reach it.
                formatter.Context = new StreamingContext(StreamingContextStates.Persistence, this);
                formatter.Binder = new DeviceCacheBinder();

                List<string> IdsLoaded = new List<string>();

                lock (idToDevice)
                lock (deviceInfos)
                lock (productInfos)
                lock (upgradeInfos)
                {
                    // The first value must match serialVersionUID, 1008, or the load stops before
                    // any live state is touched.
                    if ((Int64)formatter.Deserialize(loadFromStream) != this.serialVersionUID)
                    {
                        throw new SerializationException("Version mistmatch");
                    }
                    // All six collections are read into locals first, so a failure partway through
                    // leaves the current caches unchanged.
                    Dictionary<string, TuyaDevice> savedIdToDevice = (Dictionary<string, TuyaDevice>)formatter.Deserialize(loadFromStream);
                    Dictionary<string, Dictionary<string, object>> savedDeviceInfos = (Dictionary<string, Dictionary<string, object>>)formatter.Deserialize(loadFromStream);
                    Dictionary<string, Dictionary<string, object>> savedProductInfos = (Dictionary<string, Dictionary<string, object>>)formatter.Deserialize(loadFromStream);
                    Dictionary<string, DateTime> savedProductInfosTimeStamps = (Dictionary<string, DateTime>)formatter.Deserialize(loadFromStream);
                    Dictionary<string, List<Dictionary<string, object>>> savedUpgradeInfos = (Dictionary<string, List<Dictionary<string, object>>>)formatter.Deserialize(loadFromStream);
                    Dictionary<string, DateTime> savedUpgradeInfosTimeStamps = (Dictionary<string, DateTime>)formatter.Deserialize(loadFromStream);

                    this.idToDevice.ClearAndAddRange(savedIdToDevice);
                    this.deviceInfos.ClearAndAddRange(savedDeviceInfos);
                    this.productInfos.ClearAndAddRange(savedProductInfos);
                    this.productInfosTimeStamps.ClearAndAddRange(savedProductInfosTimeStamps);
                    this.upgradeInfos.ClearAndAddRange(savedUpgradeInfos);
                    this.upgradeInfosTimeStamps.ClearAndAddRange(savedUpgradeInfosTimeStamps);

                    // Deserialized devices get the back-reference to this instance set here.
                    foreach (TuyaDevice device in this.idToDevice.Values)
                    {
                        device.TuyaDevices = this;
                        IdsLoaded.Add(device.Id);
                    }
                }

                // The event is raised outside the four locks. CheckMonitoring then runs on each
                // device under the registry lock.
                if (IdsLoaded.Count > 0)
                {
                    DevicesLoaded?.Invoke(this, IdsLoaded);

                    lock (idToDevice)
                    {
                        foreach (TuyaDevice device in idToDevice.Values)
                        {
                            device.CheckMonitoring();
                        }
                    }
                }

                return IdsLoaded;
            }
            catch (Exception error)
            {
                Console.WriteLine("Exception loading cache: " + error.Message + " " + error.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Lets a cache stream build only the types that SaveDevices writes: this library's own,
        /// primitives, strings, dates and bit arrays, and the collections, tuples and comparers
        /// that hold them. Any other type stops the load.
        /// </summary>
        private sealed class DeviceCacheBinder : SerializationBinder
        {
            private static readonly HashSet<Type> cacheTypes = new HashSet<Type>()
            {
                typeof(object), typeof(string), typeof(DateTime), typeof(System.Collections.BitArray),
                typeof(Dictionary<,>), typeof(List<>), typeof(HashSet<>), typeof(KeyValuePair<,>), typeof(Tuple<,>),
                typeof(System.Collections.ObjectModel.ReadOnlyCollection<>), EqualityComparer<int>.Default.GetType().GetGenericTypeDefinition()
            };

            /// <summary>
            /// Resolves the assembly-qualified name and accepts it only if IsCacheType approves, so
            /// an unknown or unlisted type ends the whole load with a SerializationException.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsCacheType(type))
                {
                    throw new SerializationException("Type not allowed in a device cache: " + typeName);
                }
                return type;
            }

            /// <summary>
            /// Checks a constructed generic by its definition and recursively by every argument.
            /// For example, Dictionary&lt;string, List&lt;Dictionary&lt;string, object&gt;&gt;&gt;
            /// passes because Dictionary&lt;,&gt;, string, List&lt;&gt; and Dictionary&lt;string,
            /// object&gt; each pass.
            /// </summary>
            private static bool IsCacheType(Type type)
            {
                if (type.IsConstructedGenericType)
                {
                    return IsCacheType(type.GetGenericTypeDefinition()) && type.GetGenericArguments().All(IsCacheType);
                }
                return type.IsPrimitive || type.Assembly == typeof(TuyaDevices).Assembly || cacheTypes.Contains(type);
            }
        }
        #endregion

        #region GetDeviceInformation

        /// <summary>
        /// Returns null for an unknown id. A null id makes ContainsKey throw ArgumentNullException.
        /// </summary>
        public TuyaDevice GetDeviceById(string Id)
        {
            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(Id))
                {
                    return idToDevice[Id];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can iterate while syncs or beacons
        /// change the registry.
        /// </summary>
        public ISet<string> GetDeviceIds()
        {
            lock (idToDevice)
            {
                return new HashSet<string>(idToDevice.Keys);
            }
        }

        public int GetDeviceCount()
        {
            lock (idToDevice)
            {
                return idToDevice.Keys.Count;
            }
        }

        internal ISet<TuyaDevice> GetDevices()
        {
            lock (idToDevice)
            {
                return new HashSet<TuyaDevice>(idToDevice.Values);
            }
        }

        #endregion

        #region Info
        /// <summary>
        /// Returns the cached dictionary instance itself, or null if the product key was never
        /// fetched.
        /// </summary>
        internal Dictionary<string, object> GetProductInfo(string productId)
        {
            lock (productInfos)
            {
                if (productInfos.ContainsKey(productId))
                {
                    return productInfos[productId];
                }
                else
                {
                    return null;
                }
            }
        }

        internal List<Dictionary<string, object>> GetDeviceUpgrades(string deviceId)
        {
            lock (upgradeInfos)
            {
                if (upgradeInfos.ContainsKey(deviceId))
                {
                    return upgradeInfos[deviceId];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// UNKNOWN means no upgrade list is cached. Otherwise each positive, integer-parsable
        /// upgradeStatus overwrites the result, unless the result already equals
        /// HAS_FORCE_OR_REMIND_UPGRADE. For example, entries with statuses 1 then 3 give
        /// (TuyaDeviceUpgradeStatus)3, unless 1 casts to HAS_FORCE_OR_REMIND_UPGRADE, which then
        /// sticks. Zero, negative or non-numeric values and an empty list leave NO_UPGRADE.
        /// </summary>
        public TuyaDeviceUpgradeStatus HasUpgrade(string deviceId)
        {
            TuyaDeviceUpgradeStatus result;
            int upgradeStatus;
            lock (upgradeInfos)
            {
                if (!upgradeInfos.ContainsKey(deviceId))
                {
                    return TuyaDeviceUpgradeStatus.UNKNOWN;
                }

                result = TuyaDeviceUpgradeStatus.NO_UPGRADE;
                foreach (Dictionary<string, object> upgradeInfo in upgradeInfos[deviceId])
                {
                    if (upgradeInfo.ContainsKey("upgradeStatus"))
                    {
                        if (Int32.TryParse(upgradeInfo["upgradeStatus"].ToString(), out upgradeStatus))
                        {
                            if (upgradeStatus > 0 && result != TuyaDeviceUpgradeStatus.HAS_FORCE_OR_REMIND_UPGRADE)
                            {
                                result = (TuyaDeviceUpgradeStatus)upgradeStatus;
                            }
                        }
                    }
                }
                return result;
            }
        }

        /// <summary>
        /// Devices without an Id or LocalKey are ignored, because the pair is what a later sync
        /// matches on. A sync treats a recorded device as removed even when the cloud list comes
        /// back empty.
        /// </summary>
        public void NotifyRemoveDevice(TuyaDevice tuyaDevice)
        {
            if (tuyaDevice == null || string.IsNullOrEmpty(tuyaDevice.Id) || string.IsNullOrEmpty(tuyaDevice.LocalKey))
            {
                return;
            }
            lock (recentlyRemovedDevices)
            {
                recentlyRemovedDevices.Add(new Tuple<string, string>(tuyaDevice.Id, tuyaDevice.LocalKey));
            }
        } 

        #endregion

        #region Synchronize Devices List

        /// <summary>
        /// A failed list request returns early with the local device count and the response's raw
        /// JSON; this path raises no event and leaves both counters unchanged.
        /// </summary>
        public async Task<(bool, int, int, int, long, string)> SyncDevices()
        {
            ResponseMessage response = await TuyaClient.GetDeviceList()
                .ConfigureAwait(continueOnCapturedContext: false);

            if (!response.IsSuccessful())
            {
                return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, response.GetRawJson());
            }
            else
            {
                Console.WriteLine("Device list request successful");
                Dictionary<string, object> deviceList = (Dictionary<string, object>)response.GetResult();
                return await SyncDevices(deviceList, response.GetRawJson()).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Syncs from JSON supplied by the caller instead of a fresh request. Blank input or an
        /// empty parsed object increments the failure count and raises
        /// DevicesSynchronizationFailed. A parse error is reported through ExceptionOccured
        /// instead.
        /// </summary>
        public async Task<(bool, int, int, int, long, string)> SyncDevices(string rawJson)
        {
            Dictionary<string, object> deviceList;

            if (string.IsNullOrWhiteSpace(rawJson))
            {
                DevicesSynchronizationFailed?.Invoke(this, SyncronizationFailureCount += 1);
                return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, rawJson);
            }

            try
            {
                // ExpandJson from TuyaClient post-processes the parsed top-level dictionary before
                // the sync reads it.
                deviceList = TuyaClient.ExpandJson(JsonConvert.DeserializeObject<Dictionary<string, object>>(rawJson));
            }
            catch (Exception error)
            {
                ExceptionOccured?.Invoke(this, error);
                return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, rawJson);
            }

            if (deviceList == null || deviceList.Count == 0)
            {
                DevicesSynchronizationFailed?.Invoke(this, SyncronizationFailureCount += 1);
                return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, rawJson);
            }
            else
            {
                return await SyncDevices(deviceList, rawJson).ConfigureAwait(continueOnCapturedContext: false);
            }
        }

        /// <summary>
        /// Returns (success, device count, added count, local-only count, success count, raw JSON).
        /// On failure the second value is the local device count and the two middle counts are 0.
        /// Any exception inside is reported through ExceptionOccured, not thrown.
        /// </summary>
        private async Task<(bool, int, int, int, long, string)> SyncDevices(Dictionary<string, object> deviceList, string rawJson)
        {
            Console.WriteLine("SyncDevices starting...");
            try
            {
                if (!deviceList.ContainsKey("devices"))
                {
                    DevicesSynchronizationFailed?.Invoke(this, SyncronizationFailureCount += 1);
                    return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, rawJson);
                }

                // Entries are keyed by their devId, and entries without one are dropped. A
                // non-list devices value gives an empty map, which the code below treats as a
                // cloud list with no devices.
                Dictionary<string, Dictionary<string, dynamic>> cloudDevicesDictionary
                    = CloudDeviceListToDictionary(deviceList["devices"], "devId");


                HashSet<string> cloudDevices = new HashSet<string>(cloudDevicesDictionary.Keys);
                ISet<string> localDevices = GetDeviceIds();

                // The local ids are a snapshot, so devices a beacon adds from here on are neither
                // compared nor removed by this run.
                List<string> cloudOnlyDevices = cloudDevices.Except(localDevices).ToList();
                List<string> localOnlyDevices = localDevices.Except(cloudDevices).ToList();

                if (localOnlyDevices.Count > 0)
                {
                    // When the cloud returns devices, every local-only device is dropped. When it
                    // returns none while devices exist locally, only recently removed devices and
                    // devices silent longer than 24 hours are dropped: one last updated 30 hours
                    // ago goes, one updated 2 hours ago stays.
                    lock (idToDevice)
                    {
                        //CloudClientLoggedIn, an no cloud devices
                        bool checkTimeouts = idToDevice.Count > 0 && cloudDevices.Count == 0;

                        foreach (String deviceIdRemove in localOnlyDevices)
                        {
                            if (idToDevice.ContainsKey(deviceIdRemove))
                            {
                                TuyaDevice device = idToDevice[deviceIdRemove];

                                bool isRecentlyRemoved = false;
                                if (device != null && !string.IsNullOrEmpty(device.Id) && !string.IsNullOrEmpty(device.LocalKey))
                                {
                                    lock (recentlyRemovedDevices)
                                    {
                                        isRecentlyRemoved = recentlyRemovedDevices.Contains(new Tuple<string, string>(device.Id, device.LocalKey));
                                    }
                                }

                                if (isRecentlyRemoved || !checkTimeouts ||
                                    (checkTimeouts && DateTime.UtcNow - idToDevice[deviceIdRemove].LastStatusUpdateTime > TuyaDeviceTimeoutTime))
                                {
                                    // The Monitor lock is re-entrant, so GetDeviceById can take
                                    // the registry lock already held here.
                                    TuyaDevice deviceToRemove = GetDeviceById(deviceIdRemove);
                                    if (deviceToRemove != null)
                                    {
                                        deviceToRemove.Dispose();
                                    }
                                    idToDevice.Remove(deviceIdRemove);
                                }
                            }
                        }
                    }
                    // Devices kept until their timeout are not reported as removed.
                    DevicesRemoved?.Invoke(this, localOnlyDevices.Where(id => GetDeviceById(id) == null).ToList());
                }

                if (cloudOnlyDevices.Count > 0)
                {
                    lock (idToDevice)
                    {
                        foreach (String deviceIdCloud in cloudOnlyDevices)
                        {
                            if (!idToDevice.ContainsKey(deviceIdCloud))
                            {
                                // A device whose construction fails comes back as null and is not
                                // added to the registry.
                                TuyaDevice device = CreateDeviceFromCloud(cloudDevicesDictionary[deviceIdCloud]);
                                if (device != null)
                                {
                                    idToDevice.Add(deviceIdCloud, device);
                                }
                            }
                        }
                    }
                    DevicesAdded?.Invoke(this, cloudOnlyDevices);
                }

                // Product info is fetched for every device not in the starting snapshot. That
                // includes the ones just created here and any a beacon added during this run. Each
                // key is awaited in turn.
                HashSet<String> productKeysToFetch = new HashSet<String>();
                lock (idToDevice)
                {
                    foreach (KeyValuePair<string, TuyaDevice> kvp in idToDevice)
                    {
                        if (!localDevices.Contains(kvp.Key))
                        {
                            // it is new device
                            productKeysToFetch.Add(kvp.Value.ProductId);
                        }
                    }
                }


                foreach (string productKey in productKeysToFetch)
                {
                    await GetProductInfoTask(productKey).ConfigureAwait(continueOnCapturedContext: false);
                }

                // Upgrade lists are fetched for new devices and for any device whose timestamp
                // ResetDeviceUpgradeTask removed, or which has never had one stored.
                ISet<string> deviceIdsFetch = GetDeviceIds();
                foreach (string deviceId in deviceIdsFetch)
                {
                    bool upgradeInfoReset;
                    lock (upgradeInfos)
                    {
                        upgradeInfoReset = !upgradeInfosTimeStamps.ContainsKey(deviceId);
                    }
                    if (!localDevices.Contains(deviceId) || upgradeInfoReset) //new device, or its upgrade info was reset or never fetched
                    {
                        await GetDeviceUpgradeTask(deviceId).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }

                //Update Local Key and isOnline (isMqttConnected) and sw version

                lock (idToDevice)
                {
                    // Devices still present in the cloud list take their local key, online flag
                    // and, when present, software version from it. Their cloud entry also becomes
                    // their cached device info, which a later beacon then reuses without a
                    // request.
                    foreach (KeyValuePair<string, TuyaDevice> kvp in idToDevice)
                    {
                        if (!localOnlyDevices.Contains(kvp.Key))
                        {
                            kvp.Value.LocalKey = cloudDevicesDictionary[kvp.Key]["localKey"];
                            kvp.Value.IsMqttOnline = cloudDevicesDictionary[kvp.Key]["isOnline"];
                            if (cloudDevicesDictionary[kvp.Key].ContainsKey("verSw"))
                            {
                                kvp.Value.SoftwareVersion = cloudDevicesDictionary[kvp.Key]["verSw"];
                            }
                            lock (deviceInfos)
                            {
                                deviceInfos[kvp.Key] = cloudDevicesDictionary[kvp.Key];
                            }
                        }
                    }
                }

                // Only runs whose diff, fetches and updates all finished without throwing are
                // counted as successes.
                SynchronizationSuccessCount += 1;

                Console.WriteLine("SyncDevices invoking event");
                DevicesSynchronized?.Invoke(this, new Tuple<bool, string>(cloudOnlyDevices.Count > 0 || localOnlyDevices.Count > 0, rawJson));
                Console.WriteLine("SyncDevices completed");

                return (true, cloudDevices.Count, cloudOnlyDevices.Count, localOnlyDevices.Count, SynchronizationSuccessCount, rawJson);
            }
            catch (Exception error)
            {
                ExceptionOccured?.Invoke(this, error);
                return (false, GetDeviceIds().Count, 0, 0, SynchronizationSuccessCount, rawJson);
            }
        }

        /// <summary>
        /// Duplicate key values make Add throw. The calling sync catches that and reports it as a
        /// failure.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> CloudDeviceListToDictionary(dynamic data, string key)
        {
            Dictionary<string, Dictionary<string, object>> res = new Dictionary<string, Dictionary<string, object>>();
            if (data is List<Dictionary<string, object>>)
            {
                List<Dictionary<string, object>> lst = data as List<Dictionary<string, object>>;

                foreach (Dictionary<string, dynamic> dct in lst)
                {
                    if (dct.ContainsKey(key))
                    {
                        res.Add(dct[key], dct);
                    }
                }

            }
            return res;
        }

        /// <summary>
        /// Returns null if the beacon lacks ip, gwId or productKey, or if product info or device
        /// data cannot be obtained. The registry is checked again after each await, because another
        /// beacon or a sync may have added the same gwId meanwhile. DevicesAdded fires only when
        /// this call inserted the device.
        /// </summary>
        internal async Task<TuyaDevice> CreateDeviceFromBeacon(Dictionary<string, dynamic> beacon, string ipAddress)
        {
            if (!requiredBeaconData.IsSubsetOf(beacon.Keys)) { return null; }

            var gwId = beacon["gwId"];
            var productKey = beacon["productKey"].ToString();
            var version = beacon["version"].ToString();

            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }
            }

            var productInfo = await GetProductInfoTask(productKey).ConfigureAwait(continueOnCapturedContext: false);
            if (productInfo == null)
            {
                return null;
            }

            await GetDeviceUpgradeTask(gwId).ConfigureAwait(continueOnCapturedContext: false);

            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }
            }

            var deviceInfo = await GetDeviceInfo(gwId).ConfigureAwait(continueOnCapturedContext: false);
            if (deviceInfo == null)
            {
                return null;
            }

            TuyaDevice result = null;
            // The final check and the insert happen under one lock, so two concurrent beacons for
            // one gwId cannot both insert.
            lock (idToDevice)
            {
                if (idToDevice.ContainsKey(gwId))
                {
                    return idToDevice[gwId];
                }
                result = CreateDeviceFromBeaconInfo(productInfo, deviceInfo, version, ipAddress);
                if (result != null)
                {
                    idToDevice[gwId] = result;
                }
            }
            if (result != null)
            {
                DevicesAdded?.Invoke(this, new HashSet<string>() { gwId });
            }
            return result;
        }

        /// <summary>
        /// Handlers run on a thread-pool task, so the device's thread is not blocked. Two events
        /// raised in quick succession may reach handlers in either order.
        /// </summary>
        internal void InvokeDeviceChanged(TuyaDevice device, IList<Tuple<int, dynamic, dynamic>> DataPointsChanged)
        {
            if (DeviceChangedEvent != null)
            {
                Task.Run(() =>
                {
                    DeviceChangedEvent.Invoke(device, DataPointsChanged);
                });                
            }
        }

        internal void InvokeConnectionChanged(TuyaDevice device)
        {
            if (DeviceConnectionChangedEvent != null)
            {
                Task.Run(() =>
                {
                    // IsConnected is read when the queued task runs, so handlers see the value at
                    // that moment.
                    DeviceConnectionChangedEvent.Invoke(device, device.IsConnected);
                });                
            }
        }

        #endregion

        #region Download Product and Device Infos
        /// <summary>
        /// Reuses a still-running request for the key; otherwise it starts a new one, which may
        /// answer from the 24-hour cache. UpdateProductInfos is attached without awaiting, so the
        /// result lands in productInfos once the task finishes. Blank keys give null.
        /// </summary>
        private Task<Dictionary<string, object>> GetProductInfoTask(string productKey)
        {
            if (string.IsNullOrWhiteSpace(productKey))
            {
                return null;
            }

            Task<Dictionary<string, object>> task;
            lock (productInfosTasks)
            {
                if (productInfosTasks.ContainsKey(productKey) && !productInfosTasks[productKey].IsCompleted)
                {
                    return productInfosTasks[productKey];
                }
                else
                {
                    task = RequestProductInfoTask(productKey);
                    if (task == null)
                    {
                        return null;
                    }
                    productInfosTasks[productKey] = task;
                }
            }

            _ = UpdateProductInfos(productKey, task);

            lock (productInfosTasks)
            {
                var result = productInfosTasks[productKey];
                if (result == null)
                {
                    productInfosTasks.Remove(productKey);
                }
                return result;
            }
        }

        /// <summary>
        /// Serves the cached entry while its timestamp is at most 24 hours old. On success it
        /// stamps the time and returns the first element of the result list. On failure it returns
        /// any stale cached entry without restamping, so the next call asks the server again.
        /// </summary>
        private async Task<Dictionary<string, object>> RequestProductInfoTask(string productKey)
        {
            lock (productInfos)
            {
                if (productInfosTimeStamps.ContainsKey(productKey) &&
                    DateTime.UtcNow - productInfosTimeStamps[productKey] <= ProductInfoDownloadTimeoutTime &&
                    productInfos.ContainsKey(productKey))
                {
                    return productInfos[productKey];
                }
            }

            var response = await TuyaClient.GetDeviceReferenceInfoList(productKey)
                .ConfigureAwait(continueOnCapturedContext: false);

            if (response.IsSuccessful())
            {
                lock (productInfos)
                {
                    productInfosTimeStamps[productKey] = DateTime.UtcNow;
                }
                List<Dictionary<string, object>> lst = (List<Dictionary<string, object>>)response.GetResult();
                return lst[0];
            }
            else
            {
                lock (productInfos)
                {
                    if (productInfos.ContainsKey(productKey))
                    {
                        return productInfos[productKey];
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Stores whatever the request produced under the product key, replacing any earlier entry.
        /// </summary>
        private async Task UpdateProductInfos(string productKey, Task<Dictionary<string, object>> task)
        {
            Dictionary<string, object> result = await task
                .ConfigureAwait(continueOnCapturedContext: false);

            lock (productInfos)
            {
                productInfos[productKey] = result;
            }
        }

        /// <summary>
        /// Shares a running device data request per gwId and attaches UpdateDeviceInfos to cache
        /// the result. Blank ids give null.
        /// </summary>
        private Task<Dictionary<string, object>> GetDeviceInfo(string gwId)
        {
            if (string.IsNullOrWhiteSpace(gwId))
            {
                return null;
            }

            Task<Dictionary<string, object>> task;
            lock (deviceInfosTasks)
            {
                if (deviceInfosTasks.ContainsKey(gwId) && !deviceInfosTasks[gwId].IsCompleted)
                {
                    return deviceInfosTasks[gwId];
                }
                else
                {
                    task = RequestDeviceTask(gwId);
                    deviceInfosTasks[gwId] = task;
                }
            }

            _ = UpdateDeviceInfos(gwId, task);

            lock (deviceInfosTasks)
            {
                var result = task;
                if (task == null)
                {
                    deviceInfosTasks.Remove(gwId);
                }
                return result;
            }
        }

        /// <summary>
        /// Cached device info has no expiry, so once a sync or an earlier request has filled it, no
        /// network call is made.
        /// </summary>
        private async Task<Dictionary<string, object>> RequestDeviceTask(string gwId)
        {
            lock (deviceInfos)
            {
                if (deviceInfos.ContainsKey(gwId))
                {
                    return deviceInfos[gwId];
                }
            }

            var response = await TuyaClient.GetDeviceData(gwId)
                .ConfigureAwait(continueOnCapturedContext: false);

            if (response.IsSuccessful())
            {
                return (Dictionary<string, object>)response.GetResult();
            }

            return null;
        }

        private async Task UpdateDeviceInfos(string gwId, Task<Dictionary<string, object>> task)
        {
            Dictionary<string, object> result = await task
                .ConfigureAwait(continueOnCapturedContext: false);
            // A failed request gives null, which is not kept, so the next beacon asks again.
            if (result != null)
            {
                lock (deviceInfos)
                {
                    deviceInfos[gwId] = result;
                }
            }
        }

        /// <summary>
        /// Same sharing scheme as GetProductInfoTask, applied to upgrade lists per device id.
        /// </summary>
        private Task<List<Dictionary<string, object>>> GetDeviceUpgradeTask(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                return null;
            }

            Task<List<Dictionary<string, object>>> task;
            lock (deviceUpgradeTasks)
            {
                if (deviceUpgradeTasks.ContainsKey(deviceId) && !deviceUpgradeTasks[deviceId].IsCompleted)
                {
                    return deviceUpgradeTasks[deviceId];
                }
                else
                {
                    task = RequestDeviceUpgradeTask(deviceId);
                    if (task == null)
                    {
                        return null;
                    }
                    deviceUpgradeTasks[deviceId] = task;
                }
            }

            _ = UpdateDeviceUpgrades(deviceId, task);

            lock (deviceUpgradeTasks)
            {
                var result = deviceUpgradeTasks[deviceId];
                if (result == null)
                {
                    deviceUpgradeTasks.Remove(deviceId);
                }
                return result;
            }
        }

        /// <summary>
        /// Serves the cached list while its timestamp is at most 8 hours old. A successful download
        /// is stamped. A failed one falls back to any cached list, leaving the timestamp untouched.
        /// </summary>
        private async Task<List<Dictionary<string, object>>> RequestDeviceUpgradeTask(string deviceId)
        {
            lock (upgradeInfos)
            {
                if (upgradeInfosTimeStamps.ContainsKey(deviceId) &&
                   DateTime.UtcNow - upgradeInfosTimeStamps[deviceId] <= ProductUpgradeDownloadTimeoutTime &&
                   upgradeInfos.ContainsKey(deviceId))
                {
                    return upgradeInfos[deviceId];
                }
            }

            var response = await TuyaClient.GetDeviceUpgrade(deviceId)
                .ConfigureAwait(continueOnCapturedContext: false);

            if (response.IsSuccessful())
            {
                lock (upgradeInfos)
                {
                    upgradeInfosTimeStamps[deviceId] = DateTime.UtcNow;
                }
                return (List<Dictionary<string, object>>)response.GetResult();
            }
            else
            {
                lock (upgradeInfos)
                {
                    if (upgradeInfos.ContainsKey(deviceId))
                    {
                        return upgradeInfos[deviceId];
                    }
                }
            }

            return null;
        }

        private async Task UpdateDeviceUpgrades(string deviceId, Task<List<Dictionary<string, object>>> task)
        {
            List<Dictionary<string, object>> result = await task
                .ConfigureAwait(continueOnCapturedContext: false);

            // A failed request with nothing cached gives null, which is not kept, so HasUpgrade
            // answers UNKNOWN.
            if (result != null)
            {
                lock (upgradeInfos)
                {
                    upgradeInfos[deviceId] = result;
                }
            }
        }

        /// <summary>
        /// Removing only the timestamp keeps the old list for HasUpgrade. The next sync still
        /// refetches, and the refetch skips the 8-hour cache. Returns false when no timestamp
        /// existed.
        /// </summary>
        internal bool ResetDeviceUpgradeTask(string deviceId)
        {
            lock (upgradeInfos)
            {
                if (upgradeInfosTimeStamps.ContainsKey(deviceId))
                {
                    upgradeInfosTimeStamps.Remove(deviceId);
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Create Devices

        /// <summary>
        /// A constructor exception is written to the console and reported through ExceptionOccured,
        /// and null is returned so the sync skips that device.
        /// </summary>
        private TuyaDevice CreateDeviceFromCloud(Dictionary<string, object> deviceInfo)
        {
            try
            {
                return new TuyaDevice(this, deviceInfo);
            }
            catch (Exception error)
            {
                Console.WriteLine("CreateDeviceFromCloud exception {0}", error);
                ExceptionOccured?.Invoke(this, error);
            }
            return null;
        }

        /// <summary>
        /// CreateDeviceFromBeacon checks these keys before it reads any of them.
        /// </summary>
        static private readonly HashSet<String> requiredBeaconData = new HashSet<String>() { "ip", "gwId", "productKey" };
        private TuyaDevice CreateDeviceFromBeaconInfo(Dictionary<string, dynamic> productInfo, Dictionary<string, dynamic> deviceInfo, string version, string ipAddress)
        {
            try
            {
                return new TuyaDevice(this, productInfo, deviceInfo, version, ipAddress);
            }
            catch (Exception error)
            {
                ExceptionOccured?.Invoke(this, error);
            }
            return null;
        }
        #endregion
    }
}
