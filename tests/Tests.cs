/*
 * xUnit tests, run one at a time, that check the cloud tag lists, the window's start-up log, and
 * MQTT delivery and reconnection. CloudApiTests read the token from app settings. Form1Tests shows
 * a window so that Load runs. MqttTests point the static broker settings at a local port, format
 * topics for two gateways and collect callback arguments in a blocking queue.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Mqtt and the OPC classes keep their state in static fields.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace things2opc.Tests
{
    // Needs stubs/start.sh running and http_proxy=http://127.0.0.1:8080, as the README says.
    public class CloudApiTests
    {
        private static readonly string token = ConfigurationManager.AppSettings["token"];

        [Fact]
        public void CreateDAMakesAFloatTagOfEveryDeviceTag()
        {
            var tags = new List<DATag>();
            OPCDA.createDA(token, 1, tags);
            Assert.Equal(new[] { "boiler.temperature", "boiler.pressure", "pump.speed", "system.uptime" }, tags.Select(t => t.id));
            Assert.All(tags, t => Assert.Equal("float", t.dataType));

            // A second call on the already filled list, even for another gateway, must still leave
            // four tags.
            OPCDA.createDA(token, 7, tags);
            Assert.Equal(4, tags.Count);
        }

        [Fact]
        public void CreateUALeavesOutTheSystemDevice()
        {
            var devices = new List<UADevice>();
            OPCUA.createUA(token, 1, devices);
            Assert.Equal(new[] { "boiler", "pump" }, devices.Select(d => d.id));
            var tag = devices[0].tags[1];
            Assert.Equal(("boiler.pressure", "boiler", "pressure", "float"), (tag.id, tag.deviceCode, tag.tagCode, tag.dataType));
        }
    }

    public class Form1Tests
    {
        [Fact]
        public void LoadStartsBothServersAndLogsThem()
        {
            var form = new Form1();
            // Show raises Load. Everything in Load before its first await runs synchronously, so
            // both log rows already exist when the assertion below reads them.
            form.Show();
            var rows = form.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>();
            // Cells[1] is the text column; the first row is expected from the DA server and the
            // second from the UA server.
            Assert.Equal(new[] { "OPC DA服务启动", "OPC UA服务启动，端口号为4840" }, rows.Select(r => r.Cells[1].Value));
            form.Close();
        }
    }

    public class MqttTests
    {
        private readonly BlockingCollection<(string topic, string payload)> received = new BlockingCollection<(string, string)>();

        private Mqtt Connect(string user, string password, int port)
        {
            Mqtt.mqttBroker = "127.0.0.1";
            Mqtt.mqttPort = port;
            var mqtt = new Mqtt(user, password, (topic, payload) => received.Add((topic, payload)));
            // dataTopics is static and outlives each test, so it is emptied before this test's
            // topics are formatted.
            Mqtt.dataTopics.Clear();
            Mqtt.FormatTopic(user, "gwA,gwB");
            return mqtt;
        }

        [Fact]
        public async Task PublishedMessagesReachTheReceiveCallback()
        {
            var settings = ConfigurationManager.AppSettings;
            var mqtt = Connect(settings["username"], settings["password"], 1885);
            await Mqtt.StartAsync();
            var topic = $"/things/{settings["username"]}/data/real/gwB";
            await Mqtt.PublishAsync(topic, "{\"pump.speed\":3}");
            // An empty payload must still arrive, as "".
            await Mqtt.PublishAsync(topic, "");
            // This topic belongs to another user and must not reach the callback; the 500 ms
            // TryTake below checks that no third item shows up.
            await Mqtt.PublishAsync("/things/other/data/real/gwB", "x");
            await mqtt.StopAsync();

            // GetConsumingEnumerable blocks until two items have arrived, and they must keep
            // publish order.
            Assert.Equal(new[] { (topic, "{\"pump.speed\":3}"), (topic, "") }, received.GetConsumingEnumerable().Take(2));
            Assert.False(received.TryTake(out _, 500));
        }

        [Fact]
        public async Task TimerReconnectsAfterAFailedStartAndAfterADrop()
        {
            var mqtt = Connect("u", "p", 18850);
            // Nothing listens on 18850 yet, so this first connect fails and any delivery below
            // depends on a later retry.
            await Mqtt.StartAsync();
            var broker = Process.Start("mosquitto", "-p 18850");
            try
            {
                await PublishUntilReceived();
                // Killing the broker drops the live connection, and the second
                // PublishUntilReceived needs a reconnect to the restarted one.
                broker.Kill();
                broker.WaitForExit();
                broker = Process.Start("mosquitto", "-p 18850");
                await PublishUntilReceived();
            }
            finally
            {
                await mqtt.StopAsync();
                broker.Kill();
            }
        }

        private async Task PublishUntilReceived()
        {
            // Up to 30 attempts 500 ms apart, about 15 seconds, stopping as soon as anything has
            // been received.
            for (int i = 0; i < 30 && received.Count == 0; i++)
            {
                await Mqtt.PublishAsync("/things/u/data/real/gwA", "1");
                await Task.Delay(500);
            }
            Assert.True(received.TryTake(out _));
        }
    }
}
