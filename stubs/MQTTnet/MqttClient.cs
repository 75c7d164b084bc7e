/*
 * Stand-in for MQTTnet 4.x, which NuGet here serves only as 5.x, for net8.0 alone. It holds only
 * the members that src/Mqtt.cs calls, and does their work for real: MQTT 3.1.1 over TCP to a real
 * broker, with CONNECT, SUBSCRIBE, PUBLISH at QoS 0 and 1, PINGREQ and DISCONNECT.
 */
using MQTTnet.Client;
using MQTTnet.Protocol;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MQTTnet.Protocol
{
	public enum MqttQualityOfServiceLevel { AtMostOnce, AtLeastOnce, ExactlyOnce }
}

namespace MQTTnet
{
	public class MqttFactory
	{
		public IMqttClient CreateMqttClient() => new MqttClient();
		public MqttClientSubscribeOptionsBuilder CreateSubscribeOptionsBuilder() => new MqttClientSubscribeOptionsBuilder();
	}

	public class MqttApplicationMessage
	{
		public string Topic;
		public byte[] Payload;
		public MqttQualityOfServiceLevel QualityOfServiceLevel;
		public bool Retain;
	}

	public class MqttApplicationMessageBuilder
	{
		private readonly MqttApplicationMessage message = new MqttApplicationMessage();
		public MqttApplicationMessageBuilder WithTopic(string topic) { message.Topic = topic; return this; }
		public MqttApplicationMessageBuilder WithPayload(string payload) { message.Payload = Encoding.UTF8.GetBytes(payload); return this; }
		public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { message.QualityOfServiceLevel = level; return this; }
		public MqttApplicationMessageBuilder WithRetainFlag(bool retain) { message.Retain = retain; return this; }
		/// <summary>
		/// Build returns the same message object on every call, so later With calls also change
		/// messages built earlier. MQTTnet creates a new message at each Build.
		/// </summary>
		public MqttApplicationMessage Build() => message;
	}

	public class MqttTopicFilterBuilder
	{
		public string Topic;
		public MqttQualityOfServiceLevel QualityOfServiceLevel;
		public MqttTopicFilterBuilder WithTopic(string topic) { Topic = topic; return this; }
		public MqttTopicFilterBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel level) { QualityOfServiceLevel = level; return this; }
	}
}

namespace MQTTnet.Client
{
	public enum MqttClientDisconnectReason { NormalDisconnection, UnspecifiedError = 128 }
	public enum MqttClientSubscribeResultCode { GrantedQoS0, GrantedQoS1, GrantedQoS2, UnspecifiedError = 128 }

	public class MqttClientConnectedEventArgs { }
	public class MqttClientDisconnectedEventArgs { public MqttClientDisconnectReason Reason; public Exception Exception; }
	public class MqttApplicationMessageReceivedEventArgs { public MqttApplicationMessage ApplicationMessage; }

	public class MqttClientOptions
	{
		public string ClientId, Server, UserName, Password;
		public int Port;
		public bool CleanSession;
		/// <summary>
		/// Both spans default to zero here. Without WithKeepAlivePeriod the ping loop sends with no
		/// delay, and without WithTimeout every request times out at once. MQTTnet defaults them to
		/// 15 and 100 seconds.
		/// </summary>
		public TimeSpan KeepAlivePeriod, Timeout;
	}

	public class MqttClientOptionsBuilder
	{
		private readonly MqttClientOptions options = new MqttClientOptions();
		public MqttClientOptionsBuilder WithClientId(string id) { options.ClientId = id; return this; }
		public MqttClientOptionsBuilder WithTcpServer(string server, int port) { options.Server = server; options.Port = port; return this; }
		public MqttClientOptionsBuilder WithCredentials(string userName, string password) { options.UserName = userName; options.Password = password; return this; }
		public MqttClientOptionsBuilder WithCleanSession() { options.CleanSession = true; return this; }
		public MqttClientOptionsBuilder WithKeepAlivePeriod(TimeSpan period) { options.KeepAlivePeriod = period; return this; }
		public MqttClientOptionsBuilder WithTimeout(TimeSpan timeout) { options.Timeout = timeout; return this; }
		public MqttClientOptions Build() => options;
	}

	public class MqttClientSubscribeOptions
	{
		public readonly List<MqttTopicFilterBuilder> TopicFilters = new List<MqttTopicFilterBuilder>();
	}

	public class MqttClientSubscribeOptionsBuilder : MqttClientSubscribeOptions
	{
		/// <summary>Runs configure at once, so it may read a loop variable.</summary>
		public MqttClientSubscribeOptionsBuilder WithTopicFilter(Action<MqttTopicFilterBuilder> configure)
		{
			var filter = new MqttTopicFilterBuilder();
			configure(filter);
			TopicFilters.Add(filter);
			return this;
		}
		public MqttClientSubscribeOptions Build() => this;
	}

	public class MqttClientSubscribeResultItem { public MqttTopicFilterBuilder TopicFilter; public MqttClientSubscribeResultCode ResultCode; }
	public class MqttClientSubscribeResult { public List<MqttClientSubscribeResultItem> Items; }

	public interface IMqttClient
	{
		bool IsConnected { get; }
		event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
		event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
		event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
		Task ConnectAsync(MqttClientOptions options);
		Task DisconnectAsync();
		Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions options);
		Task PublishAsync(MqttApplicationMessage message);
	}

	public class MqttClient : IMqttClient
	{
		private static readonly string[] Refusals = { "", "unacceptable protocol version", "identifier rejected", "server unavailable", "bad user name or password", "not authorized" };
		/// <summary>Waiting requests, by answer type &lt;&lt; 16 | packet id.</summary>
		private readonly ConcurrentDictionary<int, TaskCompletionSource<byte[]>> answers = new ConcurrentDictionary<int, TaskCompletionSource<byte[]>>();
		private MqttClientOptions options;
		private TcpClient tcp;
		private int packetId;

		public bool IsConnected { get; private set; }
		public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
		public event Func<MqttClientDisconnectedEventArgs, Task> DisconnectedAsync;
		public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;

		/// <summary>Opens a new connection at each call; throws when the broker refuses or doesn't answer in time.</summary>
		public async Task ConnectAsync(MqttClientOptions options)
		{
			this.options = options;
			var connection = new TcpClient();
			await connection.ConnectAsync(options.Server, options.Port);
			tcp = connection;
			_ = Task.Run(() => ReceiveAsync(connection));
			try
			{
				var flags = (options.UserName != null ? 0x80 : 0) | (options.Password != null ? 0x40 : 0) | (options.CleanSession ? 2 : 0);
				var ack = await RequestAsync(0x20 << 16, 0x10, Text("MQTT"), new byte[] { 4, (byte)flags },
					Word((int)options.KeepAlivePeriod.TotalSeconds), Text(options.ClientId), Text(options.UserName), Text(options.Password));
				if (ack[1] != 0)
				{
					throw new Exception("The broker refused the connection: " + Refusals[ack[1]]);
				}
			}
			catch
			{
				connection.Close();
				throw;
			}
			IsConnected = true;
			_ = Task.Run(() => PingAsync(connection));
			await Raise(ConnectedAsync, new MqttClientConnectedEventArgs());
		}

		public Task DisconnectAsync()
		{
			Send(0xE0);
			IsConnected = false;
			tcp.Close();
			return Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs());
		}

		public async Task<MqttClientSubscribeResult> SubscribeAsync(MqttClientSubscribeOptions subscribe)
		{
			var id = NextId();
			var filters = subscribe.TopicFilters;
			var parts = filters.Select(f => Text(f.Topic).Concat(new[] { (byte)f.QualityOfServiceLevel }).ToArray());
			var ack = await RequestAsync(0x90 << 16 | id, 0x82, parts.Prepend(Word(id)).ToArray());
			return new MqttClientSubscribeResult
			{
				Items = filters.Select((f, i) => new MqttClientSubscribeResultItem { TopicFilter = f, ResultCode = (MqttClientSubscribeResultCode)ack[i + 2] }).ToList()
			};
		}

		/// <summary>At QoS 1, waits for the broker's PUBACK.</summary>
		public async Task PublishAsync(MqttApplicationMessage message)
		{
			var qos = (int)message.QualityOfServiceLevel;
			var id = NextId();
			var header = 0x30 | qos << 1 | (message.Retain ? 1 : 0);
			var parts = new[] { Text(message.Topic), qos > 0 ? Word(id) : new byte[0], message.Payload };
			// At ExactlyOnce this still waits for a PUBACK, which a broker does not send for QoS
			// 2, so the call times out. MQTTnet carries out the QoS 2 exchange.
			if (qos > 0)
			{
				await RequestAsync(0x40 << 16 | id, header, parts);
			}
			else
			{
				Send(header, parts);
			}
		}

		/// <summary>Reads the connection's packets until it drops; if it was the live one, then fails the waiting requests and raises DisconnectedAsync.</summary>
		private async Task ReceiveAsync(TcpClient connection)
		{
			Exception error;
			try
			{
				var stream = connection.GetStream();
				while (true)
				{
					int header = (await ReadAsync(stream, 1))[0], length = 0, shift = 0, digit;
					do
					{
						digit = (await ReadAsync(stream, 1))[0];
						length |= (digit & 127) << shift;
						shift += 7;
					} while (digit > 127);
					var body = await ReadAsync(stream, length);
					int type = header & 0xF0, id = type != 0x20 && length > 1 ? body[0] << 8 | body[1] : 0;
					if (type == 0x30)
					{
						// A PUBLISH starts with its topic's length, read as id above.
						int qos = header >> 1 & 3, payload = 2 + id + (qos > 0 ? 2 : 0);
						if (qos > 0)
						{
							// Any incoming QoS 2 message is also answered with PUBACK here, where
							// MQTTnet replies with PUBREC.
							Send(0x40, body.Skip(payload - 2).Take(2).ToArray());
						}
						var message = new MqttApplicationMessage { Topic = Encoding.UTF8.GetString(body, 2, id), Payload = body.Skip(payload).ToArray() };
						await Raise(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs { ApplicationMessage = message });
					}
					else if (answers.TryRemove(type << 16 | id, out var answer))
					{
						answer.SetResult(body);
					}
				}
			}
			catch (Exception e)
			{
				error = e;
			}
			connection.Close();
			if (connection != tcp)
			{
				return;
			}
			foreach (var answer in answers.Values)
			{
				answer.TrySetException(error);
			}
			answers.Clear();
			if (IsConnected)
			{
				IsConnected = false;
				await Raise(DisconnectedAsync, new MqttClientDisconnectedEventArgs { Reason = MqttClientDisconnectReason.UnspecifiedError, Exception = error });
			}
		}

		/// <summary>Pings at half the keep-alive period while the connection lives; the reader notices when it drops.</summary>
		private async Task PingAsync(TcpClient connection)
		{
			try
			{
				while (connection == tcp && IsConnected)
				{
					await Task.Delay(TimeSpan.FromTicks(options.KeepAlivePeriod.Ticks / 2));
					Send(0xC0);
				}
			}
			catch (Exception)
			{
			}
		}

		private async Task<byte[]> RequestAsync(int answer, int header, params byte[][] parts)
		{
			var reply = answers[answer] = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			Send(header, parts);
			if (await Task.WhenAny(reply.Task, Task.Delay(options.Timeout)) != reply.Task)
			{
				throw new TimeoutException("The broker did not answer in time");
			}
			return reply.Task.Result;
		}

		private void Send(int header, params byte[][] parts)
		{
			var body = parts.SelectMany(part => part).ToArray();
			var packet = new List<byte> { (byte)header };
			var length = body.Length;
			do
			{
				packet.Add((byte)(length % 128 | (length > 127 ? 128 : 0)));
				length /= 128;
			} while (length > 0);
			packet.AddRange(body);
			lock (answers)
			{
				tcp.GetStream().Write(packet.ToArray(), 0, packet.Count);
			}
		}

		private int NextId() => Interlocked.Increment(ref packetId) % 65535 + 1;

		private static Task Raise<T>(Func<T, Task> handler, T args) => handler == null ? Task.CompletedTask : handler(args);

		private static byte[] Word(int value) => new[] { (byte)(value >> 8), (byte)value };

		private static byte[] Text(string value) => value == null ? new byte[0] : Word(Encoding.UTF8.GetByteCount(value)).Concat(Encoding.UTF8.GetBytes(value)).ToArray();

		private static async Task<byte[]> ReadAsync(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int done = 0, read; done < count; done += read)
			{
				if ((read = await stream.ReadAsync(buffer, done, count - done)) == 0)
				{
					throw new EndOfStreamException("The broker closed the connection");
				}
			}
			return buffer;
		}
	}
}
