/*
 * Keeps one MQTT connection per process, with all state held in static fields. The constructor
 * builds the client and hooks its events. FormatTopic must fill dataTopics before StartAsync,
 * because the topics are read only when the connected event fires. StartAsync connects and starts
 * a 5-second timer that retries whenever the disconnected handler has cleared _isConnected. Each
 * arriving message is decoded as UTF-8 and handed to the receive callback.
 */
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Protocol;
using NLog;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace things2opc
{
	public class Mqtt
	{
		private static IMqttClient _mqttClient;
		private static MqttClientOptions _mqttClientOptions;
		private static Timer _reconnectTimer;
		/// <summary>
		/// Set by the connected and disconnected handlers; the timer retries only while this is
		/// false.
		/// </summary>
		private static bool _isConnected = false;
		private static int ReconnectInterval = 5000;
		public static string mqttBroker = "mqtt-broker.example";
		public static int mqttPort = 1885;
		public static List<string> dataTopics = new List<string>();
		public static Action<string, string> receive;
		private static readonly Logger logger = LogManager.GetCurrentClassLogger();

		/// <summary>
		/// Because the fields are static, building a second instance replaces the shared client and
		/// callback used by every static method.
		/// </summary>
		public Mqtt(string username, string password, Action<string, string> MqttReceive)
		{
			receive = MqttReceive;
			InitializeMqttClient(username, password);
		}

		private void InitializeMqttClient(string username, string password)
		{
			var factory = new MqttFactory();
			_mqttClient = factory.CreateMqttClient();

			// The client id is "Client_" plus the first 8 characters of a new GUID, so each run
			// uses a fresh id. A clean session means the broker keeps no subscriptions, which is
			// why they are renewed on every connect.
			_mqttClientOptions = new MqttClientOptionsBuilder()
				.WithClientId("Client_" + Guid.NewGuid().ToString().Substring(0, 8))
				.WithTcpServer(mqttBroker, mqttPort)
				.WithCredentials(username, password)
				.WithCleanSession()
				.WithKeepAlivePeriod(TimeSpan.FromSeconds(60))
				.WithTimeout(TimeSpan.FromSeconds(30))
				.Build();
			_mqttClient.DisconnectedAsync += HandleDisconnectedAsync;
			_mqttClient.ConnectedAsync += HandleConnectedAsync;
			_mqttClient.ApplicationMessageReceivedAsync += HandleApplicationMessageReceivedAsync;
		}

		public static async Task StartAsync()
		{
			try
			{
				logger.Info("正在启动 MQTT 客户端...");
				await _mqttClient.ConnectAsync(_mqttClientOptions);
				// The timer is started on both success and failure, so a failed first connect is
				// retried too. It first fires after 5000 ms and then every 5000 ms.
				_reconnectTimer = new Timer(CheckConnectionAsync, null, ReconnectInterval, ReconnectInterval);
			}
			catch (Exception ex)
			{
				logger.Error($"启动失败: {ex.Message}");
				_reconnectTimer = new Timer(CheckConnectionAsync, null, ReconnectInterval, ReconnectInterval);
			}
		}

		public async Task StopAsync()
		{
			// Nulling the timer also turns any callback already queued into a no-op, since
			// CheckConnectionAsync does nothing when _reconnectTimer is null.
			_reconnectTimer?.Dispose();
			_reconnectTimer = null;

			if (_mqttClient != null && _mqttClient.IsConnected)
			{
				await _mqttClient.DisconnectAsync();
			}
		}

		private async Task HandleConnectedAsync(MqttClientConnectedEventArgs e)
		{
			_isConnected = true;
			logger.Info("ThingIoT平台连接成功，正在订阅数据...");
			await SubscribeToTopicsAsync();
		}

		private async Task HandleDisconnectedAsync(MqttClientDisconnectedEventArgs e)
		{
			_isConnected = false;

			logger.Error($"MQTT 客户端已断开连接: {e.Reason}");

			if (e.Reason != MqttClientDisconnectReason.NormalDisconnection)
			{
				logger.Error($"断开原因: {e.Reason}");
				if (e.Exception != null)
				{
					logger.Error($"异常信息: {e.Exception.Message}");
				}
			}
		}

		/// <summary>
		/// Runs as async void on a thread-pool timer thread, so every exception is caught here
		/// rather than left to escape.
		/// </summary>
		private static async void CheckConnectionAsync(object state)
		{
			if (!_isConnected && _reconnectTimer != null)
			{
				try
				{
					logger.Info("尝试重新连接...");
					// Skips the attempt if the client already reports a connection while the flag
					// is still false.
					if (!_mqttClient.IsConnected)
					{
						await _mqttClient.ConnectAsync(_mqttClientOptions);
					}
				}
				catch (Exception ex)
				{
					logger.Error($"重连失败: {ex.Message}");
				}
			}
		}

		private static async Task SubscribeToTopicsAsync()
		{
			try
			{
				var mqttFactory = new MqttFactory();
				var subscribeOptions = mqttFactory.CreateSubscribeOptionsBuilder();
				for (int i = 0; i < dataTopics.Count; i++)
				{
					subscribeOptions.WithTopicFilter(f => f.WithTopic(dataTopics[i]).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce));
				}
				var subscribeResult = await _mqttClient.SubscribeAsync(subscribeOptions.Build());
				foreach (var topic in subscribeResult.Items)
				{
					Console.WriteLine($"订阅主题 '{topic.TopicFilter.Topic}' 结果: {topic.ResultCode}");
				}
			}
			catch (Exception ex)
			{
				logger.Error($"订阅主题失败: {ex.Message}");
			}
		}

		private static Task HandleApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs e)
		{
			// A message with no payload is passed on as an empty string rather than null.
			if (e.ApplicationMessage.Payload == null)
			{
				receive(e.ApplicationMessage.Topic, "");
			}
			else
			{
				receive(e.ApplicationMessage.Topic, Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
			}
			return Task.FromResult(0);
			
		}
		/// <summary>
		/// 发布消息
		/// </summary>
		/// <param name="topic">主题</param>
		/// <param name="payload">消息内容</param>
		/// <param name="retain">是否保留消息</param>
		/// <returns>异步任务</returns>
		public static async Task PublishAsync(string topic, string payload, bool retain = false)
		{
			// While disconnected, the message is dropped with only a log entry; it is not queued
			// for later.
			if (!_mqttClient.IsConnected)
			{
				logger.Info("客户端未连接，无法发布消息");
				return;
			}

			try
			{
				var applicationMessage = new MqttApplicationMessageBuilder()
					.WithTopic(topic)
					.WithPayload(payload)
					.WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
					.WithRetainFlag(retain)
					.Build();

				await _mqttClient.PublishAsync(applicationMessage);
				logger.Info($"消息发布成功 - 主题: {topic}");
			}
			catch (Exception ex)
			{
				logger.Error($"发布消息失败: {ex.Message}");
			}
		}

		public static void FormatTopic(string username, string gws)
		{
			// With username "u1" and gws "gw1,gw2", this adds "/things/u1/data/real/gw1" and
			// "/things/u1/data/real/gw2". Entries are not trimmed, and the list is never cleared,
			// so calling again appends duplicates.
			string[] gwsStr = gws.Split(',');
			for (int i = 0; i < gwsStr.Length; i++)
			{
				var topic = $"/things/{username}/data/real/{gwsStr[i]}";
				dataTopics.Add(string.Format(topic));
			}
		}
	}
}
