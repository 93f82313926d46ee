// The cloud's MQTT broker (MQTTnet.Server), playing the cloud's part for the stand-in's devices on
// the same device state as their TCP servers: commands come in on smart/mb/out/{devId} encrypted as
// protocol 2.1, device answers go out on smart/mb/in/{devId}, and account news on the partner
// topic {partnerIdentity}/mb/{uid} in plain JSON.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TuyaStandIn
{
    public class Broker
    {
        private const string OutTopic = "smart/mb/out/";
        private const string InTopic = "smart/mb/in/";
        private readonly State state;
        private readonly MqttServer server;
        private long sequence;

        public Broker(State state, string host, int port)
        {
            this.state = state;
            var factory = new MqttServerFactory();
            server = factory.CreateMqttServer(factory.CreateServerOptionsBuilder()
                .WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Parse(host))
                .WithDefaultEndpointPort(port)
                .Build());
            server.ClientSubscribedTopicAsync += e =>
            {
                Console.WriteLine("mqtt {0} subscribed {1}", e.ClientId, e.TopicFilter.Topic);
                return Task.CompletedTask;
            };
            server.InterceptingPublishAsync += e =>
            {
                var topic = e.ApplicationMessage.Topic;
                if (topic.StartsWith(OutTopic, StringComparison.Ordinal))
                {
                    var payload = e.ApplicationMessage.ConvertPayloadToString();
                    _ = Task.Run(() => Command(topic.Substring(OutTopic.Length), payload));
                }
                return Task.CompletedTask;
            };
        }

        public Task StartAsync()
        {
            return server.StartAsync();
        }

        private async Task Command(string devId, string payload)
        {
            Device device;
            string partnerTopic = null;
            lock (state.Lock)
            {
                device = state.FindDevice(devId);
                var account = device == null ? null : state.FindAccount(device.AccountEmail);
                if (account != null)
                {
                    partnerTopic = state.PartnerIdentity + "/mb/" + account.Uid;
                }
            }
            var json = device == null ? null : Protocol.Decrypt(payload, device.LocalKey, "2.1");
            if (json == null)
            {
                Console.WriteLine("mqtt {0}: command does not decrypt", devId);
                return;
            }
            var command = JObject.Parse(json);
            var protocol = (int)command["protocol"];
            Console.WriteLine("mqtt {0}: protocol {1}", devId, protocol);
            switch (protocol)
            {
                case 5:
                    JToken dps;
                    lock (state.Lock)
                    {
                        Devices.Apply(device, (JObject)command["data"]?["dps"]);
                        dps = device.Info["dps"].DeepClone();
                    }
                    await ToDevice(device, 4, new JObject { ["devId"] = devId, ["dps"] = dps }).ConfigureAwait(false);
                    break;
                case 15:
                    await ToDevice(device, 16, new JObject { ["devId"] = devId, ["progress"] = "100" }).ConfigureAwait(false);
                    await Task.Delay(1000).ConfigureAwait(false);
                    string version;
                    lock (state.Lock)
                    {
                        version = (string)device.UpgradeInfo.FirstOrDefault(u => u["version"] != null)?["version"] ?? (string)device.Info["verSw"];
                        device.Info["verSw"] = version;
                        foreach (var upgrade in device.UpgradeInfo)
                        {
                            upgrade["upgradeStatus"] = 0;
                            upgrade["currentVersion"] = version;
                        }
                    }
                    await Publish(partnerTopic, Update(3, "update", new JObject { ["devId"] = devId, ["verSw"] = version })).ConfigureAwait(false);
                    break;
                case 11:
                    await Publish(partnerTopic, Update(1, "update", new JObject { ["devId"] = devId, ["online"] = false })).ConfigureAwait(false);
                    lock (state.Lock)
                    {
                        device.AccountEmail = null;
                    }
                    await Publish(partnerTopic, Update(0, "del", new JObject { ["devId"] = devId })).ConfigureAwait(false);
                    break;
            }
        }

        private static string Update(int protocol, string type, JObject data)
        {
            return new JObject { ["protocol"] = protocol, ["type"] = type, ["data"] = data }.ToString(Formatting.None);
        }

        /// <summary>
        /// A message from the device to its subscribers, encrypted with its local key as 2.1.
        /// </summary>
        private Task ToDevice(Device device, int protocol, JObject data)
        {
            var message = new JObject
            {
                ["protocol"] = protocol,
                ["t"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                ["s"] = Interlocked.Increment(ref sequence),
                ["data"] = data,
            };
            return Publish(InTopic + device.Id, Protocol.Encrypt(message.ToString(Formatting.None), device.LocalKey, "2.1"));
        }

        private Task Publish(string topic, string payload)
        {
            if (topic == null)
            {
                return Task.CompletedTask;
            }
            var message = new MqttApplicationMessageBuilder()
                .WithTopic(topic)
                .WithPayload(Encoding.UTF8.GetBytes(payload))
                .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                .Build();
            return server.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "TuyaStandIn" }, CancellationToken.None);
        }
    }
}
